namespace uTorrentRemote
{
    /// <summary>
    /// Defines an interface to fetch tokens
    /// </summary>
    public interface ITokenSource
    {

        /// <summary>
        /// Returns true if next token is available
        /// </summary>
        bool IsNextTokenAvailable();

        /// <summary>
        /// Fetches a next token or returns null if none available
        /// </summary>
        Token FetchNextToken();
    }
}
