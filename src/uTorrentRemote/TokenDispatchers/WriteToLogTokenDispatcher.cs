/*
 * Catch-all dispatcher that writes the token's text to the log and always accepts it.
 */
namespace uTorrentRemote.TokenDispatchers
{
    public class WriteToLogTokenDispatcher : ITokenDispatcher
    {
        private ILog log;
        public WriteToLogTokenDispatcher(ILog log)
        {
            this.log = log;
        }
        public bool TryToken(Token token)
        {
            log.Write(token.ToString());
            return true;
        }
    }
}
