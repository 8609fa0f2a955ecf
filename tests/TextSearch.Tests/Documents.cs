/*
 * Builds a small file in the format named by the extension of name, holding the given text, for
 * the extractor and server tests. Write switches on that extension. It uses the libraries for
 * docx, xls and pdf, and WriteZip with a single XML entry for odt and xps. It sends doc to
 * WriteWordBinary, writes rtf as literal markup, and writes any other extension as plain text. The
 * folder is created first, and the full path is returned.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using NPOI.HSSF.UserModel;
using OpenMcdf;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace TextSearch.Tests;

/// <summary>Small files of each format, holding the given words.</summary>
public static class Documents
{
    public static string Write(string folder, string name, string text)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        switch (Path.GetExtension(name))
        {
            case ".docx":
                using (var document = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
                    document.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text(text)))));
                break;
            case ".doc":
                WriteWordBinary(path, text);
                break;
            case ".rtf":
                File.WriteAllText(path, @"{\rtf1\ansi\deff0{\fonttbl{\f0 Arial;}}{\info{\creatim\yr0\mo0\dy0\hr0\min0}{\revtim\yr0\mo0\dy0\hr0\min0}}\f0\fs20 " + text + @"\par}");
                break;
            case ".odt":
                WriteZip(path, "content.xml", "<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\"><office:body><office:text><text:p>" + text + "</text:p></office:text></office:body></office:document-content>");
                break;
            case ".xps":
                // Two runs, the first word and then the rest ending in a space, as runs of a page come.
                var runs = text.Split(' ', 2);
                // The text must hold a space, or runs has one element and runs[1] is out of range.
                // "Quarterly elephant report" gives runs "Quarterly" and "elephant report ", each
                // a Glyphs element, 50 units apart on one line.
                WriteZip(path, "Documents/1/Pages/1.fpage", "<FixedPage xmlns=\"http://schemas.microsoft.com/xps/2005/06\" Width=\"816\" Height=\"1056\"><Glyphs OriginX=\"10\" OriginY=\"20\" UnicodeString=\"" + runs[0] + "\" /><Glyphs OriginX=\"60\" OriginY=\"20\" UnicodeString=\"" + runs[1] + " \" /></FixedPage>");
                break;
            case ".xls":
                using (var workbook = new HSSFWorkbook())
                using (var stream = File.Create(path))
                {
                    workbook.CreateSheet().CreateRow(0).CreateCell(0).SetCellValue(text);
                    workbook.Write(stream);
                }
                break;
            case ".pdf":
                var builder = new PdfDocumentBuilder();
                var font = builder.AddStandard14Font(Standard14Font.Helvetica);
                builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4).AddText(text, 12, new PdfPoint(25, 700), font);
                File.WriteAllBytes(path, builder.Build());
                break;
            default:
                File.WriteAllText(path, text);
                break;
        }
        return path;
    }

    private static void WriteZip(string path, string entry, string content)
    {
        // The archive is always created new. The using declarations dispose the writer before the
        // zip, so the entry is flushed before the archive closes.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
        writer.Write(content);
    }

    /// <summary>A Word 97-2003 file whose text is one 8-bit piece at 0x800 of WordDocument.</summary>
    private static void WriteWordBinary(string path, string text)
    {
        // Encoding.ASCII writes one byte per character and turns any non-ASCII character into '?',
        // so the piece length equals text.Length. "Quarterly elephant report" gives 25 bytes and a
        // WordDocument array of 0x800 + 25.
        var bytes = Encoding.ASCII.GetBytes(text);
        var wordDocument = new byte[0x800 + bytes.Length];
        BitConverter.GetBytes((ushort)0xA5EC).CopyTo(wordDocument, 0);
        BitConverter.GetBytes((ushort)0x0200).CopyTo(wordDocument, 0x0A);
        BitConverter.GetBytes(21).CopyTo(wordDocument, 0x1A6);
        bytes.CopyTo(wordDocument, 0x800);

        // 1Table carries the byte count of the text as its length field, so it must match what was
        // copied at 0x800.
        var table = new List<byte> { 0x02 };
        table.AddRange(BitConverter.GetBytes(16));
        table.AddRange(BitConverter.GetBytes(0));
        table.AddRange(BitConverter.GetBytes(bytes.Length));
        table.AddRange(new byte[2]);
        table.AddRange(BitConverter.GetBytes((0x800 * 2) | 0x40000000));
        table.AddRange(new byte[2]);

        // Both streams go into one compound file created at path. The root is disposed on return,
        // after the two inner using blocks have closed their streams.
        using var root = RootStorage.Create(path);
        using (var stream = root.CreateStream("WordDocument"))
            stream.Write(wordDocument);
        using (var stream = root.CreateStream("1Table"))
            stream.Write(table.ToArray());
    }
}
