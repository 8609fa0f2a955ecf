/*
 * Builds the analysis chain for English and Russian text. The whole field arrives as one token and
 * is split into word parts. Tokens outside 1–100 characters are dropped, the rest are lowercased,
 * have ё folded, and are stemmed by both the Porter and the Russian stemmer, with repeats on one
 * position removed.
 */
using System.IO;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Core;
using Lucene.Net.Analysis.En;
using Lucene.Net.Analysis.Miscellaneous;
using Lucene.Net.Analysis.Ru;
using Lucene.Net.Util;

namespace TextSearch.Process.Analyzer
{
    internal class EnRuAnalyzer: Lucene.Net.Analysis.Analyzer
    {
        protected override TokenStreamComponents CreateComponents(string fieldName, TextReader reader)
        {
            var tokenizer = new KeywordTokenizer(reader);
            
            TokenStream tok = new TokenizerFilter(tokenizer);
            tok = new LengthFilter(LuceneVersion.LUCENE_48, tok, 1, 100);
            tok = new LowerCaseFilter(LuceneVersion.LUCENE_48, tok);
            tok = new RuYoFilter(tok);
            // Each token is emitted twice, so an unstemmed copy survives next to the stemmed one.
            tok = new KeywordRepeatFilter(tok);
            tok = new PorterStemFilter(tok);
            tok = new RussianLightStemFilter(tok);
            tok = new UniqueTokenFilter(tok, true);

            return new TokenStreamComponents(tokenizer, tok);
        }
    }
}
