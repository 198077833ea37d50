/*
 * Runs the remote loop. Main reads tokens from the file named by the first argument, or from IMAP
 * mail when there is no argument. It offers each token to the dispatchers in order until one
 * accepts it, then sleeps 10 seconds and polls again, forever. ConsoleLog prefixes every message
 * with the local time as hh:mm:ss.
 */
using System;
using System.Collections.Generic;
using uTorrentRemote.TokenDispatchers;
using uTorrentRemote.TokenSources;
using uTorrentRemote.TokenSources.Imap;

namespace uTorrentRemote
{
    /// <summary>
    /// Represents console log 
    /// </summary>
    public class ConsoleLog : ILog
    {
        public void Write(string str)
        {
            Console.WriteLine("{0:D2}:{1:D2}:{2:D2} {3}", DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, str);
        }
    }

    class Program
    {
        static void Main(string[] args)
        {

            ILog log = new ConsoleLog();
            

            ITokenSource tokenSource = args.Length > 0 ? new SingleFileTokenSource(args[0], log) : new ImapTokenSource( log );

            var tokenDispatchers = new List<ITokenDispatcher>();

            //Add the dispatcher
            tokenDispatchers.Add(new RuTrackerDownloadDispatcher(log));
            tokenDispatchers.Add(new AnimeLayerDownloadDispatcher(log));
            tokenDispatchers.Add(new WriteToLogTokenDispatcher(log));


            while (true)
            {
                while (tokenSource.IsNextTokenAvailable())
                {
                    var token = tokenSource.FetchNextToken();
                    // Order matters here. The log dispatcher accepts everything, so a token that
                    // the download dispatchers refuse (because it did not match or is already
                    // queued) is only logged.
                    foreach (var tokenDispatcher in tokenDispatchers)
                    {
                        if (tokenDispatcher.TryToken(token))
                        {
                            break;
                        }
                    }
                }

                System.Threading.Thread.Sleep(10000);
            }
        }
    }
}
