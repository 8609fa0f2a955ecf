/*
 * Lists the file extensions the indexer accepts and tests a file name against them.
 */
using System.Collections.Generic;
using System.IO;

namespace TextSearch.Process.Parsers
{
	public class SupportedFiles
	{
		public static string XML_FILE_EXTENSION = ".xml";
		public static string ODF_FILE_EXTENSION = ".odf";
		public static string DOC_FILE_EXTENSION = ".doc";
		public static string DOCX_FILE_EXTENSION = ".docx";
		public static string XLS_FILE_EXTENSION = ".xls";
		public static string ODT_FILE_EXTENSION = ".odt";
		public static string ODS_FILE_EXTENSION = ".ods";
		public static string PDF_FILE_EXTENSION = ".pdf";
		public static string RTF_FILE_EXTENSION = ".rtf";
		public static string TXT_FILE_EXTENSION = ".txt";
		public static string XPS_FILE_EXTENSION = ".xps";

		public static readonly List<string> SupportedFileExtensions = new List<string>
		{
			SupportedFiles.DOC_FILE_EXTENSION,
			SupportedFiles.DOCX_FILE_EXTENSION,
			SupportedFiles.ODF_FILE_EXTENSION,
			SupportedFiles.ODS_FILE_EXTENSION,
			SupportedFiles.ODT_FILE_EXTENSION,
			SupportedFiles.PDF_FILE_EXTENSION,
			SupportedFiles.RTF_FILE_EXTENSION,
			SupportedFiles.TXT_FILE_EXTENSION,
			SupportedFiles.XLS_FILE_EXTENSION,
			SupportedFiles.XML_FILE_EXTENSION,
			SupportedFiles.XPS_FILE_EXTENSION
		};

		public static bool IsSupported(string fileName)
		{
			// The comparison is exact and case-sensitive: "a/report.pdf" gives ".pdf" and passes,
			// while "report.PDF" gives ".PDF" and fails. A name with no extension, such as
			// "README", is compared whole and fails, and null returns false.
			var ext = Path.GetExtension(fileName);
			if (string.IsNullOrEmpty(ext))
				ext = fileName;

			return SupportedFileExtensions.Contains(ext);
		}
	}
}
