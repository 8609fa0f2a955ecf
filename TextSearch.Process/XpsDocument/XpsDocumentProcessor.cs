/*
 * Reads an XPS package as a zip archive and concatenates the UnicodeString text of every Glyphs
 * element on each fixed page into Text. Pages are streamed one at a time through XmlTextReader,
 * all sharing one XpsNameTable. Text is collected through a StreamWriter over a MemoryStream and
 * read back after the last page. It is assigned only at the end, so an exception leaves it
 * unchanged.
 */
using System.IO.Compression;
using System.Xml;
using System.Xml.Serialization;

namespace TextSearch.Process.XpsDocument;

public class XpsDocumentProcessor
{
    public string Text { get; private set; }

    public void LoadDocument(string xpsFilePath)
    {
        // Using one table for all page readers makes each reader return the same atomized "Glyphs"
        // string that IsGlyphs compares by reference.
        var nameTable = new XpsNameTable();

        using (var xpsPackage = ZipFile.OpenRead(xpsFilePath))
        {
            using (var ms = new MemoryStream())
            {
                using (var writer = new StreamWriter(ms))
                using (var reader = new StreamReader(ms, leaveOpen: true))
                {
                    foreach (var fixedPageEntry in xpsPackage.Entries.Where(IsDocumentPage).ToArray())
                    {
                        using (var pageStream = fixedPageEntry.Open())
                        using (var xmlReader = new XmlTextReader(pageStream, nameTable))
                        {
                            xmlReader.XmlResolver = null;
                            CopyTextData(xmlReader, writer, nameTable);
                        }
                    }

                    // Flush moves the writer's buffered text into the stream, and Seek rewinds
                    // from the end; without either step ReadToEnd would miss text.
                    writer.Flush();
                    ms.Seek(0, SeekOrigin.Begin);

                    Text = reader.ReadToEnd();
                }
            }
        }
    }

    void CopyTextData(XmlReader reader, StreamWriter writer, XpsNameTable nameTable)
    {
        do
        {
            if (reader.NodeType == XmlNodeType.Element && nameTable.IsGlyphs(reader))
            {
                AppendString(reader, writer);
            }
        } while (reader.Read());
    }

    private void AppendString(XmlReader reader, StreamWriter writer)
    {
        if (reader.NodeType != XmlNodeType.Element)
            return;

        var unicodeString = reader.GetAttribute(XpsConstants.GLYPH_TEXT_ATTRIBUTE);
        // Missing or whitespace-only runs add nothing. Runs "Hello" and "World" give " Hello
        // World", so Text begins with a space.
        if (string.IsNullOrWhiteSpace(unicodeString)) return;

        // A space goes before each run unless the run itself starts with one, so adjacent runs
        // do not merge into one word.
        if (!unicodeString.StartsWith(" "))
        {
            writer.Write(" ");
        }

        writer.Write(unicodeString);
    }

    /// <summary>
    /// Contains matches ".fpage" anywhere in the entry path, "_rels" excludes relationship parts
    /// such as "_rels/1.fpage.rels", and empty entries are skipped.
    /// </summary>
    static bool IsDocumentPage(ZipArchiveEntry entry) => entry.FullName.Contains(".fpage")
                                                         && !entry.FullName.Contains("_rels")
                                                         && entry.Length > 0;
}
