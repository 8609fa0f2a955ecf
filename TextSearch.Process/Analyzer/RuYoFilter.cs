/*
 * Replaces every ё with е inside each term in place, so words spelled either way index and search
 * as the same term.
 */
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.TokenAttributes;

namespace TextSearch.Process.Analyzer
{
    internal sealed class RuYoFilter: TokenFilter
    {

        private readonly ICharTermAttribute _termAtt;

        public RuYoFilter(TokenStream input): base(input)
        {
            _termAtt = AddAttribute<ICharTermAttribute>();
        }

        public override bool IncrementToken()
        {
            if (!m_input.IncrementToken())
                return false;
            
            var termBuffer = _termAtt.Buffer;
            var bufferLength = _termAtt.Length;

            for (var i = 0; i < bufferLength; i++)
            {
                // Only the lowercase letter is checked; in EnRuAnalyzer this filter runs after
                // LowerCaseFilter, so an uppercase Ё has already been lowered by then.
                if (termBuffer[i] == 'ё')
                {
                    termBuffer[i] = 'е';
                }
            }

            return true;
        }
        
    }
}
