/*
 * Turns query text that starts with one of three type prefixes into numeric Lucene queries and
 * leaves all other text to the classic parser. A single prefixed value becomes an exact TermQuery.
 * A pair of bounds with the same prefix becomes a NumericRangeQuery. If the number after a prefix
 * fails to parse, the exception is caught and the text is handed to the base implementation as
 * ordinary text.
 */
using Lucene.Net.Analysis;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Util;

namespace TextSearch.Process.Index
{
    // See http://lucene.apache.org/core/3_6_0/api/core/org/apache/lucene/document/NumericField.html
    public sealed class NumericAwareQueryParser : QueryParser
    {
        // you would use something more complex here I guess - a prefix/postfix is better, perhaps regular expressions
        public const string NUMERIC_PREFIX_INT_32 = "&#32;";
        public const string NUMERIC_PREFIX_INT_64 = "&#64;";
        public const string NUMERIC_PREFIX_DOUBLE = "&#d;";

        /// <summary>
        /// AllowLeadingWildcard lets terms such as *report through, which the classic parser
        /// otherwise rejects. With AND as the default operator, "annual report" requires both terms
        /// rather than either one.
        /// </summary>
        public NumericAwareQueryParser(LuceneVersion matchVersion, string field, Lucene.Net.Analysis.Analyzer analyzer) : base(matchVersion, field, analyzer)
        {
            AllowLeadingWildcard = true;
            DefaultOperator = Operator.AND;
        }

        protected override Query GetFieldQuery(string field, string queryText, bool quoted)
        {
            try
            {
                // The value is encoded with shift 0, the full-precision term a numeric field is
                // indexed with, so the TermQuery hits only documents holding exactly that number.
                if (queryText.StartsWith(NUMERIC_PREFIX_INT_32))
                {
                    var val = int.Parse(queryText.Substring(NUMERIC_PREFIX_INT_32.Length));
                    var term = new BytesRef();
                    NumericUtils.Int32ToPrefixCoded(val, 0, term);
                    return new TermQuery(new Term(field, term));
                }
                if (queryText.StartsWith(NUMERIC_PREFIX_INT_64))
                {
                    var val = long.Parse(queryText.Substring(NUMERIC_PREFIX_INT_64.Length));
                    var term = new BytesRef();
                    NumericUtils.Int64ToPrefixCoded(val, 0, term);
                    return new TermQuery(new Term(field, term));
                }
                if (queryText.StartsWith(NUMERIC_PREFIX_DOUBLE))
                {
                    var val = double.Parse(queryText.Substring(NUMERIC_PREFIX_DOUBLE.Length));
                    var term = new BytesRef();
                    // A double is first mapped to a sortable long and then coded as an Int64, so
                    // the same digits under the INT_64 and DOUBLE prefixes give different terms.
                    NumericUtils.Int64ToPrefixCoded(NumericUtils.DoubleToSortableInt64(val), 0, term);
                    return new TermQuery(new Term(field, term));
                }
            }
            catch
            {
            }

            // This is reached when no prefix matches or a Parse call threw on bad format or
            // overflow, for example the INT_32 prefix followed by 3000000000.
            return base.GetFieldQuery(field, queryText, quoted);
        }

        protected override Query GetRangeQuery(string field, string part1, string part2, bool startInclusive, bool endInclusive)
        {
            try
            {
                // Both bounds must be present and share one prefix; an open bound (null) or mixed
                // prefixes such as INT_32 to INT_64 fall through to the base text range.
                if (part1 != null && part2 != null)
                {
                    if (part1.StartsWith(NUMERIC_PREFIX_INT_32) && part2.StartsWith(NUMERIC_PREFIX_INT_32))
                    {
                        var val1 = int.Parse(part1.Substring(NUMERIC_PREFIX_INT_32.Length));
                        var val2 = int.Parse(part2.Substring(NUMERIC_PREFIX_INT_32.Length));
                        // The range compares by value, so 9 to 100 includes 10, which a text range
                        // would sort before 9.
                        return NumericRangeQuery.NewInt32Range(field, min: val1, max: val2, minInclusive: startInclusive, maxInclusive: endInclusive);
                    }
                    if (part1.StartsWith(NUMERIC_PREFIX_INT_64) && part2.StartsWith(NUMERIC_PREFIX_INT_64))
                    {
                        var val1 = long.Parse(part1.Substring(NUMERIC_PREFIX_INT_64.Length));
                        var val2 = long.Parse(part2.Substring(NUMERIC_PREFIX_INT_64.Length));
                        return NumericRangeQuery.NewInt64Range(field, min: val1, max: val2, minInclusive: startInclusive, maxInclusive: endInclusive);
                    }
                    if (part1.StartsWith(NUMERIC_PREFIX_DOUBLE) && part2.StartsWith(NUMERIC_PREFIX_DOUBLE))
                    {
                        var val1 = double.Parse(part1.Substring(NUMERIC_PREFIX_DOUBLE.Length));
                        var val2 = double.Parse(part2.Substring(NUMERIC_PREFIX_DOUBLE.Length));
                        return NumericRangeQuery.NewDoubleRange(field, min: val1, max: val2, minInclusive: startInclusive, maxInclusive: endInclusive);
                    }
                }
            }
            catch
            {
            }

            return base.GetRangeQuery(field, part1, part2, startInclusive, endInclusive);
        }
    }
}
