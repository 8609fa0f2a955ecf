/*
 * Extracts Glyphs text from an XPS package by loading each non-empty fixed page into an
 * XmlDocument, skipping pages whose XML fails to parse.
 */
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace TextSearch.Process.XpsDocument;

class XpsDocumentProcessorOld
{
    public string Text { get; private set; }

    public void LoadDocument(string path)
    {
        using (var xpsPackage = ZipFile.OpenRead(path))
        {
            var fixedPagesEntries = xpsPackage.Entries.Where(EntryFilter);
            StringBuilder text = new();
            foreach (var fixedPageEntry in fixedPagesEntries)
            {
                if (fixedPageEntry.Length != 0)
                {
                    using var pageStream = fixedPageEntry.Open();
                    var pageXmlDocument = new XmlDocument();
                    if (!LoadDocument(pageXmlDocument, pageStream))
                        continue;

                    foreach (var glyphsElement in pageXmlDocument.GetElementsByTagName(XpsConstants.GLYPHS))
                    {
                        var textAttr = (glyphsElement as XmlNode)?.Attributes?.GetNamedItem(XpsConstants.GLYPH_TEXT_ATTRIBUTE);
                        if (textAttr != null)
                        {
                            // Every UnicodeString is appended after a space, empty ones included,
                            // so runs "a" and "" give " a ".
                            text.AppendFormat(" {0}", textAttr.Value);
                        }
                    }
                }
            }

            Text = text.ToString();
        }
    }

    /// <summary>
    /// This is the same path filter without the length test, which the loop applies instead.
    /// </summary>
    static bool EntryFilter(ZipArchiveEntry e) => e.FullName.Contains(".fpage") && !e.FullName.Contains("_rels");

    private bool LoadDocument(XmlDocument xmlDocument, Stream pageStream)
    {
        try
        {
            xmlDocument.Load(pageStream);
            return true;
        }
        catch (Exception ex)
        {
            // Only XML parse errors, direct or wrapped, skip the page. Any other failure is
            // rethrown with its stack intact and leaves Text as it was.
            if (ex is XmlException || ex.InnerException is XmlException)
            {
                return false;
            }

            throw;
        }
    }
}
