/*
 * Gives each parser a log4net logger named after its runtime type.
 */
using log4net;

namespace TextSearch.Process.Parsers
{
    internal abstract class DocumentParserBase
    {
        protected ILog GetLogger()
        {
            return log4net.LogManager.GetLogger(this.GetType());
        }
    }
}
