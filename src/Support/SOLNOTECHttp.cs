/*
 * One HTTP session over HttpClient. Link fixes the base URL, the timeout and the Connection
 * header and checks that the server's port answers; each request then records whether an answer
 * came, its status, or why none came. Without certificate checking it accepts a controller's
 * self-signed certificate.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;

namespace SOLNOTEC.Support
{
    public class SOLNOTECHttp : IDisposable
    {
        public Action<string> onConsole = null;
        public Action<string, Exception> onException = null;

        private readonly bool checkCertificate;
        private readonly bool json;
        private HttpClient client = null;
        private Uri baseUri = null;
        private string connection = null;

        /// <param name="checkCertificate">False accepts any server certificate.</param>
        /// <param name="json">True asks for JSON answers and sends bodies as JSON by default.</param>
        public SOLNOTECHttp(bool checkCertificate, bool json)
        {
            this.checkCertificate = checkCertificate;
            this.json = json;
        }

        public bool Answered { get; private set; }
        public int Status { get; private set; }
        public string NoAnswerReason { get; private set; } = string.Empty;

        /// <summary>Binds the session to url; false when the url is bad or its port does not answer in seconds.</summary>
        public bool Link(string url, int seconds, string connection)
        {
            onConsole?.Invoke("SOLNOTECHttp.Link " + url);
            try
            {
                baseUri = new Uri(url);
                this.connection = connection;
                using (TcpClient probe = new TcpClient())
                {
                    if (!probe.ConnectAsync(baseUri.Host, baseUri.Port).Wait(seconds * 1000)) return false;
                }
                client?.Dispose();
                HttpClientHandler handler = new HttpClientHandler();
                if (!checkCertificate) handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
                client = new HttpClient(handler) { BaseAddress = baseUri, Timeout = TimeSpan.FromSeconds(seconds) };
                if (json) client.DefaultRequestHeaders.Add("Accept", "application/json");
                return true;
            }
            catch (Exception x)
            {
                onException?.Invoke("SOLNOTECHttp.Link", x);
                return false;
            }
        }

        /// <summary>Sets a header sent with every request; a null value removes it.</summary>
        public void AddDefaultHeader(string name, string value)
        {
            if (client == null) return;
            client.DefaultRequestHeaders.Remove(name);
            if (value != null) client.DefaultRequestHeaders.TryAddWithoutValidation(name, value);
        }

        public string getString(string path, int attempts)
        {
            string body = string.Empty;
            for (int attempt = 0; attempt < Math.Max(1, attempts); attempt++)
            {
                body = send("GET", path, null, null, connection);
                if (Answered) break;
            }
            return body;
        }

        public string postString(string path, string content, string contentType, string connection)
        {
            return send("POST", path, content, contentType, connection);
        }

        public string sendString(string method, string path, string content, string contentType, string connection)
        {
            return send(method, path, content, contentType, connection);
        }

        private string send(string method, string path, string content, string contentType, string connection)
        {
            Answered = false;
            Status = 0;
            NoAnswerReason = string.Empty;
            if (client == null)
            {
                NoAnswerReason = "not linked";
                return string.Empty;
            }
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), path))
                {
                    if (content != null) request.Content = new StringContent(content, Encoding.UTF8, contentType ?? (json ? "application/json" : "text/plain"));
                    if (string.Equals(connection, "close", StringComparison.OrdinalIgnoreCase)) request.Headers.ConnectionClose = true;
                    using (HttpResponseMessage response = client.SendAsync(request).GetAwaiter().GetResult())
                    {
                        Status = (int)response.StatusCode;
                        Answered = true;
                        return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    }
                }
            }
            catch (Exception x)
            {
                NoAnswerReason = x.Message;
                onConsole?.Invoke("SOLNOTECHttp " + method + " " + path + " no answer: " + x.Message);
                return string.Empty;
            }
        }

        public void Dispose()
        {
            client?.Dispose();
            client = null;
        }
    }
}
