using System;
using System.IO;
using DevExpress.XtraRichEdit;

namespace TextSearch.Process.Parsers
{
    internal class RichDocumentParser : DocumentParserBase, IParser
    {
        /// <summary>
        /// Parse 
        /// </summary>
        /// <param name="fileName">File name with path</param>
        /// <param name="ext">File extention</param>
        public Extract Parse(string fileName, string ext)
        {
            // One parser handles .doc, .docx, .odt, .rtf and .txt, and unlike the PDF and XPS
            // parsers it does not check ext.
            using (var processor = new RichEditDocumentServer())
            {
                var fileInfo = new FileInfo(fileName);
                if (!LoadDocument(fileName, processor)) return null;

                string text = processor.Text;

                return new Extract { Content = text, Size = fileInfo.Length, CreationTime = fileInfo.CreationTime, LastWriteTime = fileInfo.LastWriteTime };
            }
        }

        private bool LoadDocument(string filename, RichEditDocumentServer processor)
        {
            try
            {
                // LoadDocument can report failure by returning false without throwing; both routes
                // give null from Parse.
                return processor.LoadDocument(filename);
            } catch (Exception ex)
            {
                GetLogger().Error($"Failed to parse Rich document '{filename}': {ex.Message}{Environment.NewLine}", ex);
                return false;
            }

        }
    }
}
