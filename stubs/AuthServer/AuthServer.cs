// Stand-in for the authorization server that issues the SDK's access tokens and its public key:
// an HttpListener on a free loopback port, for the example and the tests.
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Stubs
{
    public class AuthServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _credential;
        private readonly int _expiresIn;
        private readonly string _publicKey = RSA.Create(2048).ExportSubjectPublicKeyInfoPem();

        /// <summary>The base address to use as domainHost.</summary>
        public string Url { get; }

        public AuthServer(string appKey, string appSecret, int expiresIn = 7200)
        {
            _credential = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("app/" + appKey + ":" + appSecret));
            _expiresIn = expiresIn;
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add(Url + "/");
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(Serve);
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                Answer(context.Request, context.Response);
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string body = string.Empty;
            if (request.Url.AbsolutePath == "/oauth/token" && request.HttpMethod == "POST"
                && request.QueryString["grant_type"] == "client_credentials")
            {
                if (request.Headers["Authorization"] == _credential)
                {
                    body = JsonSerializer.Serialize(new
                    {
                        access_token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
                        token_type = "bearer",
                        expires_in = _expiresIn,
                        developerId = 1,
                        jti = Guid.NewGuid().ToString()
                    });
                    response.ContentType = "application/json";
                }
                else
                {
                    response.StatusCode = 401;
                }
            }
            else if (request.Url.AbsolutePath == "/oauth/pubkey" && request.HttpMethod == "GET")
            {
                body = _publicKey;
            }
            else
            {
                response.StatusCode = 404;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
