// Replacement for DevExpress.Pdf (not served here): the PDF reader this project calls, handing
// on to PdfPig.
using UglyToad.PdfPig;

namespace DevExpress.Pdf
{
    public class PdfDocumentProcessor : IDisposable
    {
        public string Text { get; private set; }

        /// <summary>Throws when the file is not a readable PDF.</summary>
        public void LoadDocument(string fileName)
        {
            using var document = PdfDocument.Open(fileName);
            Text = string.Join(Environment.NewLine, document.GetPages().Select(page => string.Join(" ", page.GetWords().Select(word => word.Text))));
        }

        public void Dispose()
        {
        }
    }
}
