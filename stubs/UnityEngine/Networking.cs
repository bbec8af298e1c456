// Stand-in for Unity's UnityEngine.Networking (Unity is not on these machines): web requests through the
// framework's HttpWebRequest, which honours the standard http_proxy setting, sent without holding up the frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace UnityEngine.Networking {
    public interface IMultipartFormSection {
        string sectionName { get; }
        byte[] sectionData { get; }
    }

    public class MultipartFormDataSection : IMultipartFormSection {
        public string sectionName { get; }
        public byte[] sectionData { get; }

        public MultipartFormDataSection(string name, string data) {
            sectionName = name;
            sectionData = Encoding.UTF8.GetBytes(data);
        }
    }

    public class DownloadHandler {
        public string text { get; internal set; }
    }

    public class UnityWebRequest {
        readonly string url, contentType;
        readonly byte[] body;
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();
        public bool isNetworkError { get; private set; }
        public bool isHttpError { get; private set; }
        public string error { get; private set; }

        UnityWebRequest(string url, byte[] body, string contentType) {
            this.url = url;
            this.body = body;
            this.contentType = contentType;
        }

        public static UnityWebRequest Get(string url) {
            return new UnityWebRequest(url, null, null);
        }

        // multipart/form-data built from the sections.
        public static UnityWebRequest Post(string url, List<IMultipartFormSection> multipartFormSections) {
            string boundary = Guid.NewGuid().ToString("N");
            var body = new MemoryStream();
            foreach (IMultipartFormSection section in multipartFormSections) {
                byte[] head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + section.sectionName + "\"\r\n\r\n");
                body.Write(head, 0, head.Length);
                body.Write(section.sectionData, 0, section.sectionData.Length);
                body.Write(Encoding.ASCII.GetBytes("\r\n"), 0, 2);
            }
            byte[] end = Encoding.ASCII.GetBytes("--" + boundary + "--\r\n");
            body.Write(end, 0, end.Length);
            return new UnityWebRequest(url, body.ToArray(), "multipart/form-data; boundary=" + boundary);
        }

        /// <summary>
        /// Each call sends the request again on a pool thread; Unity throws if a request is sent a
        /// second time.
        /// </summary>
        public AsyncOperation SendWebRequest() {
            var operation = new AsyncOperation();
            ThreadPool.QueueUserWorkItem(_ => {
                Send();
                operation.done = true;
            });
            return operation;
        }

        void Send() {
            try {
                var request = (HttpWebRequest)WebRequest.Create(url);
                if (body != null) {
                    request.Method = "POST";
                    request.ContentType = contentType;
                    using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                }
                using (WebResponse response = request.GetResponse()) Read(response);
            } catch (WebException e) when (e.Response is HttpWebResponse response) {
                isHttpError = true;
                error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.StatusDescription;
                Read(response);
            } catch (Exception e) {
                isNetworkError = true;
                error = e.Message;
            }
        }

        void Read(WebResponse response) {
            using (var reader = new StreamReader(response.GetResponseStream())) downloadHandler.text = reader.ReadToEnd();
        }
    }
}
