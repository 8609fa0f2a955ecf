/*
 * Decides by file extension which attached files are indexed. IsSupported takes the name's
 * extension with its leading dot and looks it up in the list using case-sensitive ordinal
 * equality, so "a.pdf" is accepted and "a.PDF" is rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TextSearch.Server
{
    internal class SupportedFiles
    {
        public static string HTML_FILE_EXTENSION = ".html";
        public static string HTM_FILE_EXTENSION = ".htm";
        public static string XML_FILE_EXTENSION = ".xml";
        public static string XHTML_FILE_EXTENSION = ".xhtml";
        public static string ODF_FILE_EXTENSION = ".odf";
        public static string DOC_FILE_EXTENSION = ".doc";
        public static string DOCX_FILE_EXTENSION = ".docx";
        public static string XLS_FILE_EXTENSION = ".xls";
        public static string XLSX_FILE_EXTENSION = ".xlsx";
        public static string PPT_FILE_EXTENSION = ".ppt";
        public static string PPTX_FILE_EXTENSION = ".pptx";
        public static string ODT_FILE_EXTENSION = ".odt";
        public static string ODS_FILE_EXTENSION = ".ods";
        public static string PDF_FILE_EXTENSION = ".pdf";
        public static string RTF_FILE_EXTENSION = ".rtf";
        public static string TXT_FILE_EXTENSION = ".txt";
        public static string XPS_FILE_EXTENSION = ".xps";

        /// <summary>
        /// Built once at type initialization from the fields above, so reassigning those fields
        /// later leaves this list unchanged.
        /// </summary>
        public static readonly List<string> SupportedFileExtensions = new List<string> {
            DOC_FILE_EXTENSION, DOCX_FILE_EXTENSION,
            HTML_FILE_EXTENSION, HTM_FILE_EXTENSION,
            ODF_FILE_EXTENSION, ODS_FILE_EXTENSION,
            ODT_FILE_EXTENSION,
            PDF_FILE_EXTENSION,
            PPTX_FILE_EXTENSION, PPT_FILE_EXTENSION,
            RTF_FILE_EXTENSION,
            TXT_FILE_EXTENSION,
            XHTML_FILE_EXTENSION,
            XLSX_FILE_EXTENSION, XLS_FILE_EXTENSION,
            XML_FILE_EXTENSION,
            XPS_FILE_EXTENSION
        };

        public static bool IsSupported(string fileName)
        {
            var fileExtension = Path.GetExtension(fileName);
            // A name without an extension is compared whole; for example, "readme" is looked up as
            // "readme" and not found. A null name gives false.
            if (string.IsNullOrEmpty(fileExtension))
                fileExtension = fileName;
            return SupportedFileExtensions.Contains(fileExtension);
        }
    }
}
