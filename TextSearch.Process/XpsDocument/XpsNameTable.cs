/*
 * Atomizes XPS element names so that readers built on this table can identify elements by
 * comparing references instead of characters.
 */
using System.Xml;

namespace TextSearch.Process.XpsDocument;

class XpsNameTable : NameTable
{
    private string _fixedPage;
    private string _path;
    private string _glyphs;
    private string _canvas;
    private string _matrixTransform;
    private string _canvasRenderTransform;
    private string _glyphsRenderTransform;

    public XpsNameTable()
    {
        Init();
    }

    /// <summary>
    /// Add returns the table's single stored instance, so calling Init again gets the same
    /// instances back.
    /// </summary>
    public void Init()
    {
        _fixedPage = Add(XpsConstants.FIXED_PAGE);
        _path = Add(XpsConstants.PATH);
        _glyphs = Add(XpsConstants.GLYPHS);
        _canvas = Add("Canvas");
        _matrixTransform = Add("MatrixTransform");
        _canvasRenderTransform = Add("Canvas.RenderTransform");
        _glyphsRenderTransform = Add("Glyphs.RenderTransform");
    }

    public bool IsFixedPage(XmlReader reader)
    {
        // The object casts force reference equality, so the test holds only for a reader built on
        // this same table; a reader with its own table gives false even on FixedPage.
        return (object)_fixedPage == (object)reader.LocalName;
    }

    public bool IsPath(XmlReader reader)
    {
        return (object)_path == (object)reader.LocalName;
    }

    public bool IsGlyphs(XmlReader reader)
    {
        return (object)_glyphs == (object)reader.LocalName;
    }

    public bool IsCanvas(XmlReader reader)
    {
        return (object)_canvas == (object)reader.LocalName;
    }

    public bool IsMatrixTransform(XmlReader reader)
    {
        return (object)_matrixTransform == (object)reader.LocalName;
    }

    public bool IsCanvasRenderTransform(XmlReader reader)
    {
        return (object)_canvasRenderTransform == (object)reader.LocalName;
    }

    public bool IsGlyphsRenderTransform(XmlReader reader)
    {
        return (object)_glyphsRenderTransform == (object)reader.LocalName;
    }
}
