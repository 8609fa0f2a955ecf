/*
 * Expands each incoming token into itself plus its runs of letters and digits, returning one token
 * per call. The first call for a token scans it, queues the run boundaries, snapshots the
 * attribute state and returns the original. Later calls restore that snapshot and rewrite the
 * term, offsets and position for one queued run. The input is read again only once the queue is
 * empty, and End clears the queue.
 */
using System.Collections.Generic;
using System.Linq;
using J2N.Text;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.TokenAttributes;
using Lucene.Net.Util;
using static Lucene.Net.Util.AttributeSource;

namespace TextSearch.Process.Analyzer
{
    /// <summary>
    /// Splits a token into parts at every character that is neither a letter nor a digit.
    /// The original token is kept and marked as a keyword; the first part shares its position.
    /// </summary>
    internal sealed class TokenizerFilter: TokenFilter
    {
        private readonly ICharTermAttribute _termAtt;
        private readonly IOffsetAttribute _offsetAtt;
        private readonly IPositionIncrementAttribute _posIncrementAtt;
        private readonly IKeywordAttribute _keywordAtt;
        /// <summary>
        /// Attributes of the original token as read from the input, taken before IsKeyword is set;
        /// every queued part is rebuilt from this snapshot.
        /// </summary>
        private State _capturedState;
        /// <summary>
        /// True from reading a token until its first part is emitted; it gives that part a position
        /// increment of 0.
        /// </summary>
        private bool _samePosition;

        private readonly Queue<TokenOffset> _offsets = new Queue<TokenOffset>();

        public TokenizerFilter(TokenStream input) : base(input)
        {
            _termAtt = AddAttribute<ICharTermAttribute>();
            _offsetAtt = AddAttribute<IOffsetAttribute>();
            _posIncrementAtt = AddAttribute<IPositionIncrementAttribute>();
            _keywordAtt = AddAttribute<IKeywordAttribute>();
        }

        public override bool IncrementToken()
        {
            if (_offsets.Any())
            {
                var offset = _offsets.Dequeue();
                // Restoring brings back the original term and offsets, which the next lines slice;
                // without it the buffer would still hold the previous part.
                RestoreState(_capturedState);

                // Offsets are indices into the original term's buffer; the part's offsets in the
                // text add the term's own start.
                var subsequence = _termAtt.Subsequence(offset.Start, offset.End - offset.Start);

                _termAtt.SetEmpty().Append(subsequence);
                _offsetAtt.SetOffset(_offsetAtt.StartOffset + offset.Start, _offsetAtt.StartOffset + offset.End);
                // With "e-mail 2x" at position p, the parts "e", "mail" and "2x" land at p, p+1
                // and p+2: only the first stacks on the original.
                _posIncrementAtt.PositionIncrement = !_samePosition ? 1 : 0;
                _samePosition = false;
                return true;
            }

            if (!m_input.IncrementToken())
            {
                return false;
            }

            var buffer = this._termAtt.Buffer;
            int posStart = -1;

            // Example: "e-mail 2x" queues (0,1) and (2,6) in this loop, each run closed by the
            // next non-letter-or-digit. A term with no letters or digits, such as "--", queues
            // nothing, and only the original is returned.
            for (int i = 0; i < this._termAtt.Length; i++)
            {
                var isLetterOrNumber = char.IsLetterOrDigit(buffer[i]);
                if (posStart == -1 && isLetterOrNumber)
                {
                    posStart = i;
                }

                if (posStart != -1 && !isLetterOrNumber)
                {
                    var offset = new TokenOffset { Start = posStart, End = i };
                    this._offsets.Enqueue(offset);
                    posStart = -1;
                }
            }

            // A run that reaches the end of the term has no separator to close it, so it is queued
            // here; for "e-mail 2x" this adds (7,9).
            if (posStart != -1)
            {
                var offset = new TokenOffset { Start = posStart, End = this._termAtt.Length };
                this._offsets.Enqueue(offset);
            }

            // The state is captured before IsKeyword is set, so restored parts keep the input's
            // keyword flag and reach the stemmers, while only the original is marked keyword.
            this._capturedState = this.CaptureState();
            this._keywordAtt.IsKeyword = true;
            this._samePosition = true;

            return true;
        }

        public override void End()
        {
            base.End();
            this._offsets.Clear();
            this._samePosition = false;
        }

        private struct TokenOffset
        {
            public int Start;
            public int End;
        }
    }
}
