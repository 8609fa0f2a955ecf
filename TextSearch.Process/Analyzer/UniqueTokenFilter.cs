/*
 * Removes repeated terms from a token stream, reading past duplicates until it finds a term to
 * return. Every term seen is copied into a CharArraySet. With onlyOnSamePosition, the set is
 * emptied whenever the position advances, so only tokens stacked on one position are compared.
 * Otherwise a term is dropped if it appeared anywhere earlier in the stream, until Reset.
 */
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.TokenAttributes;
using Lucene.Net.Util;
using Lucene.Net.Analysis.Util;

namespace TextSearch.Process.Analyzer
{
    internal sealed class UniqueTokenFilter : TokenFilter
    {
        private readonly ICharTermAttribute _termAtt;
        private readonly IPositionIncrementAttribute _posIncAttr;
        private CharArraySet _previous;
        private readonly bool _onlyOnSamePosition;

        public UniqueTokenFilter(TokenStream input): this(input, false) { }

        public UniqueTokenFilter(TokenStream input, bool onlyOnSamePosition) : base(input)
        {
            _onlyOnSamePosition = onlyOnSamePosition;
            _termAtt = AddAttribute<ICharTermAttribute>();
            _posIncAttr = AddAttribute<IPositionIncrementAttribute>();
            ClearPrevious();
        }

        public override bool IncrementToken()
        {
            while (m_input.IncrementToken())
            {
                var buffer = _termAtt.Buffer;
                var length = _termAtt.Length;

                bool duplicate;
                if (_onlyOnSamePosition)
                {
                    // The token that opens a position is never a duplicate. Example: "running" and
                    // then its stem "run" at increment 0 are both kept, while "mail" followed by
                    // an unchanged stem "mail" at increment 0 loses the second.
                    var posIncrement = _posIncAttr.PositionIncrement;
                    //reset only when the position changes
                    if (posIncrement > 0)
                    {
                        ClearPrevious();
                    }

                    //Check if it is the same word on the same position
                    duplicate = (posIncrement == 0 && _previous.Contains(buffer, 0, length));
                }
                else
                {
                    duplicate = (_previous.Contains(buffer, 0, length));
                }

                // The term buffer is reused for the next token, so a copy is stored; duplicates
                // are added too, which leaves the set unchanged.
                var savedBuffer = new char[length];
                System.Array.Copy(buffer, 0, savedBuffer, 0, length);
                _previous.Add(savedBuffer);

                if (!duplicate)
                    return true;
            }

            return false;
        }

        public override void Reset()
        {
            base.Reset();
            ClearPrevious();
        }

        private void ClearPrevious()
        {
            _previous = new CharArraySet(LuceneVersion.LUCENE_48, 2, false);
        }
    }
}
