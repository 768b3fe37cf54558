// Stand-in for Unity: WWW, a real download on a background task of an http(s):// or file://
// URL or a plain path.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW : IDisposable
    {
        private static readonly HttpClient s_Http = new HttpClient();
        private readonly CancellationTokenSource m_Cancel = new CancellationTokenSource();
        private volatile bool m_Done;
        private byte[] m_Bytes;
        private string m_Error;

        public WWW(string url)
        {
            Task.Run(() => Fetch(url));
        }

        private async Task Fetch(string url)
        {
            try
            {
                if (url.StartsWith("http://") || url.StartsWith("https://"))
                {
                    using (HttpResponseMessage response = await s_Http.GetAsync(url, m_Cancel.Token))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            m_Error = (int)response.StatusCode + " " + response.ReasonPhrase;
                        }
                        else
                        {
                            m_Bytes = await response.Content.ReadAsByteArrayAsync(m_Cancel.Token);
                        }
                    }
                }
                else
                {
                    string path = url.StartsWith("file://") ? new Uri(url).LocalPath : url;
                    m_Bytes = await File.ReadAllBytesAsync(path, m_Cancel.Token);
                }
            }
            catch (Exception e)
            {
                m_Error = e.Message;
            }
            m_Done = true;
        }

        public bool isDone { get { return m_Done; } }

        public string error { get { return m_Error; } }

        public byte[] bytes { get { return m_Bytes ?? new byte[0]; } }

        /// <summary>
        /// This is only 0 or 1 here, whereas Unity's WWW reports values between them while a
        /// download runs.
        /// </summary>
        public float progress { get { return m_Done ? 1.0f : 0.0f; } }

        public AssetBundle assetBundle { get { return AssetBundle.FromBytes(bytes); } }

        public void Dispose()
        {
            m_Cancel.Cancel();
            m_Bytes = null;
            m_Done = true;
        }
    }
}
