/*
 * Wraps XpsDocumentProcessor as the parser for .xps files, returning its text with the file's size
 * and timestamps, or null after logging a load failure.
 */
using System;
using System.IO;
using TextSearch.Process.XpsDocument;

namespace TextSearch.Process.Parsers
{
	class XpsDocumentParser : DocumentParserBase, IParser
	{
		/// <summary>
		/// Parse 
		/// </summary>
		/// <param name="fileName">File name with path</param>
		/// <param name="ext">File extention</param>
		public Extract Parse(string fileName, string ext)
		{
			if (ext != SupportedFiles.XPS_FILE_EXTENSION)
				throw new NotSupportedException("XpsDocumentParser supports only .xps files");

			var processor = new XpsDocumentProcessor();
			var fileInfo = new FileInfo(fileName);
			if (!LoadDocument(fileName, processor)) return null;

			return new Extract
				{
					Content = processor.Text,
					Size = fileInfo.Length,
					CreationTime = fileInfo.CreationTime,
					LastWriteTime = fileInfo.LastWriteTime
				};
		}

		private bool LoadDocument(string filename, XpsDocumentProcessor processor)
		{
			try
			{
				processor.LoadDocument(filename);
				return true;
			}
			catch (Exception ex)
			{
				// Everything LoadDocument throws is caught, including malformed page XML or a file
				// that is not a zip archive, so one bad file yields null and does not stop the
				// caller.
				GetLogger().Error($"Failed to parse XPS document '{filename}': {ex.Message}{Environment.NewLine}", ex);
				return false;
			}
		}
	}
}
