// Stand-in for the Unity engine: UnityEngine.Networking (UnityWebRequest). There is no network here: a request completes at once
// with a connection error and no response, as a machine offline would see it.
using System;
using System.Collections.Generic;
using System.Text;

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

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            responseCode = 0;
            result = Result.ConnectionError;
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose() { }
    }
}
