/*
 * Extracts the plain text of a PDF with the DevExpress PDF processor and pairs it with the file's
 * size and timestamps; a load error is logged and yields null.
 */
using System;
using System.IO;
using DevExpress.Pdf;

namespace TextSearch.Process.Parsers
{
    class PdfDocumentParser : DocumentParserBase, IParser
    {
        /// <summary>
        /// Parse 
        /// </summary>
        public Extract Parse(string fileName, string ext)
        {
            if (ext != SupportedFiles.PDF_FILE_EXTENSION)
                throw new NotSupportedException("PdfDocumentParser supports only .pdf files");

            using (var processor = new PdfDocumentProcessor())
            {
                var fileInfo = new FileInfo(fileName);
                // FileInfo.Length is read only after a successful load, so a missing file returns
                // null through the logged failure rather than throwing FileNotFoundException.
                if (!LoadDocument(fileName, processor)) return null;

                string text = processor.Text;

                return new Extract { Content = text, Size = fileInfo.Length, CreationTime = fileInfo.CreationTime, LastWriteTime = fileInfo.LastWriteTime };
            }
        }

        private bool LoadDocument(string filename, PdfDocumentProcessor processor)
        {
            try
            {
                processor.LoadDocument(filename);
                return true;
            }
            catch(Exception ex)
            {
                GetLogger().Error($"Failed to parse PDF document '{filename}': {ex.Message}{Environment.NewLine}", ex);
                return false;
            }
        }
    }
}
