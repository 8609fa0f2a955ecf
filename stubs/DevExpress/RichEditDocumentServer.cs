// Replacement for DevExpress.XtraRichEdit (not served here): the rich-text reader this project
// calls. It reads .txt, .docx (DocumentFormat.OpenXml), .rtf (RtfPipe), .doc (OpenMcdf and the
// document's piece table) and .odt (its content.xml); any other file does not load.
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using OpenMcdf;

namespace DevExpress.XtraRichEdit
{
    public class RichEditDocumentServer : IDisposable
    {
        static RichEditDocumentServer() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        public string Text { get; private set; }

        /// <summary>Returns false for a format it does not read and for a file it cannot open.</summary>
        public bool LoadDocument(string fileName)
        {
            try
            {
                Text = Read(fileName);
                return Text != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string Read(string fileName)
        {
            switch (Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".txt":
                    return File.ReadAllText(fileName);
                case ".docx":
                    using (var document = WordprocessingDocument.Open(fileName, false))
                        return string.Join(Environment.NewLine, document.MainDocumentPart.Document.Body.ChildElements.Select(e => e.InnerText));
                case ".rtf":
                    return HtmlToText(RtfPipe.Rtf.ToHtml(WithoutInfoGroup(File.ReadAllText(fileName))));
                case ".doc":
                    return ReadWordBinary(fileName);
                case ".odt":
                    return ReadOpenDocument(fileName);
                default:
                    return null;
            }
        }

        /// <summary>
        /// The \info group holds no body text, and RtfPipe throws on the zero dates (\yr0) that
        /// some writers put in it, so it is left out.
        /// </summary>
        private static string WithoutInfoGroup(string rtf) =>
            Regex.Replace(rtf, @"\{\\info(?>\\[\\{}]|[^{}\\]+|\\|\{(?<open>)|\}(?<-open>))*(?(open)(?!))\}", string.Empty);

        private static string HtmlToText(string html)
        {
            var text = Regex.Replace(html, "<(/p|br|/div|/li)[^>]*>", Environment.NewLine);
            return WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", string.Empty)).Trim();
        }

        private static string ReadOpenDocument(string fileName)
        {
            using var package = ZipFile.OpenRead(fileName);
            using var content = package.GetEntry("content.xml").Open();
            XNamespace text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
            var paragraphs = XDocument.Load(content).Descendants().Where(e => e.Name == text + "p" || e.Name == text + "h");
            return string.Join(Environment.NewLine, paragraphs.Select(p => p.Value));
        }

        /// <summary>
        /// A Word 97-2003 file keeps its text in the WordDocument stream as pieces that the piece
        /// table (in the Clx of the 0Table or 1Table stream) locates: each piece is either 8-bit
        /// (cp1252) or UTF-16 text.
        /// </summary>
        private static string ReadWordBinary(string fileName)
        {
            using var root = RootStorage.OpenRead(fileName);
            var wordDocument = ReadStream(root, "WordDocument");
            var flags = BitConverter.ToUInt16(wordDocument, 0x0A);
            var table = ReadStream(root, (flags & 0x0200) != 0 ? "1Table" : "0Table");
            var fcClx = BitConverter.ToInt32(wordDocument, 0x01A2);

            var pos = fcClx;
            while (table[pos] == 0x01)
                pos += 3 + BitConverter.ToInt16(table, pos + 1);
            if (table[pos] != 0x02)
                throw new InvalidDataException("Piece table not found");
            var lcb = BitConverter.ToInt32(table, pos + 1);
            var plcPcd = pos + 5;
            var pieces = (lcb - 4) / 12;

            var text = new StringBuilder();
            for (var i = 0; i < pieces; i++)
            {
                var cpStart = BitConverter.ToInt32(table, plcPcd + i * 4);
                var cpEnd = BitConverter.ToInt32(table, plcPcd + (i + 1) * 4);
                var fc = BitConverter.ToUInt32(table, plcPcd + (pieces + 1) * 4 + i * 8 + 2);
                var compressed = (fc & 0x40000000) != 0;
                var offset = (int)(fc & 0x3FFFFFFF);
                text.Append(compressed
                    ? Encoding.GetEncoding(1252).GetString(wordDocument, offset / 2, cpEnd - cpStart)
                    : Encoding.Unicode.GetString(wordDocument, offset, (cpEnd - cpStart) * 2));
            }
            return text.ToString().Replace('\r', '\n');
        }

        private static byte[] ReadStream(RootStorage root, string name)
        {
            using var stream = root.OpenStream(name);
            var bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            return bytes;
        }

        public void Dispose()
        {
        }
    }
}
