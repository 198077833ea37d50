/*
 * Accepts rutracker.org topic links and downloads their torrents in the background. It follows the
 * worker path set up by CommonTokenDispatcher: TryToken queues the link and starts the worker,
 * relogin logs in, tryUrl finds the torrent link on the topic page, and downloadToFile saves it.
 * The link is queued exactly as the token gives it. The torrent is fetched with a POST, and the
 * response bytes are written to disk.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using uTorrentRemote.Net;

namespace uTorrentRemote.TokenDispatchers
{
    public class RuTrackerDownloadDispatcher : CommonTokenDispatcher, ITokenDispatcher
    {      

        public RuTrackerDownloadDispatcher( ILog log )  : base ( log )
        {


        }

        #region ITokenDispatcher Members

        public bool TryToken(Token token)
        {
            string url = token.ToString();
            // There is no www variant and no normalization, so links that differ only in case or
            // in extra text are separate entries. Any id length is accepted here, while the IMAP
            // source only finds ids of two or more digits.
            Regex reg = new Regex( @"http\://rutracker\.org/forum/viewtopic\.php\?t=\d+", RegexOptions.IgnoreCase );
            var match = reg.Match( url );
            if (!match.Success)
                return false;

            //initalize the downloader if it is not initialized yet
            if (!isInitiated)
            {
                init();
            }

            //if this url already exist don't load again
            if (urls.ContainsKey(url))
                return false;
            
            // Queued with false, meaning not yet tried. A link already in urls was refused above
            // with false, so it falls through to the log dispatcher.
            urls[url] = false;
            log.Write("Added " + url);
            return true;

        }

        #endregion

        /// <summary>
        /// Retries as in the animelayer dispatcher: maxTries attempts at most, with a one-minute
        /// wait after every failure, including the last.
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
                    log.Write("Trying to download from " + url);
                    var data = client.DownloadData(url);
                    string s = System.Text.Encoding.UTF8.GetString(data);
                    //<a href="[ anchor 1 groups ]"> <b>Download</b></a>
                    Regex reg = new Regex("\"(?<download_link>http\\://dl\\.rutracker\\.org/forum/dl\\.php\\?t=\\d\\d+)\"");

                    // Takes the first quoted absolute dl.rutracker.org link whose t parameter has
                    // two or more digits. The link is used exactly as found.
                    var match = reg.Match(s);
                    if (match.Success)
                    {
                        string link = match.Groups["download_link"].Value;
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
            client.Headers.Add("Referer", referer);
            // POSTs an empty form to the dl.php link, with the topic page as Referer, and takes
            // the response body as the torrent file.
            var data = client.UploadValues(url, new NameValueCollection() { });
            client.Headers.Remove("Referer");
            // The path is chosen only after the request returns, so a failed request leaves no
            // file behind.
            var path = getPath();
            File.WriteAllBytes(path, data);
            log.Write("Torrent file downloaded from " + url + " to " + path);
        }

        /// <summary>
        /// Blocks the worker until login succeeds. Each attempt uses a fresh WebClientEx, and each
        /// failure or exception waits one minute.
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
                    {   { "login_username",  ConfigurationManager.AppSettings["rutracker_login"]}, 
                        { "login_password",  ConfigurationManager.AppSettings["rutracker_password"] }, 
                        { "login", "%C2%F5%EE%E4"}
                    };

                    // Posts the login form with rutracker_login and rutracker_password from the
                    // settings. The cookies it sets stay in the new client and serve the later
                    // downloads.
                    var data = client.UploadValues("http://login.rutracker.org/forum/login.php", loginData);
                    string s = System.Text.Encoding.UTF8.GetString(data).ToLower();
                    // Success means the response contains the login name inside a b element of
                    // class med. Both sides are lowercased before comparing.
                    string modified_login = string.Format( "<b class=\"med\">{0}</b>", ConfigurationManager.AppSettings["rutracker_login"] ).ToLower();
                    if (s.Contains(modified_login))
                    {
                        log.Write( "OK Logged in to rutracker.org" );
                        successfulLogin = true;
                    }
                    else
                    {
                        log.Write("ERROR Can't log in to rutracker.org (will keep on trying)");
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
    }
}
