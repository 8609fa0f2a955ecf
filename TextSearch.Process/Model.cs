using System;

namespace TextSearch.Process
{
    /// <summary>
    /// Model for indexing file documents
    /// </summary>
    [Serializable]
    public class Model
    {
        #region dbo.File
        /// <summary>
        /// Database that hold file
        /// </summary>
        public string Database { get; set; }
        #endregion
        #region dbo.Object
        /// <summary>
        /// File Id
        /// </summary>
        public string ObjectId { get; set; }
        /// <summary>
        /// Filename with extension. For example: mydoc.pdf
        /// </summary>
        public string Filename { get; set; }
        /// <summary>
        /// File extension. Example: pdf, txt, doc, odf
        /// <para>Default: EMPTY</para>
        /// </summary>
        public string FileExt { get; set; }
        /// <summary>
        /// TypeId, FileId and Context are indexed under the "DObject." field names declared in
        /// FieldNames.
        /// </summary>
        public string TypeId { get; set; }
        public string FileId { get; set; }
        public string Context { get; set; }
        #endregion

        /// <summary>
        /// FileExt starts empty rather than null, so callers can compare or look it up without a
        /// null check.
        /// </summary>
        public Model()
        {
            FileExt = string.Empty;
        }

    }

    /// <summary>
    /// Document content
    /// </summary>
    public class Extract
    {
        /// <summary>
        /// MediaType is never set by the parsers shown; they fill only content, size and the two
        /// file dates.
        /// </summary>
        public string MediaType { get; set; }
        /// <summary>
        /// Size is the file length in bytes as reported by FileInfo, not the length of the
        /// extracted text.
        /// </summary>
        public long Size { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastWriteTime { get; set; }

        public string Content { get; set; }
    }

    /// <summary>
    /// List of fields in the search document index
    /// </summary>
    static class FieldNames
    {
        /// <summary>
        /// ID
        /// </summary>
        public static string ObjectId = "id";
        /// <summary>
        /// Footer, header and body of document content
        /// </summary>
        public static string Content = "content";
        /// <summary>
        /// ID-mediatype
        /// </summary>
        public static string MediaType = "mediatype";
        /// <summary>
        /// Size of document in bytes
        /// </summary>
        public static string Size = "size";
        /// <summary>
        /// Date when document was created
        /// </summary>
        public static string CreationTime = "creation";
        /// <summary>
        /// Date when document was modified
        /// </summary>
        public static string LastWriteTime = "modified";
        /// <summary>
        /// File extension
        /// </summary>
        public static string Extention = "extention";

        /// <summary>
        /// These three names contain a dot, so a query must name them in full, for example
        /// DObject.TypeId:value.
        /// </summary>
        public static string TypeId = "DObject.TypeId";
        public static string FileId = "DObject.FileId";
        public static string Context = "DObject.Context";
    }
}
