namespace uTorrentRemote
{
    /// <summary>
    /// Defines an interface to dispatch incoming tokens
    /// </summary>
    public interface ITokenDispatcher
    {
        /// <summary>
        /// Dispatch a token. Reuturns true if the token was successfully dispatched, false otherwise.
        /// </summary>
        bool TryToken(Token token);
    }
}
