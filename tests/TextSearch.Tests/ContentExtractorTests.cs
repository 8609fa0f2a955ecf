/*
 * Checks that ContentExtractor.Parse returns each supported format's text together with the file's
 * byte size, and returns null when a reader cannot open the file or the extension is not handled.
 * Sample files come from Documents.Write, in a temp folder that is new for each test class
 * instance.
 */
using TextSearch.Process.Parsers;
using Xunit;

namespace TextSearch.Tests;

public class ContentExtractorTests
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "extract-" + Guid.NewGuid());

    [Theory]
    [InlineData(".txt")]
    [InlineData(".docx")]
    [InlineData(".doc")]
    [InlineData(".rtf")]
    [InlineData(".odt")]
    [InlineData(".pdf")]
    [InlineData(".xps")]
    [InlineData(".xls")]
    public void Each_format_gives_its_text(string extension)
    {
        var path = Documents.Write(_folder, "sample" + extension, "Quarterly elephant report");

        var extract = new ContentExtractor().Parse(path, extension);

        Assert.Contains("Quarterly elephant report", extract.Content);
        Assert.Equal(new FileInfo(path).Length, extract.Size);
    }

    [Fact]
    public void A_file_the_readers_cannot_open_gives_no_extract()
    {
        var xls = Documents.Write(_folder, "sheet.txt", "not a workbook");
        var brokenPdf = Path.ChangeExtension(xls, ".pdf");
        var brokenDocx = Path.ChangeExtension(xls, ".docx");
        // Arguments are evaluated left to right, so the .txt file is moved from its old path and
        // xls then holds the new .xls path.
        File.Move(xls, xls = Path.ChangeExtension(xls, ".xls"));
        File.WriteAllText(brokenPdf, "not a pdf");
        File.WriteAllText(brokenDocx, "not a document");

        Assert.Null(new ContentExtractor().Parse(xls, ".xls"));
        Assert.Null(new ContentExtractor().Parse(brokenPdf, ".pdf"));
        Assert.Null(new ContentExtractor().Parse(brokenDocx, ".docx"));
        Assert.Null(new ContentExtractor().Parse(xls, ".ods"));
    }
}
