/*
 * A WebClient that copies its Timeout, in milliseconds, onto each request it creates, so later
 * changes to Timeout affect later requests.
 */
using System;
using System.Net;

namespace FenvoTro
{
    public class MyWebClient : WebClient
    {
        public int Timeout { get; set; }

        public MyWebClient(int timeout)
        {
            this.Timeout = timeout;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            // Null from the base is passed back unchanged.
            if (request != null)
            {
                request.Timeout = this.Timeout;
            }
            return request;
        }
    }
}
