/*
 * Verifies release metadata with an Ed25519 signature and supplies SHA-256 and hex helpers.
 * VerifySignature decodes the hex public key and rejects malformed keys, signatures or hashes. It
 * then rebuilds the canonical manifest with BuildManifest and checks the 64-byte signature over
 * its UTF-8 bytes using the BouncyCastle Ed25519Signer. The shorter overload uses the built-in
 * key, and each failure path returns false rather than throwing. ComputeFileSha256 and ToHex
 * produce the lowercase hex form that the manifest and hash comparisons use.
 */
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MyVpnWindows
{
    /// <summary>
    /// Проверка релизов: Ed25519-подпись манифеста GALTETRA-RELEASE-V1 (platform, version_code, sha256),
    /// а также вычисление SHA-256 файлов и hex-преобразования.
    /// </summary>
    public static class ReleaseVerifier
    {
        // Публичный ключ Ed25519 для проверки подписей релизов.
        public const string PublicKeyHex = "52a29306dcdb93746ebe35df3751899fcdf94e571a99f763d0681f76463786ed";

        // Заголовок манифеста.
        public const string ManifestHeader = "GALTETRA-RELEASE-V1";

        public const bool RequireAuthenticode = false;

        /// <summary>
        /// True only when the constant decodes to exactly 32 bytes and at least one byte is
        /// nonzero.
        /// </summary>
        public static bool IsPublicKeyConfigured
        {
            get
            {
                var b = TryDecodeHex(PublicKeyHex);
                if (b == null || b.Length != 32) return false;
                foreach (var x in b) if (x != 0) return true;
                return false;
            }
        }

        /// <summary>
        /// The signed message is exactly these four LF-terminated lines. Example: ("Windows", 42,
        /// "AB12") gives "GALTETRA-RELEASE-V1\nplatform=windows\nversion_code=42\nsha256=ab12\n".
        /// Any format change invalidates every existing signature.
        /// </summary>
        public static string BuildManifest(string platform, int versionCode, string sha256Hex)
        {
            return ManifestHeader + "\n"
                 + "platform=" + (platform ?? string.Empty).ToLowerInvariant() + "\n"
                 + "version_code=" + versionCode.ToString(CultureInfo.InvariantCulture) + "\n"
                 + "sha256=" + (sha256Hex ?? string.Empty).ToLowerInvariant() + "\n";
        }

        /// <summary>Ed25519-проверка подписи манифеста (fail-closed: пустые/битые аргументы → false).</summary>
        public static bool VerifySignature(string platform, int versionCode, string sha256Hex, string signatureBase64)
            => VerifySignature(PublicKeyHex, platform, versionCode, sha256Hex, signatureBase64);

        /// <summary>То же — с явным ключом.</summary>
        public static bool VerifySignature(string publicKeyHex, string platform, int versionCode,
            string sha256Hex, string signatureBase64)
        {
            try
            {
                // The key must decode to exactly 32 bytes (the Ed25519 public key size) and must
                // not be entirely zero bytes; otherwise verification fails before the signature is
                // looked at.
                var key = TryDecodeHex(publicKeyHex);
                if (key == null || key.Length != 32) return false;
                var allZero = true;
                foreach (var x in key) if (x != 0) { allZero = false; break; }
                if (allZero) return false; // 64 нуля — «ключ не задан»

                if (string.IsNullOrWhiteSpace(signatureBase64) || string.IsNullOrWhiteSpace(sha256Hex))
                    return false;
                // Surrounding whitespace is trimmed. Malformed Base64 makes
                // Convert.FromBase64String throw, and the catch below turns that into false.
                var sig = Convert.FromBase64String(signatureBase64.Trim());
                // An Ed25519 signature is always 64 bytes, so any other length cannot verify.
                if (sig.Length != 64) return false;

                // BuildManifest lowercases platform and hash, so "Windows"/"AB12" verifies the
                // same as "windows"/"ab12"; a different version_code changes the message and
                // fails.
                var msg = Encoding.UTF8.GetBytes(BuildManifest(platform, versionCode, sha256Hex));
                var verifier = new Ed25519Signer();
                verifier.Init(false, new Ed25519PublicKeyParameters(key, 0));
                verifier.BlockUpdate(msg, 0, msg.Length);
                return verifier.VerifySignature(sig);
            }
            catch
            {
                return false; // любой сбой — fail-closed
            }
        }

        /// <summary>
        /// Returns 64 lowercase hex characters. FileShare.Read lets other readers keep the file
        /// open, and a missing or locked file throws to the caller.
        /// </summary>
        public static string ComputeFileSha256(string filePath)
        {
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return ToHex(sha.ComputeHash(fs));
            }
        }

        /// <summary>
        /// Each byte becomes two lowercase digits; for example, {0x0A, 0xFF} gives "0aff".
        /// </summary>
        public static string ToHex(byte[] data)
        {
            var sb = new StringBuilder(data.Length * 2);
            foreach (var b in data) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>hex → байты; null при нечётной длине или неhex-символе.</summary>
        public static byte[] TryDecodeHex(string hex)
        {
            // Null, empty or odd-length input returns null; for example, "0aFF" gives {0x0A,
            // 0xFF}, while "abc" or "zz" gives null.
            if (string.IsNullOrEmpty(hex) || hex.Length % 2 != 0) return null;
            var arr = new byte[hex.Length / 2];
            for (var i = 0; i < arr.Length; i++)
            {
                int hi = HexVal(hex[2 * i]), lo = HexVal(hex[2 * i + 1]);
                if (hi < 0 || lo < 0) return null;
                arr[i] = (byte)((hi << 4) | lo);
            }
            return arr;
        }

        /// <summary>
        /// Accepts either letter case; for example, 'c' and 'C' both give 12, and 'g' gives -1,
        /// which makes TryDecodeHex reject the whole string.
        /// </summary>
        private static int HexVal(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }
    }
}
