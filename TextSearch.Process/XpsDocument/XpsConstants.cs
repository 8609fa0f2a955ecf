/*
 * Names the XPS element and attribute strings shared by the page readers, and maps fixed-page XML
 * onto classes for XmlSerializer.
 */
using System.Xml.Serialization;

namespace TextSearch.Process.XpsDocument;

class XpsConstants
{
    public const string FIXED_PAGE_CONTENT_TYPE = "application/vnd.ms-package.xps-fixedpage+xml";
    public const string GLYPHS = "Glyphs";
    public const string FIXED_PAGE = "FixedPage";
    public const string PATH = "Path";

    /// <summary>
    /// This is the Glyphs attribute that holds a run's text, and the only attribute both page
    /// processors read.
    /// </summary>
    public const string GLYPH_TEXT_ATTRIBUTE = "UnicodeString";
}

/// <summary>
/// Deserialization accepts only a root FixedPage element in the namespace given on XmlRoot.
/// </summary>
[Serializable]
[XmlRoot(ElementName = "FixedPage", Namespace = "http://schemas.microsoft.com/xps/2005/06")]
public class FixedPage
{
    /// <summary>
    /// The lists start empty, so a page with no Glyphs or Path children still gives empty lists
    /// rather than null.
    /// </summary>
    public FixedPage()
    {
        Glyphs = new();
        Paths = new();
    }

    [XmlAttribute]
    public double Width { get; set; }

    [XmlAttribute]
    public double Height { get; set; }

    /// <summary>
    /// XmlElement with no wrapper element maps each repeated Glyphs child straight into this list.
    /// </summary>
    [XmlElement(nameof(Glyphs))]
    public List<Glyphs> Glyphs { get; set; }

    [XmlElement(nameof(Path))]
    public List<Path> Paths { get; set; }
}

[Serializable]
public class Glyphs
{
    [XmlAttribute]
    public string Fill { get; set; }

    [XmlAttribute]
    public string FontUri { get; set; }

    [XmlAttribute]
    public double FontRenderingEmSize { get; set; }

    [XmlAttribute]
    public string StyleSimulations { get; set; }

    [XmlAttribute]
    public double OriginX { get; set; }

    [XmlAttribute]
    public double OriginY { get; set; }

    [XmlAttribute]
    public string Indices { get; set; }

    [XmlAttribute]
    public string? UnicodeString { get; set; }

    [XmlAttribute]
    public string RenderTransform { get; set; }
}

[Serializable]
public class Path
{
    [XmlAttribute]
    public string Data { get; set; }
    [XmlAttribute]
    public string Clip { get; set; }
    [XmlAttribute]
    public string Fill { get; set; }
}
