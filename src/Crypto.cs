/*
 * Encrypts and decrypts clip text under a passphrase, and derives the room id and text hashes from
 * plain digests. Encrypt and Decrypt both get their keys from Key, which caches the derived bytes
 * for the last passphrase only, so switching passphrases derives the keys again. Decrypt checks
 * the HMAC tag before decrypting and turns every failure into null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GarriRo
{
    /// <summary>
    /// End-to-end encryption of clips. A blob is base64 of IV (16) + AES-256-CBC ciphertext of the
    /// JSON {dev, ts, text} + HMAC-SHA256 (32) over IV and ciphertext; both keys come from the
    /// passphrase through PBKDF2.
    /// </summary>
    public static class Crypto
    {
        /// <summary>
        /// A fixed salt makes the same passphrase derive the same keys on every device, which a
        /// blob made on one device and read on another needs.
        /// </summary>
        static readonly byte[] Salt = Encoding.UTF8.GetBytes("GarriRo.clip.v1");
        static readonly object _lock = new object();
        static string _keySecret;
        static byte[] _key;

        /// <summary>
        /// Both digests come out as lowercase hex without separators: 64 characters for SHA-256, 40
        /// for SHA-1; equal passphrases always give equal room ids.
        /// </summary>
        public static string RoomId(string secret) { using (var h = SHA256.Create()) return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(secret))); }
        public static string Sha1Hex(string text) { using (var h = SHA1.Create()) return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(text))); }
        static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }

        /// <summary>64 bytes: the AES key, then the HMAC key. The last one is kept, as deriving is slow.</summary>
        static byte[] Key(string secret)
        {
            lock (_lock)
            {
                if (_keySecret != secret)
                {
                    // 64 bytes come from 100,000 PBKDF2-SHA256 rounds; the key and its passphrase
                    // are set together inside the lock, so no caller sees a key paired with the
                    // wrong passphrase.
                    using (var kdf = new Rfc2898DeriveBytes(secret, Salt, 100000, HashAlgorithmName.SHA256)) _key = kdf.GetBytes(64);
                    _keySecret = secret;
                }
                return _key;
            }
        }

        public static string Encrypt(string secret, string dev, long ts, string text)
        {
            byte[] key = Key(secret);
            byte[] plain = Encoding.UTF8.GetBytes(Json.Write(new Dictionary<string, object> { { "dev", dev }, { "ts", ts }, { "text", text } }));
            using (var aes = Aes.Create())
            using (var ms = new MemoryStream())
            {
                aes.Key = Sub(key, 0, 32);
                // A fresh random IV on each call makes two encryptions of the same clip differ.
                aes.GenerateIV();
                ms.Write(aes.IV, 0, 16);
                using (var enc = aes.CreateEncryptor()) { byte[] c = enc.TransformFinalBlock(plain, 0, plain.Length); ms.Write(c, 0, c.Length); }
                byte[] body = ms.ToArray();
                // The tag covers the IV plus the ciphertext and is appended to the same stream,
                // giving 16 + ciphertext + 32 bytes.
                using (var mac = new HMACSHA256(Sub(key, 32, 32))) ms.Write(mac.ComputeHash(body), 0, 32);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>Null for a wrong passphrase or a damaged blob.</summary>
        public static ClipItem Decrypt(string secret, string blob, long id, long ts)
        {
            try
            {
                byte[] key = Key(secret), raw = Convert.FromBase64String(blob);
                // The smallest valid blob is a 16-byte IV, one 16-byte padded AES block and a
                // 32-byte tag, 64 bytes in all; shorter input is rejected before any slicing.
                if (raw.Length < 16 + 16 + 32) return null;
                int n = raw.Length - 32;
                byte[] want;
                using (var mac = new HMACSHA256(Sub(key, 32, 32))) want = mac.ComputeHash(raw, 0, n);
                int diff = 0;
                // Folds the XOR of every byte pair into diff instead of stopping at the first
                // mismatch, so each check takes the same time.
                for (int i = 0; i < 32; i++) diff |= want[i] ^ raw[n + i];
                if (diff != 0) return null;
                byte[] plain;
                using (var aes = Aes.Create())
                {
                    aes.Key = Sub(key, 0, 32);
                    aes.IV = Sub(raw, 0, 16);
                    // The ciphertext runs from 16 up to n: for an 80-byte blob, n = 48 and 32
                    // ciphertext bytes are decrypted.
                    using (var dec = aes.CreateDecryptor()) plain = dec.TransformFinalBlock(raw, 16, n - 16);
                }
                var m = (Dictionary<string, object>)Json.Parse(Encoding.UTF8.GetString(plain));
                string text = Json.Str(m["text"]) ?? "";
                // Id and Ts come from the caller, the blob's own ts is ignored, and Hash is
                // computed again from the decrypted text.
                return new ClipItem { Id = id, Ts = ts, Dev = Json.Str(m["dev"]) ?? "", Text = text, Hash = Sha1Hex(text) };
            }
            catch (Exception) { return null; }
        }

        static byte[] Sub(byte[] b, int at, int len) { var r = new byte[len]; Buffer.BlockCopy(b, at, r, 0, len); return r; }
    }
}
