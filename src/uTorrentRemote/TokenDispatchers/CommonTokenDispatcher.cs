using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using uTorrentRemote.Net;

namespace uTorrentRemote.TokenDispatchers
{
    /// <summary>
    /// Represents common implementation for downloading token dispatcher
    /// </summary>
    public abstract class CommonTokenDispatcher
    {

        /// <summary>
        /// Log to write to
        /// </summary>
        protected ILog log;

        public CommonTokenDispatcher(ILog log)
        {
            this.log = log;
        }

        /// <summary>
        /// Relogin to the site (if neccessary). Should block!
        /// </summary>
        protected abstract void relogin();

        /// <summary>
        /// Boolean to flag is dispatcher initiated
        /// </summary>
        protected bool isInitiated = false;

        /// <summary>
        /// WebClient to be logged in
        /// </summary>
        protected WebClientEx client = null;

        /// <summary>
        /// dictionary conteining URLs to be tried and their flags
        /// </summary>
        protected ConcurrentDictionary<string, bool> urls = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// Method to implement the specific rules to download URL
        /// </summary>
        protected abstract bool tryUrl( string url, int maxTries );

        /// <summary>
        /// Common initiation
        /// </summary>
        protected virtual void init()
        {
            // The worker starts on the first matching token, not at construction, so a site with
            // no tokens is never logged into.
            var thr = new System.Threading.Thread(worker);
            thr.Start();
            isInitiated = true;
        }

        /// <summary>
        /// Check if the store_directory exist in configuration and create it if neccessary
        /// </summary>
        protected string getPath()
        {
            var dir = ConfigurationManager.AppSettings["store_directory"];
            if( !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            // Names come out as year-month-day_hour-minute-second_millisecond_thread.torrent; the
            // millisecond is unpadded, so 7 ms gives _7_.
            var now = DateTime.Now;
            //the worker's thread id keeps apart the files of two dispatchers saved in the same millisecond
            string filename = string.Format("{0:D4}-{1:D2}-{2:D2}_{3:D2}-{4:D2}-{5:D2}_{6}_{7}.torrent", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, now.Millisecond, System.Threading.Thread.CurrentThread.ManagedThreadId);
            return Path.Combine(dir,filename);
        }

        protected virtual void worker()
        {
            // relogin blocks until it succeeds, so no URL is tried before a login.
            relogin();

            while (true)
            {
                //copy the list not to get the exception
                foreach (var url in urls.Keys.ToList())
                {
                    var isTried = urls[url];
                    if (!isTried)
                    {
                        // Worst case per URL: three attempts with 60-second sleeps, a 3-minute
                        // wait, a blocking relogin, then two more attempts.
                        var isSucceded = tryUrl(url,3);
                        if (!isSucceded)
                        {
                            //argh! We have failed to download it three times, let's start from scratch!
                            log.Write("3 unsuccessful attempts, waiting for 3 minutes, relogin and try again");
                            //wait for 3 minutes
                            System.Threading.Thread.Sleep(180000);
                            relogin();
                            tryUrl(url,2);
                        }
                        // Marked as tried whatever the outcome, so a URL gets at most these five
                        // attempts.
                        urls[url] = true;
                    }
                }
                // URLs queued during a pass are picked up on the next one, 5 seconds later.
                System.Threading.Thread.Sleep(5000);
            }
        }
    }
}
