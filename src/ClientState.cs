/*
 * Keeps the client's per-user settings and signed license data in a DPAPI-encrypted JSON file
 * under the home's data folder, and checks a signed entitlement against this installation and the
 * current time. Load and Save both refuse a home path that has a reparse point anywhere in its
 * chain. Save writes through a temp file, so the old file is swapped out only after the new
 * encrypted bytes are fully on disk. Entitlement.Check verifies the signature over the decoded
 * bytes before it parses them.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace HamsterClient
{
    public sealed class ClientState
    {
        public string installation { get; set; }
        public string license { get; set; }
        public bool automatic { get; set; }
        public long channelSequence { get; set; }
        public long installedSequence { get; set; }
        public string channelBytes { get; set; }
        public string channelSignature { get; set; }
        public string entitlement { get; set; }
        public string entitlementSignature { get; set; }

        public static ClientState Load(string home)
        {
            Payload.NoLinks(home);
            string file = Path.Combine(home, "data", "client-state.dpapi");
            // A missing file means a first run: the client gets a fresh 32-hex-digit installation
            // id (Guid "N" format) with automatic mode on, and nothing is written until Save.
            if (!File.Exists(file)) return new ClientState { installation = Guid.NewGuid().ToString("N"), automatic = true };
            byte[] encrypted = File.ReadAllBytes(file);
            // Files over 64 KiB are rejected before decryption.
            if (encrypted.Length > 65536) throw new InvalidDataException("Неверный размер настроек клиента.");
            // CurrentUser scope ties the file to the Windows user who saved it, and another user's
            // copy fails to decrypt here with an exception.
            byte[] bytes = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            try { return new JavaScriptSerializer().Deserialize<ClientState>(Encoding.UTF8.GetString(bytes)); }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }

        public void Save(string home)
        {
            Payload.NoLinks(home);
            string directory = Path.Combine(home, "data");
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "client-state.dpapi");
            // A random suffix keeps concurrent saves from writing the same temp file.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(this));
            try
            {
                File.WriteAllBytes(temp, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
                // File.Replace swaps the existing file in place; on the first save there is
                // nothing to replace, so Move is used.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally
            {
                Array.Clear(bytes, 0, bytes.Length);
                // After a successful swap the temp file no longer exists; it is only left here
                // when writing or replacing failed.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }

    public sealed class Activation
    {
        public string token { get; set; }
        public string expires_utc { get; set; }
        public string entitlement { get; set; }
        public string signature { get; set; }
    }

    public sealed class Entitlement
    {
        public int schema { get; set; }
        public string installation { get; set; }
        public string expires_utc { get; set; }
        public string subscription_expires_utc { get; set; }

        /// <summary>
        /// Throws InvalidDataException unless schema is 1, the installation id is 32 lowercase hex
        /// and matches the entitlement's, expiry lies after now and within one day plus two
        /// minutes, and the subscription does not end before it. For example, at 12:00 UTC the
        /// expiry must fall after 12:00 and no later than 12:02 the next day. Bad Base64 or a null
        /// value throws from the decode step instead.
        /// </summary>
        public static void Check(string encoded, string signature, string key, string installation, DateTimeOffset now)
        {
            byte[] bytes = Convert.FromBase64String(encoded);
            Trust.VerifySignature(bytes, signature, key);
            Entitlement value = new JavaScriptSerializer().Deserialize<Entitlement>(Encoding.UTF8.GetString(bytes));
            DateTimeOffset local;
            DateTimeOffset subscription;
            if (value == null || value.schema != 1 || !System.Text.RegularExpressions.Regex.IsMatch(installation ?? "", "\\A[a-f0-9]{32}\\z")
                || value.installation != installation || !DateTimeOffset.TryParse(value.expires_utc, out local)
                || !DateTimeOffset.TryParse(value.subscription_expires_utc, out subscription) || local <= now || local > now.AddDays(1).AddMinutes(2)
                || subscription < local)
                throw new InvalidDataException("Подписка не подтверждена или срок истёк.");
        }
    }
}
