/*
 * Runs an offline check of the fleet crypto stack and builds a PASS/FAIL report. It covers three
 * sections: the layered cipher's own self-test, a real authenticated ECDH session between two
 * peers over loopback TCP, and a message-encryptor round trip. All sections append to one
 * StringBuilder and clear one shared ok flag on failure. Sections B and C catch their own
 * exceptions, so a throw becomes a FAIL line plus its message and the later sections still run.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Quarivio.Core.Crypto
{
    /// <summary>
    /// Offline self-test for the layered FleetCipher + authenticated ECDH session.
    /// Runs over loopback TCP so it exercises the real framing / KEX / transport path.
    /// </summary>
    public static class LanCryptoSelfTest
    {
        /// <summary>
        /// Returns true only when every check in all three sections passes; the report text is
        /// filled in either way.
        /// </summary>
        public static bool RunAll(out string report)
        {
            var sb = new StringBuilder();
            bool ok = true;
            void Line(string s) => sb.AppendLine(s);
            void Check(string name, bool cond) { Line((cond ? "  PASS  " : "  FAIL  ") + name); if (!cond) ok = false; }

            Line("LAN crypto self-test");

            Line("A. Layered FleetCipher:");
            // FleetCipher.SelfTest catches its own exceptions and reports them as FAIL lines, so
            // no try block is needed here.
            var cipherOk = FleetCipher.SelfTest(out var cipherReport);
            sb.Append(cipherReport);
            if (!cipherOk) ok = false;

            Line("B. Authenticated ECDH FleetSecureSession (loopback):");
            try
            {
                // A throw from the loopback run lands in the catch below and counts as one failed
                // check, and section C still runs.
                var sessionOk = RunSessionLoopback(out var sessionReport);
                sb.Append(sessionReport);
                if (!sessionOk) ok = false;
            }
            catch (Exception ex)
            {
                Check("session loopback completed", false);
                Line("        " + ex.Message);
            }

            Line("C. Message encryptor round-trip + multi-layer:");
            try
            {
                using var me = new MessageEncryptor();
                var key = AeadCbcHmac.RandomBytes(32);
                var msg = Encoding.UTF8.GetBytes("quarivio message layer test");
                var ct = me.EncryptCompact(msg, key);
                var pt = me.DecryptCompact(ct, key);
                Check("MessageEncryptor round-trip", AeadCbcHmac.ConstantTimeEquals(msg, pt));

                // Three independent random keys; decrypting with the same array must recover the
                // original message.
                var keys = new[] { AeadCbcHmac.RandomBytes(32), AeadCbcHmac.RandomBytes(32), AeadCbcHmac.RandomBytes(32) };
                var em = me.EncryptMultiLayer(msg, keys);
                var pt2 = me.DecryptMultiLayer(em, keys);
                Check("MessageEncryptor 3-layer round-trip", AeadCbcHmac.ConstantTimeEquals(msg, pt2));
            }
            catch (Exception ex)
            {
                Check("message encryptor checks completed", false);
                Line("        " + ex.Message);
            }

            report = sb.ToString();
            return ok;
        }

        /// <summary>
        /// Runs two handshakes over loopback TCP. In the first, both peers share one outer key and
        /// exchange a ping and then a 100,000-byte payload. In the second, a client with a
        /// different key must be refused. Keys come straight from DeriveOuterKey, so the
        /// 32-character secret rule in FleetKeyRing's settings lookup does not apply to these test
        /// strings.
        /// </summary>
        private static bool RunSessionLoopback(out string detail)
        {
            var sb = new StringBuilder();
            bool ok = true;
            void Check(string name, bool cond) { sb.AppendLine((cond ? "  PASS  " : "  FAIL  ") + name); if (!cond) ok = false; }

            // Fleet (license) key, derived exactly as the runtime would.
            var fleetKey = FleetKeyRing.DeriveOuterKey("test-fleet-secret", "LIC-TEST-0001");

            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint for the
            // client to connect to.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;

            // The token bounds the handshake and every send and receive, so a stalled peer ends in
            // cancellation instead of hanging the test.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            {
                try
                {
                    // Responder (server) side.
                    var serverTask = Task.Run(async () =>
                    {
                        using var srvClient = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                        using var srvStream = srvClient.GetStream();
                        // In the responder role the handshake reads the initiator's key-exchange
                        // message before writing its own. This pairs with the client sending
                        // first, so the two sides never both wait to read.
                        using var session = await FleetSecureSession.HandshakeAsync(srvStream, false, fleetKey, cts.Token).ConfigureAwait(false);
                        var msg = await session.ReceiveAsync(cts.Token).ConfigureAwait(false);
                        // Echo the payload back, prefixed, to prove bidirectional delivery.
                        var reply = Encoding.UTF8.GetBytes("pong:" + Encoding.UTF8.GetString(msg));
                        await session.SendAsync(reply, cts.Token).ConfigureAwait(false);
                        var bulk = await session.ReceiveAsync(cts.Token).ConfigureAwait(false);
                        await session.SendAsync(Encoding.UTF8.GetBytes("len:" + bulk.Length), cts.Token).ConfigureAwait(false);
                    });

                    // Initiator (client) side.
                    Task<string> clientTask = Task.Run(async () =>
                    {
                        using var cli = new TcpClient();
                        await cli.ConnectAsync(IPAddress.Loopback, port).ConfigureAwait(false);
                        using var cliStream = cli.GetStream();
                        using var session = await FleetSecureSession.HandshakeAsync(cliStream, true, fleetKey, cts.Token).ConfigureAwait(false);
                        await session.SendAsync(Encoding.UTF8.GetBytes("ping"), cts.Token).ConfigureAwait(false);
                        var pong = await session.ReceiveAsync(cts.Token).ConfigureAwait(false);
                        var pongStr = Encoding.UTF8.GetString(pong);

                        var bulk = AeadCbcHmac.RandomBytes(100_000);
                        await session.SendAsync(bulk, cts.Token).ConfigureAwait(false);
                        var lenReply = await session.ReceiveAsync(cts.Token).ConfigureAwait(false);
                        // The expected result is "pong:ping|len:100000": the server's echo of
                        // "ping", then the byte count it received.
                        return pongStr + "|" + Encoding.UTF8.GetString(lenReply);
                    });

                    // A fault in either task surfaces here or in Result as an AggregateException;
                    // the catch reports its first inner message.
                    Task.WaitAll(new Task[] { serverTask, clientTask }, TimeSpan.FromSeconds(15));
                    var replyStr = clientTask.Result;
                    Check("bidirectional round-trip over authenticated ECDH", replyStr == "pong:ping|len:100000");
                }
                catch (Exception ex)
                {
                    Check("session established without error", false);
                    sb.AppendLine("        " + (ex.InnerException?.Message ?? ex.Message));
                }
                finally
                {
                    try { listener.Stop(); } catch { }
                }
            }

            // A second peer with the WRONG fleet key must fail the admission HMAC.
            var listener2 = new TcpListener(IPAddress.Loopback, 0);
            listener2.Start();
            int port2 = ((IPEndPoint)listener2.LocalEndpoint).Port;
            // A different secret and license give a different outer key, so the HMAC the client
            // sends cannot match the one the server recomputes with fleetKey.
            var wrongKey = FleetKeyRing.DeriveOuterKey("attacker-secret", "LIC-EVIL");
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            {
                bool rejected = false;
                try
                {
                    var srv2 = Task.Run(async () =>
                    {
                        try
                        {
                            using var c = await listener2.AcceptTcpClientAsync().ConfigureAwait(false);
                            using var sg = c.GetStream();
                            // The server's HMAC check throws and is swallowed here, and disposing
                            // the accepted client closes the connection. The waiting initiator
                            // then fails its own handshake, which faults cli2.
                            using var s = await FleetSecureSession.HandshakeAsync(sg, false, fleetKey, cts.Token).ConfigureAwait(false);
                        }
                        catch { /* expected: handshake rejects */ }
                    });
                    var cli2 = Task.Run(async () =>
                    {
                        using var c = new TcpClient();
                        await c.ConnectAsync(IPAddress.Loopback, port2).ConfigureAwait(false);
                        using var sg = c.GetStream();
                        using var s = await FleetSecureSession.HandshakeAsync(sg, true, wrongKey, cts.Token).ConfigureAwait(false);
                    });
                    // WaitAll rethrows a faulted task as an AggregateException, which marks the
                    // peer rejected. If it times out instead, the IsFaulted test below decides.
                    try { Task.WaitAll(new[] { srv2, cli2 }, TimeSpan.FromSeconds(15)); }
                    catch { rejected = true; }
                    if (cli2.IsFaulted || srv2.IsFaulted) rejected = true;
                }
                catch { rejected = true; }
                finally
                {
                    try { listener2.Stop(); } catch { }
                }
                Check("non-fleet peer (wrong outer key) rejected", rejected);
            }

            detail = sb.ToString();
            return ok;
        }
    }
}
