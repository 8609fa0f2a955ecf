/*
 * Contract for a server that indexes a database on request.
 */
namespace TextSearch.Server {
    public interface ITextSearchServer {
        void IndexDatabase();
    }
}
