// Stand-in for the Unity engine: UnityEngine.Networking (UnityWebRequest). There is no network here: a request completes at once.
// One to a Discord webhook address (any host, /api/webhooks/<id>/<token>, its messages at /messages/<message id>) is answered
// by that webhook's messages kept in memory in this process: POST makes a message with a new id, GET returns it, PATCH edits
// it, DELETE removes it. Any other request fails with a connection error and no response, as a machine offline would see it.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace UnityEngine.Networking
{
    public abstract class DownloadHandler : IDisposable
    {
        internal byte[] m_data;
        public string text => m_data == null ? null : Encoding.UTF8.GetString(m_data);
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public abstract class UploadHandler : IDisposable
    {
        internal byte[] m_data;
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { m_data = data; }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly Dictionary<string, string> m_headers = new Dictionary<string, string>();

        private readonly string m_url, m_method;
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;

        public UnityWebRequest(string url, string method)
        {
            m_url = url;
            m_method = method;
        }

        public void SetRequestHeader(string name, string value) => m_headers[name] = value;

        private static readonly Regex s_webhook = new Regex(@"^https?://[^/?#]+/api/webhooks/(\d+)/([^/?#]+)(?:/messages/(\d+))?(?:\?[^#]*)?$");
        private static readonly Dictionary<string, Dictionary<string, string>> s_messages = new Dictionary<string, Dictionary<string, string>>();
        private static long s_lastId = DateTime.UtcNow.Ticks;
        private static readonly JsonSerializerOptions s_json = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            Match m = s_webhook.Match(m_url ?? "");
            responseCode = 0;
            result = Result.ConnectionError;
            if (m.Success) Webhook(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Success ? m.Groups[3].Value : null);
            return new UnityWebRequestAsyncOperation();
        }

        // The webhook's channel: a message is its content; an answer is the message as {"id", "webhook_id", "content"}.
        private void Webhook(string hook, string token, string id)
        {
            if (!s_messages.TryGetValue(hook + "/" + token, out Dictionary<string, string> messages))
                s_messages[hook + "/" + token] = messages = new Dictionary<string, string>();
            string content = null;
            try { content = JsonDocument.Parse(uploadHandler?.m_data ?? Array.Empty<byte>()).RootElement.GetProperty("content").GetString(); }
            catch (Exception) { }
            long code;
            if (id == null && m_method == "POST") { code = content == null ? 400 : 200; if (content != null) messages[id = (++s_lastId).ToString()] = content; }
            else if (id == null) code = 405;
            else if (!messages.ContainsKey(id)) code = 404;
            else if (m_method == "GET") code = 200;
            else if (m_method == "PATCH") { code = content == null ? 400 : 200; if (content != null) messages[id] = content; }
            else if (m_method == "DELETE") { code = 204; messages.Remove(id); }
            else code = 405;
            string text = code == 200 ? JsonSerializer.Serialize(new Dictionary<string, string> { ["id"] = id, ["webhook_id"] = hook, ["content"] = messages[id] }, s_json) : "";
            if (downloadHandler != null) downloadHandler.m_data = Encoding.UTF8.GetBytes(text);
            responseCode = code;
            result = code < 300 ? Result.Success : Result.ProtocolError;
        }

        public void Dispose() { }
    }
}
