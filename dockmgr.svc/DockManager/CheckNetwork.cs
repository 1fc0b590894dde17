/*
 * Checks whether a repository address answers by opening a read stream to it through a WebClient
 * subclass whose requests time out after 500 ms. BrowseNetwork returns true once the stream opens
 * and false on any exception.
 */
using System;
using System.ComponentModel;
using System.Net;

namespace DockManager
{
    public static class CheckNetwork
    {
        /// <summary>
        /// True when the repository address answers within the short timeout.
        /// </summary>
        public static bool BrowseNetwork(string repoLoc)
        {
            bool isConnected = false;
            try
            {

                using (var wc = new WebClientWithShortTimeout())
                {
                    wc.OpenReadCompleted += new OpenReadCompletedEventHandler(wc_OpenReadCompleted);

                    wc.Headers.Add("User-Agent: BrowseAndDownload");
                    // These settings are process-wide and apply to every later request.
                    ServicePointManager.Expect100Continue = true;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    using (wc.OpenRead(new Uri(repoLoc)))
                    {
                        // The stream opened, so the address answered; the body is never read and
                        // the stream is closed straight away.
                        isConnected = true;
                    }
                }
            }
            catch
            {
                // A null or malformed address, a timeout or an HTTP error status all end here as
                // false.
                isConnected = false;
            }

            return isConnected;
        }

        public static void wc_OpenReadCompleted(object sender, AsyncCompletedEventArgs e)
        {
        }



        public class WebClientWithShortTimeout : WebClient
        {
            protected override WebRequest GetWebRequest(Uri uri)
            {
                WebRequest w = base.GetWebRequest(uri);
                // 500 ms timeout, applied to synchronous calls only.
                w.Timeout = 500;
                return w;
            }
        }


    }
}
