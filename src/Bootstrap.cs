/*
 * Checks a signed release description and then the installer it names. Verify first checks an RSA
 * SHA-256 signature over the raw bytes, then parses them as JSON into a Release and applies its
 * rules. Https and SameOrigin require the package URL to share scheme, host and port with the
 * endpoint. CheckFile is called later, with a returned Release, to match the installer file's size
 * and hash.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Management;
using Microsoft.Win32;

namespace HamsterClient
{
    public sealed class Release
    {
        /// <summary>
        /// Filled by JavaScriptSerializer from JSON keys that match these property names.
        /// </summary>
        public int schema { get; set; }
        public long sequence { get; set; }
        public string version { get; set; }
        public string expires_utc { get; set; }
        public string url { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }
        public string payload_id { get; set; }
    }

    public static class Trust
    {
        /// <summary>
        /// 2 GiB, which is 2,147,483,648 bytes.
        /// </summary>
        public const long MaxPackage = 2L * 1024 * 1024 * 1024;

        public static Uri Https(string value)
        {
            Uri u; if (!Uri.TryCreate(value, UriKind.Absolute, out u) || u.Scheme != "https" || u.UserInfo != "" || u.Fragment != "") throw new InvalidDataException("Нужен адрес HTTPS без логина и фрагмента.");
            return u;
        }

        public static bool SameOrigin(Uri left, Uri right)
        {
            // The path is not compared, so any path on the same host and port passes.
            return left.Scheme == right.Scheme && left.Host == right.Host && left.Port == right.Port;
        }

        public static void VerifySignature(byte[] bytes, string signature, string publicKey)
        {
            // The 1 to 32768 byte bound is enforced before any key parsing or hashing.
            if (bytes.Length == 0 || bytes.Length > 32 * 1024) throw new InvalidDataException("Неверный размер описания выпуска.");
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicKey);
                // A key under 2048 bits is rejected even when the signature matches.
                if (rsa.KeySize < 2048 || !rsa.VerifyData(bytes, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(signature))) throw new InvalidDataException("Подпись выпуска не подтверждена.");
            }
        }

        public static Release Verify(byte[] bytes, string signature, string publicKey, Uri endpoint, long minimumSequence, DateTimeOffset now)
        {
            // The signature is checked before parsing, so unsigned bytes never reach the
            // serializer.
            VerifySignature(bytes, signature, publicKey);
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 32 * 1024, RecursionLimit = 8 };
            // The throwing UTF-8 decoder rejects invalid byte sequences instead of replacing them.
            Release r = serializer.Deserialize<Release>(new UTF8Encoding(false, true).GetString(bytes));
            DateTimeOffset exp;
            // A sequence equal to the minimum passes. Expiry must be strictly after now and at
            // most seven days ahead, so an expiry eight days ahead fails. A null payload_id
            // becomes an empty string and fails the match.
            if (r == null || r.schema != 1 || r.sequence < minimumSequence || string.IsNullOrWhiteSpace(r.version) || r.version.Length > 64 ||
                !DateTimeOffset.TryParseExact(r.expires_utc, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out exp) || exp <= now || exp > now.AddDays(7) ||
                r.size <= 0 || r.size > MaxPackage || r.sha256 == null || !Regex.IsMatch(r.sha256, @"\A[0-9a-f]{64}\z") || !Regex.IsMatch(r.payload_id ?? "", @"\A[0-9a-f]{24}\z") || !SameOrigin(endpoint, Https(r.url)))
                throw new InvalidDataException("Выпуск просрочен или не соответствует правилам установки.");
            return r;
        }

        public static void CheckFile(string path, Release release)
        {
            using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create())
            {
                // Lowercase hex without dashes, matching the required sha256 format.
                string digest = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                if (stream.Length != release.size || digest != release.sha256) throw new InvalidDataException("Размер или SHA-256 установщика не совпадает.");
            }
        }
    }
}
