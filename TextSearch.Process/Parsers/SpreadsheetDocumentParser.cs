using System;
using System.IO;
using NPOI.HSSF.Extractor;
using NPOI.HSSF.UserModel;

namespace TextSearch.Process.Parsers
{
    /// <summary>
    /// Reads the cell text of an .xls workbook, which the rich-text document server cannot load.
    /// </summary>
    internal class SpreadsheetDocumentParser : DocumentParserBase, IParser
    {
        public Extract Parse(string fileName, string ext)
        {
            var fileInfo = new FileInfo(fileName);
            try
            {
                using (var stream = File.OpenRead(fileName))
                using (var workbook = new HSSFWorkbook(stream))
                {
                    string text = new ExcelExtractor(workbook).Text;

                    return new Extract { Content = text, Size = fileInfo.Length, CreationTime = fileInfo.CreationTime, LastWriteTime = fileInfo.LastWriteTime };
                }
            }
            catch (Exception ex)
            {
                // Like the other parsers, a file that does not load is logged and gives null.
                GetLogger().Error($"Failed to parse spreadsheet document '{fileName}': {ex.Message}{Environment.NewLine}", ex);
                return null;
            }
        }
    }
}
