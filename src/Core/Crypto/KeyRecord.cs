/*
 * Holds one key entry as properties: encrypted key bytes with their nonce and tag, plus purpose,
 * algorithm, creation time, an optional expiry, a rotation count and an active flag. It has no
 * constructor, so every field starts at its type default.
 */
using System;

namespace Quarivio.Core.Crypto
{
    public class KeyRecord
    {
        public string Id { get; set; }
        public byte[] EncryptedKeyData { get; set; }
        public byte[] KeyNonce { get; set; }
        public byte[] KeyTag { get; set; }
        public string Purpose { get; set; }
        public string Algorithm { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public int RotationCount { get; set; }
        public bool IsActive { get; set; }
    }
}
