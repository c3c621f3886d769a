/*
 * Parses a raw TLS ClientHello, with or without its 5-byte record header, into a
 * TlsClientHelloResult and flags old protocol versions and listed cipher suites. From the parsed
 * fields it builds a JA3 string and its MD5 hash, then checks the hash against an in-memory set
 * that callers can extend or shrink. Three running counters record hellos inspected, hellos with
 * any issue and fingerprint matches. A separate entry point loads a DER or PEM certificate through
 * X509Certificate2 and grades it on validity period, issuer, key size and signature algorithm.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Quarivio.Core.NetworkSecurity
{
    /// <summary>
    /// Holds the lookup tables and counters for one inspector; the tables are filled once in the
    /// constructor and only the fingerprint set changes afterwards.
    /// </summary>
    public class TlsInspector
    {
        /// <summary>
        /// Compared with OrdinalIgnoreCase, so a hash matches whatever letter case the caller
        /// passes.
        /// </summary>
        private readonly HashSet<string> _malwareJa3Hashes;
        /// <summary>
        /// Suite IDs whose presence in a hello adds a "weak" issue; kept apart from the export set
        /// so each list yields its own message.
        /// </summary>
        private readonly HashSet<ushort> _weakCiphers;
        private readonly HashSet<ushort> _exportCiphers;

        /// <summary>
        /// Counts only calls that get past the null and length check in InspectClientHello.
        /// </summary>
        private long _totalInspected;

        /// <summary>
        /// Counts hellos whose issue list was non-empty when the parse finished, not individual
        /// issues.
        /// </summary>
        private long _totalWeakDetected;

        private long _totalMalwareJa3Matched;

        public long TotalInspected
        {
            get
            {
                return _totalInspected;
            }
        }

        public long TotalWeakDetected
        {
            get
            {
                return _totalWeakDetected;
            }
        }

        public long TotalMalwareJa3Matched
        {
            get
            {
                return _totalMalwareJa3Matched;
            }
        }

        /// <summary>
        /// Both tables must be loaded before the first InspectClientHello, because lookups run
        /// inside the parse loop.
        /// </summary>
        public TlsInspector()
        {
            _malwareJa3Hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _weakCiphers = new HashSet<ushort>();
            _exportCiphers = new HashSet<ushort>();

            LoadMalwareJa3Hashes();
            LoadWeakCiphers();
        }

        /// <summary>
        /// Seeds the set with fixed 32-character lowercase hex strings, the same shape ComputeJa3
        /// returns; AddMalwareJa3 and RemoveMalwareJa3 edit it at run time.
        /// </summary>
        private void LoadMalwareJa3Hashes()
        {
            _malwareJa3Hashes.Add("e7d705a3286e19ea42f587b344ee6865");

            _malwareJa3Hashes.Add("6734f37431670b3ab4292b8f60f29984");

            _malwareJa3Hashes.Add("3b5074b1b5d032e5620f69f9f700ff0e");

            _malwareJa3Hashes.Add("51c64c77e60f3980eea90869b68c58a8");

            _malwareJa3Hashes.Add("a0e9f5d64349fb13191bc781f81f42e1");

            _malwareJa3Hashes.Add("72a589da586844d7f0818ce684948eea");

            _malwareJa3Hashes.Add("4d7a28d6f2263ed61de88ca66eb011e3");

            _malwareJa3Hashes.Add("e7502bc0e8e9ef8a4a4b2c74e5c9c281");

            _malwareJa3Hashes.Add("37f463bf4616ecd445d4a1937da06e19");

            _malwareJa3Hashes.Add("b386946a5a44d1ddcc843bc75336dfce");

            _malwareJa3Hashes.Add("10a6b69a81bac09d4905e74a143b52b4");

            _malwareJa3Hashes.Add("232a8bd43b67b0c4e3bf9c5c6f0e3eb6");

            _malwareJa3Hashes.Add("fc54e0d16d9764783542f0146a98b300");

            _malwareJa3Hashes.Add("5d65ea3fb1d4aa7d826733d2f2cbbb1d");

            _malwareJa3Hashes.Add("deaf46caff4ef0c45c5e4a5c1c01f993");

            _malwareJa3Hashes.Add("c12f54a3f91dc7bafd92c258b7525c84");

            _malwareJa3Hashes.Add("a112c684eef06af6e76b21b4a3d0c633");

            _malwareJa3Hashes.Add("b7ab68b0e9e4a9cad29f20e0e3e1f9b7");

            _malwareJa3Hashes.Add("535aca3d99fc247509e52340179b3a7c");

            _malwareJa3Hashes.Add("eb91f8a82e01e489e9b36e2df21399a9");

            _malwareJa3Hashes.Add("7dcce5b76c8b17472d024758970a406b");

            _malwareJa3Hashes.Add("f436b9416f37d134cadd04886327d3e8");

            _malwareJa3Hashes.Add("8912b75a859e56f38d03c57a9b7c5b5f");

            _malwareJa3Hashes.Add("b18b0b18a8c1a1e4a4e63b0c5c2c51a1");

            _malwareJa3Hashes.Add("c86aa3e29f0cc0c6b6c8a7a3b3e3f0b7");

            _malwareJa3Hashes.Add("d06fae8eef65d7e2aa88a5c1e18e42e9");

            _malwareJa3Hashes.Add("9e84ba6a48a7bef049dc3ce09c632925");

            _malwareJa3Hashes.Add("ab8e6b49827bf6d8e9c4e3b2a5c7e9f1");

            _malwareJa3Hashes.Add("dd26bf5e2de4e7d4c8a2e8ca82e7c4f3");

            _malwareJa3Hashes.Add("ce5f3254611ec04be1e95eb77a3e3f32");

            _malwareJa3Hashes.Add("19e29534fd49dd27d09234e639c4057e");

            _malwareJa3Hashes.Add("ada70206e40642a3e4461f35503241d5");
        }

        /// <summary>
        /// A suite can sit in several lists at once: 0x0004 is here and in the RC4 list, so
        /// offering it yields two issue strings; 0x000B is in the export set and the DES list, and
        /// also yields two.
        /// </summary>
        private void LoadWeakCiphers()
        {
            _weakCiphers.Add(0x0004);
            _weakCiphers.Add(0x0005);
            _weakCiphers.Add(0x000A);
            _weakCiphers.Add(0x0013);
            _weakCiphers.Add(0x0016);
            _weakCiphers.Add(0x002F);
            _weakCiphers.Add(0x0035);
            _weakCiphers.Add(0x009C);
            _weakCiphers.Add(0x009D);
            _weakCiphers.Add(0x0084);

            _exportCiphers.Add(0x0003);
            _exportCiphers.Add(0x0006);
            _exportCiphers.Add(0x0008);
            _exportCiphers.Add(0x000B);
            _exportCiphers.Add(0x000E);
            _exportCiphers.Add(0x0011);
            _exportCiphers.Add(0x0014);
            _exportCiphers.Add(0x0017);
            _exportCiphers.Add(0x0019);
            _exportCiphers.Add(0x0026);
            _exportCiphers.Add(0x0027);
            _exportCiphers.Add(0x0028);
            _exportCiphers.Add(0x0029);
        }

        /// <summary>
        /// Walks the ClientHello fields in wire order with one moving offset and bounds-checks
        /// before each read. An early return hands back the partly filled result with no JA3 hash,
        /// an empty Issues list and no change to the weak or fingerprint counters. Only a parse
        /// that reaches the end, or stops on an exception, gets a JA3 hash and issue list.
        /// </summary>
        public TlsClientHelloResult InspectClientHello(byte[] data)
        {
            // Fewer than 5 bytes returns null and is not counted, so callers must handle a null
            // result.
            if (data == null || data.Length < 5)
            {
                return null;
            }

            _totalInspected++;

            var result = new TlsClientHelloResult();
            var issues = new List<string>();

            try
            {
                int offset = 0;



                // A leading 0x16 means a full TLS record, so the header's content type, version
                // and length are skipped. Any other first byte means the data is taken to start at
                // the handshake header itself.
                if (data[offset] == 0x16)
                {
                    offset++;
                    var recordVersion = (ushort)((data[offset] << 8) | data[offset + 1]);
                    offset += 2;
                    var recordLength = (ushort)((data[offset] << 8) | data[offset + 1]);
                    offset += 2;
                }

                if (offset >= data.Length)
                {
                    return result;
                }


                // Only handshake type 0x01, which is ClientHello, is parsed further; any other
                // type returns the empty result.
                if (data[offset] != 0x01)
                {
                    return result;
                }

                offset++;


                if (offset + 3 > data.Length)
                {
                    return result;
                }

                var handshakeLength = (uint)((data[offset] << 16) | (data[offset + 1] << 8) | data[offset + 2]);
                offset += 3;


                if (offset + 2 > data.Length)
                {
                    return result;
                }

                // This is the legacy version field in the hello body; a TLS 1.3 client still puts
                // 0x0303 here, and 1.3 support shows up only through the supported_versions
                // extension handled below.
                result.Version = (ushort)((data[offset] << 8) | data[offset + 1]);
                offset += 2;

                if (result.Version == 0x0300)
                {
                    issues.Add("SSLv3 detected - severely deprecated and vulnerable to POODLE");
                }
                else if (result.Version == 0x0301)
                {
                    issues.Add("TLS 1.0 detected - deprecated, vulnerable to BEAST");
                }
                else if (result.Version == 0x0302)
                {
                    issues.Add("TLS 1.1 detected - deprecated");
                }


                // A hello cut off before its 32 random bytes ends here, so Random stays null.
                if (offset + 32 > data.Length)
                {
                    return result;
                }

                result.Random = new byte[32];
                Array.Copy(data, offset, result.Random, 0, 32);
                offset += 32;


                if (offset >= data.Length)
                {
                    return result;
                }

                // The session ID is skipped rather than stored, and it has no part in the JA3
                // string.
                var sessionIdLength = data[offset];
                offset++;

                if (offset + sessionIdLength > data.Length)
                {
                    return result;
                }

                offset += sessionIdLength;


                if (offset + 2 > data.Length)
                {
                    return result;
                }

                var cipherSuiteLength = (ushort)((data[offset] << 8) | data[offset + 1]);
                offset += 2;

                // The byte length is halved to get a suite count, and the loop also stops when the
                // buffer runs out. For example, a length of 6 with only 4 bytes left reads 2
                // suites.
                var cipherCount = cipherSuiteLength / 2;
                result.CipherSuites = new List<ushort>();

                for (int i = 0; i < cipherCount && offset + 2 <= data.Length; i++)
                {
                    var cipherSuite = (ushort)((data[offset] << 8) | data[offset + 1]);
                    result.CipherSuites.Add(cipherSuite);
                    offset += 2;


                    // All four checks run on each suite independently, so one suite may add up to
                    // four issues and a repeated suite adds them again.
                    if (_weakCiphers.Contains(cipherSuite))
                    {
                        issues.Add(string.Format("Weak cipher suite 0x{0:X4} offered", cipherSuite));
                    }

                    if (_exportCiphers.Contains(cipherSuite))
                    {
                        issues.Add(string.Format("Export-grade cipher suite 0x{0:X4} offered - critically weak", cipherSuite));
                    }


                    if (IsRC4Cipher(cipherSuite))
                    {
                        issues.Add(string.Format("RC4 cipher 0x{0:X4} offered - broken stream cipher", cipherSuite));
                    }


                    if (IsDESCipher(cipherSuite))
                    {
                        issues.Add(string.Format("DES cipher 0x{0:X4} offered - weak block cipher", cipherSuite));
                    }
                }


                // Compression methods and extensions are optional tails; their absence leaves
                // those lists empty and is not treated as an error.
                if (offset < data.Length)
                {
                    var compressionLength = data[offset];
                    offset++;

                    result.CompressionMethods = new List<byte>();
                    for (int i = 0; i < compressionLength && offset < data.Length; i++, offset++)
                    {
                        result.CompressionMethods.Add(data[offset]);
                    }


                    if (offset + 2 <= data.Length)
                    {
                        var extensionsLength = (ushort)((data[offset] << 8) | data[offset + 1]);
                        offset += 2;

                        // These replace the lists from the result's constructor, so they hold only
                        // what this parse finds.
                        result.Extensions = new List<ushort>();
                        result.EllipticCurves = new List<ushort>();
                        result.EcPointFormats = new List<byte>();

                        // Loop end is taken from the declared extensions length. The loop also
                        // stops once fewer than 4 header bytes remain, so an overlong declared
                        // length cannot read past the array.
                        var extensionsEnd = offset + extensionsLength;

                        while (offset + 4 <= data.Length && offset < extensionsEnd)
                        {
                            var extType = (ushort)((data[offset] << 8) | data[offset + 1]);
                            offset += 2;
                            var extLength = (ushort)((data[offset] << 8) | data[offset + 1]);
                            offset += 2;

                            result.Extensions.Add(extType);


                            // Type 0x0000 is server_name; only the first entry of its name list is
                            // read, by ParseSni.
                            if (extType == 0x0000 && offset + 2 <= data.Length)
                            {
                                result.ServerName = ParseSni(data, offset, extLength);
                            }

                            else if (extType == 0x000A && offset + 2 <= data.Length)
                            {
                                // Type 0x000A is the supported groups list, a 2-byte length
                                // followed by 2-byte group IDs; GREASE values are kept here and
                                // dropped later in ComputeJa3.
                                var listLength = (data[offset] << 8) | data[offset + 1];
                                var groupOffset = offset + 2;
                                for (int i = 0; i < listLength / 2 && groupOffset + 2 <= data.Length; i++, groupOffset += 2)
                                {
                                    var group = (ushort)((data[groupOffset] << 8) | data[groupOffset + 1]);
                                    result.EllipticCurves.Add(group);
                                }
                            }

                            else if (extType == 0x000B && offset + 1 <= data.Length)
                            {
                                // Type 0x000B carries EC point formats, a 1-byte length followed
                                // by one byte per format.
                                var formatsLength = data[offset];
                                var formatOffset = offset + 1;
                                for (int i = 0; i < formatsLength && formatOffset < data.Length; i++, formatOffset++)
                                {
                                    result.EcPointFormats.Add(data[formatOffset]);
                                }
                            }

                            else if (extType == 0x002B && offset + 1 <= data.Length)
                            {
                                // Type 0x002B carries a 1-byte length then 2-byte versions; seeing
                                // 0x0304 anywhere in it sets SupportsTls13.
                                var supportedVersionsLength = data[offset];
                                var supportedOffset = offset + 1;
                                for (int i = 0; i < supportedVersionsLength / 2 && supportedOffset + 2 <= data.Length; i++, supportedOffset += 2)
                                {
                                    var version = (ushort)((data[supportedOffset] << 8) | data[supportedOffset + 1]);
                                    if (version == 0x0304)
                                    {
                                        result.SupportsTls13 = true;
                                    }
                                }
                            }

                            // The declared extension length alone moves the offset on, whatever
                            // the branch above consumed. That keeps each following header aligned
                            // even when an extension is not parsed.
                            offset += extLength;
                        }
                    }
                }

            }
            catch (Exception )
            {
                // Any exception keeps whatever was parsed so far and falls through, so JA3 and the
                // issue checks still run on the partial result.
                result.ParseError = true;
            }

            // ComputeJa3 also writes Ja3String into the result as a side effect.
            result.Ja3Hash = ComputeJa3(result);
            result.Ja3Matched = _malwareJa3Hashes.Contains(result.Ja3Hash);

            if (result.Ja3Matched)
            {
                _totalMalwareJa3Matched++;
                issues.Add(string.Format("JA3 hash {0} matches known malware fingerprint", result.Ja3Hash));
            }

            // One or more issues of any kind, including a version issue or a fingerprint match,
            // counts the hello once as weak.
            if (issues.Count > 0)
            {
                _totalWeakDetected++;
            }

            result.Issues = issues;

            return result;
        }

        /// <summary>
        /// Reads the server_name list length, then the first entry's 1-byte name type and 2-byte
        /// name length, and decodes that many bytes as ASCII. Any truncation returns an empty
        /// string instead of throwing.
        /// </summary>
        private string ParseSni(byte[] data, int offset, int extLen)
        {
            if (offset + 5 > data.Length)
            {
                return string.Empty;
            }

            var listLength = (data[offset] << 8) | data[offset + 1];
            var pos = offset + 2;

            if (pos >= data.Length)
            {
                return string.Empty;
            }

            var nameType = data[pos];
            pos++;

            if (pos + 2 > data.Length)
            {
                return string.Empty;
            }

            var nameLength = (data[pos] << 8) | data[pos + 1];
            pos += 2;

            if (pos + nameLength > data.Length)
            {
                return string.Empty;
            }

            return Encoding.ASCII.GetString(data, pos, nameLength);
        }

        /// <summary>
        /// JA3 string layout: decimal version, cipher suites, extension types, groups and point
        /// formats, joined by commas, with each list joined by dashes. Version 0x0303 with suites
        /// 0x0A0A and 0x1301 gives "771,4865,…", since the GREASE value 0x0A0A is dropped. An empty
        /// list leaves an empty field, so the commas still appear.
        /// </summary>
        public string ComputeJa3(TlsClientHelloResult hello)
        {
            if (hello == null)
            {
                return string.Empty;
            }


            var sb = new StringBuilder();


            sb.Append(hello.Version.ToString());
            sb.Append(",");


            if (hello.CipherSuites != null)
            {
                var filteredCiphers = hello.CipherSuites.Where(c => !IsGreaseCipher(c)).ToList();
                sb.Append(string.Join("-", filteredCiphers));
            }
            sb.Append(",");


            if (hello.Extensions != null)
            {
                var filteredExt = hello.Extensions.Where(e => !IsGreaseValue(e)).ToList();
                sb.Append(string.Join("-", filteredExt));
            }
            sb.Append(",");


            if (hello.EllipticCurves != null)
            {
                var filteredCurves = hello.EllipticCurves.Where(c => !IsGreaseValue(c)).ToList();
                sb.Append(string.Join("-", filteredCurves));
            }
            sb.Append(",");


            // Point formats are not GREASE-filtered, unlike the other three lists.
            if (hello.EcPointFormats != null)
            {
                sb.Append(string.Join("-", hello.EcPointFormats));
            }

            var ja3String = sb.ToString();
            hello.Ja3String = ja3String;


            // The 16-byte MD5 digest is written as lowercase two-digit hex, which gives a
            // 32-character string in the same form as the built-in fingerprint entries.
            using (var md5 = MD5.Create())
            {
                var hashBytes = md5.ComputeHash(Encoding.ASCII.GetBytes(ja3String));
                var sb2 = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    sb2.Append(hashBytes[i].ToString("x2"));
                }
                return sb2.ToString();
            }
        }

        /// <summary>
        /// Returns null for null or short input. Otherwise it always returns an info object, with
        /// RawData set even when parsing the certificate fails.
        /// </summary>
        public TlsCertInfo ValidateCertificate(byte[] certData)
        {
            if (certData == null || certData.Length < 10)
            {
                return null;
            }

            var info = new TlsCertInfo();
            info.RawData = certData;

            try
            {
                var cert = new X509Certificate2(certData);

                info.Subject = cert.Subject;
                info.Issuer = cert.Issuer;
                info.SerialNumber = cert.SerialNumber;
                info.Thumbprint = cert.Thumbprint;
                info.NotBefore = cert.NotBefore;
                info.NotAfter = cert.NotAfter;
                info.SignatureAlgorithm = cert.SignatureAlgorithm.FriendlyName ?? string.Empty;
                // Self-signed here means the subject and issuer distinguished-name strings are
                // equal; no signature is checked.
                info.IsSelfSigned = cert.Subject == cert.Issuer;
                // A certificate counts as expired both after NotAfter and before NotBefore, so one
                // that is not yet valid is flagged too.
                info.IsExpired = DateTime.UtcNow > cert.NotAfter || DateTime.UtcNow < cert.NotBefore;

                var publicKey = cert.PublicKey;
                // If no key is read, KeySize stays 0, which fails the 2048-bit rule below.
                if (publicKey != null && publicKey.Key != null)
                {
                    info.KeySize = publicKey.Key.KeySize;
                    info.PublicKeyAlgorithm = publicKey.Oid.FriendlyName ?? string.Empty;
                }

                // To pass, a certificate must be in its validity period, have a different issuer
                // and a key of at least 2048 bits. The signature check below can still reject it.
                info.IsValid = !info.IsExpired && !info.IsSelfSigned && info.KeySize >= 2048;

                if (info.KeySize < 2048)
                {
                    info.IsValid = false;
                }

                // This is a substring test on the friendly name, so any algorithm name that
                // contains "md5" or "sha1" fails.
                var sigAlg = info.SignatureAlgorithm.ToLowerInvariant();
                if (sigAlg.Contains("md5") || sigAlg.Contains("sha1"))
                {
                    info.IsValid = false;
                }

                cert.Dispose();
            }
            catch (Exception )
            {
                // A certificate that cannot be parsed is returned as invalid with only RawData
                // filled.
                info.IsValid = false;
            }

            return info;
        }

        public bool IsMalwareJa3(string ja3Hash)
        {
            return _malwareJa3Hashes.Contains(ja3Hash);
        }

        /// <summary>
        /// Null or empty input is ignored. Lowercasing makes the stored form match ComputeJa3
        /// output, though the set's comparer would match any case anyway.
        /// </summary>
        public void AddMalwareJa3(string ja3Hash)
        {
            if (!string.IsNullOrEmpty(ja3Hash))
            {
                _malwareJa3Hashes.Add(ja3Hash.ToLowerInvariant());
            }
        }

        public void RemoveMalwareJa3(string ja3Hash)
        {
            if (!string.IsNullOrEmpty(ja3Hash))
            {
                _malwareJa3Hashes.Remove(ja3Hash.ToLowerInvariant());
            }
        }

        public int MalwareJa3Count
        {
            get
            {
                return _malwareJa3Hashes.Count;
            }
        }

        /// <summary>
        /// Linear scan of a small fixed table, rebuilt on each call.
        /// </summary>
        private bool IsRC4Cipher(ushort suite)
        {
            ushort[] rc4Suites = { 0x0004, 0x0005, 0x0018, 0x0024, 0x0084, 0xC002, 0xC007, 0xC00C, 0xC011, 0xC016, 0x0044, 0x0045, 0x0065, 0x0066 };
            foreach (var s in rc4Suites)
            {
                if (suite == s)
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsDESCipher(ushort suite)
        {
            ushort[] desSuites = { 0x0009, 0x000B, 0x000C, 0x000E, 0x000F, 0x0012, 0x0015, 0x001A, 0x001B, 0x0062, 0x0063, 0x0064 };
            foreach (var s in desSuites)
            {
                if (suite == s)
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsGreaseCipher(ushort value)
        {
            return IsGreaseValue(value);
        }

        /// <summary>
        /// Masks the low nibble of each byte. For example, 0x1A1A &amp; 0x0F0F is 0x0A0A, so it is
        /// filtered; 0x3A5A also matches, because the high nibbles are not compared.
        /// </summary>
        private bool IsGreaseValue(ushort value)
        {
            return (value & 0x0F0F) == 0x0A0A;
        }

        /// <summary>
        /// Clears only the three counters; fingerprints added or removed at run time stay as they
        /// are.
        /// </summary>
        public void Reset()
        {
            _totalInspected = 0;
            _totalWeakDetected = 0;
            _totalMalwareJa3Matched = 0;
        }
    }

    /// <summary>
    /// The constructor gives every list and string a non-empty default, so readers can enumerate
    /// without null checks. Random stays null until a hello reaches its random bytes.
    /// </summary>
    public class TlsClientHelloResult
    {
        public TlsClientHelloResult()
        {
            CipherSuites = new List<ushort>();
            CompressionMethods = new List<byte>();
            Extensions = new List<ushort>();
            EllipticCurves = new List<ushort>();
            EcPointFormats = new List<byte>();
            ServerName = string.Empty;
            Ja3Hash = string.Empty;
            Ja3String = string.Empty;
            Issues = new List<string>();
        }

        public ushort Version { get; set; }

        public byte[] Random { get; set; }

        public List<ushort> CipherSuites { get; set; }

        public List<byte> CompressionMethods { get; set; }

        public List<ushort> Extensions { get; set; }

        public List<ushort> EllipticCurves { get; set; }

        public List<byte> EcPointFormats { get; set; }

        public string ServerName { get; set; }

        public string Ja3Hash { get; set; }

        public string Ja3String { get; set; }

        public bool Ja3Matched { get; set; }

        public bool SupportsTls13 { get; set; }

        public bool ParseError { get; set; }

        public List<string> Issues { get; set; }

        /// <summary>
        /// Maps the legacy hello version to a label; any other value is shown as four-digit hex,
        /// such as "Unknown (0x0200)".
        /// </summary>
        public string VersionString
        {
            get
            {
                if (Version == 0x0300)
                {
                    return "SSLv3";
                }
                if (Version == 0x0301)
                {
                    return "TLS 1.0";
                }
                if (Version == 0x0302)
                {
                    return "TLS 1.1";
                }
                if (Version == 0x0303)
                {
                    return "TLS 1.2";
                }
                if (Version == 0x0304)
                {
                    return "TLS 1.3";
                }
                return string.Format("Unknown (0x{0:X4})", Version);
            }
        }
    }
}
