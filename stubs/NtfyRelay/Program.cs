// Stand-in for the ntfy relay (https://ntfy.sh) that the courier and the dress shop talk through.
// NtfyRelay <port> serves http://127.0.0.1:<port>/ in memory: POST /<topic> stores the body as a
// message and answers it as JSON; GET /<topic>/json?poll=1&since=<all|id> answers one JSON event a
// line for that topic's messages after the one with that id (all: every one).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

internal static class Program
{
    [DataContract]
    private sealed class Message
    {
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "time")] public long Time;
        [DataMember(Name = "event")] public string Event;
        [DataMember(Name = "topic")] public string Topic;
        [DataMember(Name = "message")] public string Text;
    }

    private static void Main(string[] args)
    {
        string prefix = "http://127.0.0.1:" + int.Parse(args[0]) + "/";
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Console.WriteLine("Relay stand-in listening on " + prefix);
        var messages = new List<Message>();
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            HttpListenerRequest request = context.Request;
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            string answer = null;
            if (request.HttpMethod == "POST" && path.Length == 1 && path[0].Length > 0)
            {
                var message = new Message { Id = Guid.NewGuid().ToString("N").Substring(0, 12), Event = "message", Topic = path[0] };
                message.Time = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) message.Text = reader.ReadToEnd();
                messages.Add(message);
                answer = Encode(message) + "\n";
            }
            else if (request.HttpMethod == "GET" && path.Length == 2 && path[1] == "json")
            {
                List<Message> topic = messages.Where(m => m.Topic == path[0]).ToList();
                string since = request.QueryString["since"] ?? "all";
                // An id the relay does not hold counts as "all".
                answer = string.Concat(topic.Skip(topic.FindIndex(m => m.Id == since) + 1).Select(m => Encode(m) + "\n").ToArray());
            }
            else context.Response.StatusCode = 404;
            byte[] body = Encoding.UTF8.GetBytes(answer ?? "{\"error\":\"not found\"}\n");
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    private static string Encode(Message message)
    {
        using (var stream = new MemoryStream())
        {
            new DataContractJsonSerializer(typeof(Message)).WriteObject(stream, message);
            return Encoding.UTF8.GetString(stream.ToArray());
        }
    }
}
