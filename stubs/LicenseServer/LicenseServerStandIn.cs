// Stand-in for the Quarivio licensing authority, which cannot be had. It listens on 127.0.0.1 on a
// free port, speaks the JSON wire format LicenseClient sends (protocol v4: the request's op and
// nonce echoed, a fresh server nonce and the server time) and ALWAYS refuses: every licence
// operation answers a well-formed reply with granted false, every account operation ok false.
// It never issues a token. A request that is not well formed gets HTTP 400. The client accepts a
// staging authority other than its fixed harness only over HTTPS, so the stand-in can serve TLS
// with a self-signed certificate for 127.0.0.1 (CreateLoopbackCertificate) that the test trusts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Quarivio.Stubs.LicenseServer
{
    public sealed class LicenseServerStandIn : IDisposable
    {
        public const string RefusalReason = "license refused by the licensing stand-in";
        private const int MaximumHeaderBytes = 16 * 1024;
        private const int MaximumBodyBytes = 64 * 1024;
        private static readonly TimeSpan ClientTimeout = TimeSpan.FromSeconds(5);

        private readonly TcpListener _listener;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly Task _acceptLoop;
        private readonly List<string> _operations = new List<string>();
        private readonly X509Certificate2? _certificate;

        private LicenseServerStandIn(X509Certificate2? certificate)
        {
            _certificate = certificate;
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            int port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            BaseUrl = (certificate == null ? "http" : "https") + "://127.0.0.1:" + port;
            _acceptLoop = Task.Run(AcceptLoopAsync);
        }

        /// <summary>
        /// Starts the stand-in on 127.0.0.1 on a port the system picks, over TLS with the given
        /// certificate (it must hold its private key), or over plain HTTP when it is null.
        /// </summary>
        public static LicenseServerStandIn Start(X509Certificate2? certificate = null) => new LicenseServerStandIn(certificate);

        /// <summary>
        /// A self-signed server certificate for the IP address 127.0.0.1, valid for one hour, with
        /// its private key.
        /// </summary>
        public static X509Certificate2 CreateLoopbackCertificate()
        {
            using (RSA rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddIpAddress(IPAddress.Loopback);
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                    new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                using (X509Certificate2 created = request.CreateSelfSigned(
                    DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1)))
                {
                    // Reloaded from PKCS#12 so the key is usable by SslStream on every platform.
                    return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
                }
            }
        }

        /// <summary>For example https://127.0.0.1:49152, without a trailing slash.</summary>
        public string BaseUrl { get; }

        /// <summary>The op of every well-formed request answered so far, in order.</summary>
        public IReadOnlyList<string> Operations
        {
            get { lock (_operations) return _operations.ToArray(); }
        }

        public void Dispose()
        {
            _stop.Cancel();
            try { _listener.Stop(); } catch { }
            try { _acceptLoop.Wait(TimeSpan.FromSeconds(5)); } catch { }
            _stop.Dispose();
        }

        private async Task AcceptLoopAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false); }
                catch { return; }
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token))
            {
                timeout.CancelAfter(ClientTimeout);
                try
                {
                    Stream stream = client.GetStream();
                    if (_certificate != null)
                    {
                        var tls = new SslStream(stream, false);
                        await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                        {
                            ServerCertificate = _certificate
                        }, timeout.Token).ConfigureAwait(false);
                        stream = tls;
                    }
                    var (method, path, body) = await ReadRequestAsync(stream, timeout.Token).ConfigureAwait(false);
                    int status;
                    string reply;
                    if (!string.Equals(method, "POST", StringComparison.Ordinal) || !TryAnswer(path, body, out reply))
                    {
                        status = 400;
                        reply = "{\"error\":\"bad request\"}";
                    }
                    else
                    {
                        status = 200;
                    }
                    byte[] payload = Encoding.UTF8.GetBytes(reply);
                    string head = "HTTP/1.1 " + status + (status == 200 ? " OK" : " Bad Request") + "\r\n" +
                                  "Content-Type: application/json\r\n" +
                                  "Content-Length: " + payload.Length + "\r\n" +
                                  "Connection: close\r\n\r\n";
                    byte[] headBytes = Encoding.ASCII.GetBytes(head);
                    await stream.WriteAsync(headBytes, 0, headBytes.Length, timeout.Token).ConfigureAwait(false);
                    await stream.WriteAsync(payload, 0, payload.Length, timeout.Token).ConfigureAwait(false);
                    await stream.FlushAsync(timeout.Token).ConfigureAwait(false);
                }
                catch
                {
                    // A client that stalls, disconnects or sends garbage is simply dropped.
                }
            }
        }

        private static async Task<(string Method, string Path, byte[] Body)> ReadRequestAsync(
            Stream stream, CancellationToken ct)
        {
            var header = new MemoryStream();
            var one = new byte[1];
            // Reads up to the blank line that ends the headers.
            while (true)
            {
                int read = await stream.ReadAsync(one, 0, 1, ct).ConfigureAwait(false);
                if (read <= 0) throw new IOException("Connection closed in the request header.");
                header.WriteByte(one[0]);
                if (header.Length > MaximumHeaderBytes) throw new IOException("Request header too large.");
                byte[] h = header.GetBuffer();
                long n = header.Length;
                if (n >= 4 && h[n - 4] == '\r' && h[n - 3] == '\n' && h[n - 2] == '\r' && h[n - 1] == '\n') break;
            }
            string[] lines = Encoding.ASCII.GetString(header.ToArray()).Split("\r\n");
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length < 2) throw new IOException("Malformed request line.");
            int contentLength = 0;
            foreach (string line in lines)
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && string.Equals(line.Substring(0, colon).Trim(), "Content-Length", StringComparison.OrdinalIgnoreCase))
                    contentLength = int.Parse(line.Substring(colon + 1).Trim());
            }
            if (contentLength < 0 || contentLength > MaximumBodyBytes) throw new IOException("Request body too large.");
            var body = new byte[contentLength];
            int offset = 0;
            while (offset < contentLength)
            {
                int read = await stream.ReadAsync(body, offset, contentLength - offset, ct).ConfigureAwait(false);
                if (read <= 0) throw new IOException("Connection closed in the request body.");
                offset += read;
            }
            return (requestLine[0], requestLine[1], body);
        }

        /// <summary>
        /// Builds the refusal for one request. False when the request is not well formed: not a
        /// JSON object, v not 4, op not this path's operation, or no nonce. The client's short
        /// /license/... paths carry the op of their /v1/license/... operation.
        /// </summary>
        private bool TryAnswer(string path, byte[] body, out string reply)
        {
            reply = null;
            if (path.StartsWith("/license/", StringComparison.Ordinal)) path = "/v1" + path;
            JsonElement root;
            try
            {
                using (JsonDocument document = JsonDocument.Parse(body))
                    root = document.RootElement.Clone();
            }
            catch (JsonException)
            {
                return false;
            }
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("v", out JsonElement version) || version.ValueKind != JsonValueKind.Number ||
                !version.TryGetInt32(out int v) || v != 4 ||
                !root.TryGetProperty("op", out JsonElement op) || op.ValueKind != JsonValueKind.String ||
                !string.Equals(op.GetString(), path, StringComparison.Ordinal) ||
                !root.TryGetProperty("nonce", out JsonElement nonce) || nonce.ValueKind != JsonValueKind.String ||
                string.IsNullOrEmpty(nonce.GetString()))
            {
                return false;
            }
            lock (_operations) _operations.Add(path);

            var buffer = new MemoryStream();
            using (var writer = new Utf8JsonWriter(buffer))
            {
                writer.WriteStartObject();
                writer.WriteNumber("v", 4);
                writer.WriteString("op", path);
                switch (path)
                {
                    case "/v1/license/verify":
                    case "/v1/license/info":
                    case "/v1/license/heartbeat":
                    case "/v1/license/status":
                        writer.WriteBoolean("granted", false);
                        writer.WriteString("reason", RefusalReason);
                        writer.WriteBoolean("bootstrap_pending", false);
                        break;
                    case "/v1/license/seat/delete":
                        writer.WriteBoolean("granted", false);
                        writer.WriteString("reason", RefusalReason);
                        break;
                    case "/v1/license/migration/readiness":
                        writer.WriteBoolean("ok", false);
                        writer.WriteString("status", "not_ready");
                        break;
                    case "/v1/license/migration/pending/abort":
                        writer.WriteBoolean("ok", false);
                        writer.WriteString("status", "recovery_denied");
                        writer.WriteString("reason", RefusalReason);
                        break;
                    case "/v1/users/self-binding":
                        writer.WriteBoolean("ok", false);
                        writer.WriteString("status", "recovery_required");
                        writer.WriteString("reason", RefusalReason);
                        break;
                    case "/v1/users/self-enroll":
                        writer.WriteBoolean("ok", false);
                        writer.WriteString("status", "enrollment_rejected");
                        writer.WriteString("reason", RefusalReason);
                        break;
                    case "/v1/users/list":
                    case "/v1/users/upsert":
                    case "/v1/users/remove":
                        writer.WriteBoolean("ok", false);
                        writer.WriteString("reason", RefusalReason);
                        break;
                    default:
                        return false;
                }
                writer.WriteString("request_nonce", nonce.GetString());
                writer.WriteString("server_nonce", NewNonce());
                writer.WriteNumber("server_time", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                writer.WriteEndObject();
            }
            reply = Encoding.UTF8.GetString(buffer.ToArray());
            return true;
        }

        private static string NewNonce()
        {
            byte[] bytes = RandomNumberGenerator.GetBytes(32);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
