/*
 * Extends WebClient so every request it creates carries a caller-chosen timeout, in milliseconds
 * as WebRequest.Timeout defines it.
 */
using System;
using System.Net;

namespace FenvoTro
{
    public class MyWebClient : WebClient
    {
        private int _Timeout;
        public int Timeout
        {
            get { return this._Timeout; }
            set { this._Timeout = value; }
        }

        public MyWebClient(int timeout)
        {
            this.Timeout = timeout;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var webRequest = base.GetWebRequest(address);
            // Changing Timeout after construction affects only requests created afterwards; a null
            // request from the base class is returned as is.
            if (webRequest != null)
            {
                webRequest.Timeout = this.Timeout;
            }
            return webRequest;
        }
    }
}
