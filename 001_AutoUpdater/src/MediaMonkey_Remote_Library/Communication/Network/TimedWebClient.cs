/*
 * Extends WebClient so that every request it creates gets a fixed timeout in milliseconds: 60000
 * by default, or a value passed to the constructor. The Timeout property can be changed between
 * requests.
 */
using System;
using System.Net;

namespace MediaMonkey_Remote_Library.Communication.Network
{
    public class TimedWebClient : WebClient
    {
        public TimedWebClient() : this(60000)
        {
        }

        public TimedWebClient(int timeout)
        {
            Timeout = timeout;
        }

        public int Timeout { get; set; }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var wr = base.GetWebRequest(address);
            // Base WebClient returns null for a request it cannot create, so the timeout is set
            // only on a real request.
            if (wr != null)
            {
                wr.Timeout = Timeout;
            }
            return wr;
        }
    }
}
