namespace uTorrentRemote
{
    /// <summary>
    /// Defines an interface that can log messages
    /// </summary>
    public interface ILog
    {
        /// <summary>
        /// Called concurrently from the main thread and every dispatcher's worker thread.
        /// </summary>
        void Write(string str);
    }
}
