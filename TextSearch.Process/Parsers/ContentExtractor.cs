/*
 * Picks a document parser by file extension and returns its Extract, or null when the extension
 * has no parser or the parser fails to load the file.
 */
using TextSearch.Process.Parsers;
using TextSearch.Process.XpsDocument;

namespace TextSearch.Process.Parsers
{
	public class ContentExtractor
	{
		private readonly Dictionary<string, IParser> _parsers;

		public ContentExtractor()
		{
			_parsers = new Dictionary<string, IParser>()
			{
				{SupportedFiles.DOC_FILE_EXTENSION, new RichDocumentParser()},
				{SupportedFiles.DOCX_FILE_EXTENSION, new RichDocumentParser()},
				{SupportedFiles.XLS_FILE_EXTENSION, new SpreadsheetDocumentParser()},
				{SupportedFiles.ODT_FILE_EXTENSION, new RichDocumentParser()},
				{SupportedFiles.RTF_FILE_EXTENSION, new RichDocumentParser()},
				{SupportedFiles.TXT_FILE_EXTENSION, new RichDocumentParser()},
				{SupportedFiles.PDF_FILE_EXTENSION, new PdfDocumentParser()},
				{SupportedFiles.XPS_FILE_EXTENSION, new XpsDocumentParser()},
			};
		}

		/// <summary>
		/// Parse document <paramref name="fileName">file</paramref> content
		/// </summary>
		/// <param name="fileName">File for processing</param>
		/// <param name="ext">File extension</param>
		public Extract Parse(string fileName, string ext)
		{
			// Keys include the leading dot and match case-sensitively, so ".PDF", or ".ods"
			// (listed in SupportedFiles but absent here), returns null; a null ext makes the
			// lookup throw ArgumentNullException.
			if (_parsers.TryGetValue(ext, out IParser parser)) return parser.Parse(fileName, ext);

			return null;
		}
	}
}
