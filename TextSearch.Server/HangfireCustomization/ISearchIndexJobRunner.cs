/*
 * Declares add, update and delete of a search index document, each marked with the
 * HangfireSearchIndexJob attribute.
 */
using TextSearch.Process;

namespace TextSearch.Server.HangfireCustomization;

public interface ISearchIndexJobRunner
{
    [HangfireSearchIndexJob]
    void AddSearchIndexDocument(Model document);

    [HangfireSearchIndexJob]
    void UpdateSearchIndexDocument(Model document);

    [HangfireSearchIndexJob]
    void DeleteSearchIndexDocument(Model document);
}
