// Stands in for the Unity engine: the upload and download handlers of UnityWebRequest, and WWWForm
// (url-encoded fields, or multipart/form-data once binary data is added).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }

        public string contentType { get; set; }

        /// <summary>
        /// Dispose does nothing in this stub, so a handler stays usable after it; in Unity it
        /// releases the handler's native memory.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    public class DownloadHandler : IDisposable
    {
        private volatile byte[] m_Data;
        private string m_ContentType;

        public byte[] data { get { return m_Data; } }

        /// <summary>The body as text, decoded with the charset of the response's Content-Type (UTF-8 if none).</summary>
        public string text
        {
            get
            {
                byte[] bytes = m_Data;
                if (bytes == null)
                {
                    return null;
                }
                Encoding encoding = Encoding.UTF8;
                int charset = m_ContentType == null ? -1 : m_ContentType.IndexOf("charset=", StringComparison.OrdinalIgnoreCase);
                if (charset >= 0)
                {
                    try
                    {
                        encoding = Encoding.GetEncoding(m_ContentType.Substring(charset + 8).Trim('"', ' ', ';'));
                    }
                    catch (ArgumentException)
                    {
                    }
                }
                return encoding.GetString(bytes);
            }
        }

        internal virtual void Receive(byte[] body, Dictionary<string, string> headers)
        {
            headers.TryGetValue("Content-Type", out m_ContentType);
            m_Data = body;
        }

        public void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    /// <summary>Keeps the downloaded bytes and makes an AudioClip of them; only WAV data can be decoded here.</summary>
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private AudioClip m_Clip;

        /// <summary>
        /// The url and audioType arguments are ignored here and GetContent always decodes as WAV,
        /// whereas Unity uses audioType to pick the decoder.
        /// </summary>
        public DownloadHandlerAudioClip(string url, AudioType audioType)
        {
        }

        /// <summary>
        /// streamAudio is only stored in this stub and changes nothing, unlike Unity, where it lets
        /// the clip play before the download ends.
        /// </summary>
        public bool streamAudio { get; set; }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            DownloadHandlerAudioClip handler = (DownloadHandlerAudioClip)www.downloadHandler;
            if ((object)handler.m_Clip == null && handler.data != null)
            {
                handler.m_Clip = AudioClip.FromWav(string.Empty, handler.data);
            }
            return handler.m_Clip;
        }
    }
}

namespace UnityEngine
{
    public class WWWForm
    {
        private readonly List<string> m_Names = new List<string>();
        private readonly List<byte[]> m_Contents = new List<byte[]>();
        private readonly List<string> m_FileNames = new List<string>();
        private readonly List<string> m_Types = new List<string>();
        private readonly string m_Boundary = Guid.NewGuid().ToString("N");
        private bool m_ContainsFiles;

        public void AddField(string fieldName, string value)
        {
            m_Names.Add(fieldName);
            m_Contents.Add(Encoding.UTF8.GetBytes(value));
            m_FileNames.Add(null);
            m_Types.Add("text/plain; charset=\"utf-8\"");
        }

        public void AddBinaryData(string fieldName, byte[] contents, string fileName)
        {
            m_ContainsFiles = true;
            m_Names.Add(fieldName);
            m_Contents.Add(contents ?? new byte[0]);
            m_FileNames.Add(fileName ?? fieldName + ".dat");
            m_Types.Add("application/octet-stream");
        }

        public Dictionary<string, string> headers
        {
            get
            {
                Dictionary<string, string> result = new Dictionary<string, string>();
                result["Content-Type"] = m_ContainsFiles
                    ? "multipart/form-data; boundary=\"" + m_Boundary + "\""
                    : "application/x-www-form-urlencoded";
                return result;
            }
        }

        public byte[] data
        {
            get
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    if (!m_ContainsFiles)
                    {
                        for (int i = 0; i < m_Names.Count; i++)
                        {
                            Write(stream, (i > 0 ? "&" : string.Empty) + WebUtility.UrlEncode(m_Names[i]) + "=" + WebUtility.UrlEncode(Encoding.UTF8.GetString(m_Contents[i])));
                        }
                        return stream.ToArray();
                    }
                    for (int i = 0; i < m_Names.Count; i++)
                    {
                        Write(stream, "--" + m_Boundary + "\r\n");
                        Write(stream, "Content-Type: " + m_Types[i] + "\r\n");
                        Write(stream, "Content-disposition: form-data; name=\"" + m_Names[i] + "\"");
                        if (m_FileNames[i] != null)
                        {
                            Write(stream, "; filename=\"" + m_FileNames[i] + "\"");
                        }
                        Write(stream, "\r\n\r\n");
                        stream.Write(m_Contents[i], 0, m_Contents[i].Length);
                        Write(stream, "\r\n");
                    }
                    Write(stream, "--" + m_Boundary + "--\r\n");
                    return stream.ToArray();
                }
            }
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
