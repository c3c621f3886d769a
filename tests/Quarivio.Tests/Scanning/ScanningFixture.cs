/*
 * Gives each test its own temporary folder, file-writing helpers, SHA-256 hex hashing and a
 * freshly composed ScanEngine. Dispose removes the folder.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Quarivio.Core;

namespace Quarivio.Tests.Scanning
{
    /// <summary>
    /// A temporary folder per test, and the program's scanner composed the way the engine
    /// composes it. The EICAR test string is assembled at run time so no file in the repository
    /// holds it.
    /// </summary>
    internal sealed class ScanningFixture : IDisposable
    {
        internal static readonly byte[] Eicar = Encoding.ASCII.GetBytes(string.Join(string.Empty,
            new[] { "X5O!P%@AP[4\\PZX54(P^)7CC)7}$", "EICAR-STANDARD-", "ANTIVIRUS-TEST-FILE!$", "H+H*" }));

        /// <summary>
        /// Lowercase hex, the same form Sha256 below produces, so the two can be compared directly.
        /// </summary>
        internal const string EicarSha256 = "275a021bbfb6489e54d471899f7db9d1663fc695ec2fe2a2c4538aabf651fd0f";

        /// <summary>
        /// A unique name per fixture instance keeps tests that run in parallel apart.
        /// </summary>
        internal string Root { get; } = Path.Combine(Path.GetTempPath(), "quarivio-scan-" + Guid.NewGuid().ToString("N"));

        internal ScanningFixture()
        {
            Directory.CreateDirectory(Root);
        }

        internal string Folder(string name)
        {
            string path = Path.Combine(Root, name);
            Directory.CreateDirectory(path);
            return path;
        }

        internal string Write(string folder, string name, byte[] content)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        internal static byte[] Text(string value) => Encoding.UTF8.GetBytes(value);

        internal static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

        internal static ScanEngine NewScanner()
        {
            // One EntropyAnalyzer and one PeAnalyzer are shared by the heuristic analyzer and the
            // engine.
            var entropy = new EntropyAnalyzer();
            var pe = new PeAnalyzer(entropy);
            return new ScanEngine(new SignatureDatabase(), new HeuristicAnalyzer(pe, entropy), pe, entropy, new YaraEngine(), new BayesianClassifier());
        }

        public void Dispose()
        {
            // Cleanup errors are ignored so that a file still held open cannot fail the test.
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
