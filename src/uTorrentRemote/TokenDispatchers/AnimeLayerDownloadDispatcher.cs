/*
 * Accepts animelayer.ru details links and downloads their torrents in the background. TryToken
 * normalizes a matching link, queues it in the urls dictionary, and starts the worker thread on
 * first use. The worker logs in through relogin, then calls tryUrl for each queued link. tryUrl
 * fetches the details page, finds the download link, and saves the torrent through downloadToFile.
 * All requests share one WebClientEx so the login's session cookie is reused, and relogin replaces
 * that client.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using uTorrentRemote.Net;
using System.Collections.Specialized;

namespace uTorrentRemote.TokenDispatchers
{
    public class AnimeLayerDownloadDispatcher : CommonTokenDispatcher, ITokenDispatcher
    {
        public AnimeLayerDownloadDispatcher(ILog log)  : base ( log )
        {
        }

        public bool TryToken( Token token )
        {
            string url = token.ToString();
            // Match finds the URL anywhere in the token rather than testing the whole string.
            // However, the whole token text is what gets normalized and queued below.
            Regex reg = new Regex(@"http\://(www\.)*animelayer\.ru/details\.php\?id=\d\d+(&hit=1)*", RegexOptions.IgnoreCase);
            var match = reg.Match(url);
            if (!match.Success)
                return false;
            url = url.ToLower().Replace("www.", "");
            url = url.Replace("&hit=1", "");

            //initalize the downloader if it is not initialized yet
            if (!isInitiated)
            {
                // init starts the worker thread and sets isInitiated. It runs on the calling
                // thread before the duplicate check.
                init();
            }

            //if this url already exist don't load again
            if (urls.ContainsKey(url))
                return false;

            // Queued with false, meaning not yet tried, for the worker to pick up. A repeat of the
            // same normalized link was refused just above with false, so Program hands it on to
            // the next dispatcher.
            urls[url] = false;
            log.Write( "Added " + url );
            return true;
        }

        /// <summary>
        /// Blocks until login succeeds. Each attempt builds a new WebClientEx, which drops the
        /// cookies of a failed session, and each failure or exception waits one minute before the
        /// next try.
        /// </summary>
        protected override void relogin()
        {
            bool successfulLogin = false;
            do
            {
                try
                {
                    client = new WebClientEx();
                    //Login to a server
                    NameValueCollection loginData = new NameValueCollection() 
                    {   { "username",  ConfigurationManager.AppSettings["animelayer_login"]}, 
                        { "password",  ConfigurationManager.AppSettings["animelayer_password"] }, 
                        { "returnto", "" }
                    };

                    var data = client.UploadValues("http://animelayer.ru/takelogin.php", loginData);
                    string s = System.Text.Encoding.UTF8.GetString(data).ToLower();
                    // Success is judged by the page showing the animelayer_login name followed by
                    // </span></b>. Both sides are lowercased, so the comparison ignores case.
                    string modified_login = string.Format( ">{0}</span></b>", ConfigurationManager.AppSettings["animelayer_login"] ).ToLower();
                    if (s.Contains(modified_login))
                    {
                        log.Write( "OK Logged in to animelayer.ru" );
                        successfulLogin = true;
                    }
                    else
                    {
                        log.Write( "ERROR Can't log in to animelayer.ru (will keep on trying)");
                        System.Threading.Thread.Sleep(60000);
                    }
                }
                catch (Exception e)
                {
                    log.Write("Exception: " + e.Message);
                    System.Threading.Thread.Sleep(60000);
                }
            } while (!successfulLogin);
        }

        /// <summary>
        /// Example with maxTries 3: tries goes 2, 1, 0 over at most three attempts, and each
        /// failure is followed by a one-minute wait. A link that never works therefore costs about
        /// three minutes before false is returned.
        /// </summary>
        protected override bool tryUrl(string url, int maxTries)
        {
            int tries = maxTries;
            bool succeded = false;
            do
            {
                tries--;
                try
                {
                    log.Write( "Trying to download from " + url );
                    var data = client.DownloadData(url);
                    string s = System.Text.Encoding.UTF8.GetString(data);
                    //<a href="[ anchor 1 groups ]"> <b>Download</b></a>
                    Regex reg = new Regex("href=\"(?<download_inner_link>/download\\.php\\?id=\\d+\\&amp;name=.animelayer\\.ru._\\d+\\.torrent)\"><b>", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture);

                    // Takes the first /download.php?id=...&amp;name=... link that is directly
                    // followed by <b>. The page HTML escapes & as &amp;.
                    var match = reg.Match(s);
                    if (match.Success)
                    {
                        string inner_link = match.Groups["download_inner_link"].Value;
                        // The captured path is site-relative and still HTML-escaped, so the host
                        // is prefixed and &amp; is turned back into &.
                        string link = "http://animelayer.ru" + inner_link.Replace("&amp;", "&");
                        downloadToFile(link, url);
                        succeded = true;
                    }
                    else
                    {
                        log.Write("torrent download link not found");
                    }

                }
                catch (Exception e)
                {
                    // Network and download errors are logged and count as one failed attempt.
                    log.Write("Exception: " + e.Message);
                }
                if (!succeded)
                    System.Threading.Thread.Sleep(60000);
            }//try again while attempts remain
            while (!succeded && tries > 0);
            return succeded;
        }

        void downloadToFile(string url, string referer)
        {
            // The target file name is built first, from the local time and the worker thread id.
            var path = getPath();
            // The details page is sent as Referer for the torrent request, and the header is
            // removed afterwards so later page fetches go without it.
            client.Headers.Add("Referer", referer);
            client.DownloadFile(url, path);
            client.Headers.Remove("Referer");
            log.Write( "Torrent file downloaded from " + url + " to " + path );
        }
    }
}
