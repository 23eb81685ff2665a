/*
 * WebClient that sets a 60-second timeout on every request it creates; it is used to download
 * rendered error pages.
 */
using System;
using System.Net;

namespace marathon.error.Model
{
    public class ErrorWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest w = base.GetWebRequest(uri);
            w.Timeout = (int)(TimeSpan.FromSeconds(60).TotalMilliseconds); //A little overkill...
            return w;
        }
    }
}
