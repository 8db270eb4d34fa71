/*
 * Sends one blocking HTTP request and returns the whole response body decoded as UTF-8. The static
 * constructor runs once before the first Send and adds TLS 1.2 to the process-wide enabled
 * protocols.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace DressmakerCourier
{
    public static class Http
    {
        static Http()
        {
            // Runtimes that reject the TLS 1.2 flag throw NotSupportedException; it is swallowed
            // so the protocol setting stays as it was.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch (NotSupportedException) { }
        }

        public static string Send(string method, string url, string body)
        {
            var rq = (HttpWebRequest)WebRequest.Create(url);
            rq.Method = method;
            // Both values are in milliseconds, so the connection wait and each stream read get 20
            // seconds.
            rq.Timeout = rq.ReadWriteTimeout = 20000;
            rq.UserAgent = "DressmakerCourier/1";
            // A null body sends no content, as Relay does for its GET polls.
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                rq.ContentType = "text/plain; charset=utf-8";
                rq.ContentLength = data.Length;
                using (Stream s = rq.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            // GetResponse throws WebException on error statuses, so callers get an exception
            // rather than the error body.
            using (var rs = (HttpWebResponse)rq.GetResponse())
            using (var sr = new StreamReader(rs.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }
    }
}
