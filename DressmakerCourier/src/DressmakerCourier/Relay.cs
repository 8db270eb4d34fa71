/*
 * Publishes text to one topic on an ntfy-style server and polls it for new messages. Poll parses
 * the line-delimited JSON reply, keeps only message events, and moves the since cursor to the last
 * id it returned. Successive polls on the same instance therefore return each message once. The
 * cursor lives only in memory.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DressmakerCourier
{
    public sealed class Relay
    {
        public const string DefaultServer = "https://ntfy.sh";

        [DataContract]
        private sealed class NtfyEvent
        {
            [DataMember(Name = "id")] public string Id;
            [DataMember(Name = "time")] public long Time;
            [DataMember(Name = "event")] public string Event;
            [DataMember(Name = "message")] public string Message;
        }

        private readonly string topicUrl;
        /// <summary>
        /// "all" makes the first poll return the server's cached history. Afterwards it holds the
        /// id of the newest message returned.
        /// </summary>
        private string since = "all";
        /// <summary>
        /// Takes method, URL and body, and returns the response text. It defaults to Http.Send and
        /// can be replaced.
        /// </summary>
        public Func<string, string, string, string> Transport = Http.Send;

        public Relay(string server, string topic)
        {
            // Trailing slashes are trimmed so exactly one separator joins the parts. For example,
            // "host/" and "host" with topic "t" both give "host/t".
            topicUrl = server.TrimEnd('/') + "/" + topic;
        }

        public void Publish(string text)
        {
            Transport("POST", topicUrl, text);
        }

        public List<RelayMessage> Poll()
        {
            var result = new List<RelayMessage>();
            var json = Transport("GET", topicUrl + "/json?poll=1&since=" + Uri.EscapeDataString(since), null);
            foreach (string line in json.Split('\n'))
            {
                if (line.Trim().Length == 0) continue;
                NtfyEvent ev;
                try { ev = Json.Parse<NtfyEvent>(line); }
                catch (SerializationException) { continue; }
                // Keepalive and open events, and events without an id, are ignored.
                if (ev.Event != "message" || ev.Id == null) continue;
                result.Add(new RelayMessage { Id = ev.Id, Time = ev.Time, Text = ev.Message });
                // If Transport throws, since is left unchanged and the next poll repeats the same
                // request.
                since = ev.Id;
            }
            return result;
        }
    }
}
