/*
 * Names nine document format kinds as values of one enumeration.
 */
namespace TextSearch.Process.Parsers
{
    internal enum DocumentType
    {
        Doc,
        OpenDocument,
        OpenXml,
        PlainText,
        Rtf,
        Html,
        Mht,
        WordML,
        ePub
    }
}
