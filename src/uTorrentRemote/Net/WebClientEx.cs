/*
 * A WebClient that gives every HTTP request one cookie container kept per instance, so cookies set
 * by a login are sent with later requests.
 */
using System;
using System.Net;

namespace uTorrentRemote.Net
{
    public class WebClientEx : WebClient
    {
        private CookieContainer _cookieContainer = new CookieContainer();

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest result = base.GetWebRequest(address);
            if(result is HttpWebRequest)
            {
                (result as HttpWebRequest).CookieContainer = _cookieContainer;
            }
            return result;
        }
    }
}
