/*
 * Installs and checks versioned application packages, each described by a manifest that maps
 * relative file names to lowercase SHA-256 hex digests. Deploy extracts a zip into a staging
 * folder and checks every entry against the manifest. It then moves the folder to versions/<first
 * 24 hex of the manifest hash> and records that id, along with the prior one, in
 * data/current.json. Validate rechecks an installed folder, including that it holds no extra files
 * or links. SafePath and NoLinks keep each path inside its root and free of reparse points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace HamsterClient
{
    public sealed class PayloadManifest
    {
        public string version { get; set; }
        public Dictionary<string, string> files { get; set; }
    }

    public sealed class Installed
    {
        public string id { get; set; }
        public string previous { get; set; }
    }

    public static class Payload
    {
        /// <summary>
        /// Produces 64 lowercase hex characters, the form manifest values are matched against.
        /// </summary>
        public static string Hash(Stream stream)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Walks from the full path up to the drive root; levels that don't exist yet are skipped,
        /// so a path still to be created passes.
        /// </summary>
        public static void NoLinks(string path)
        {
            var info = new DirectoryInfo(Path.GetFullPath(path));
            for (; info != null; info = info.Parent)
                if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Папка содержит ссылку или reparse point.");
        }

        public static string SafePath(string root, string relative)
        {
            // Manifest names use forward slashes only; backslashes, colons (drive letters,
            // alternate streams) and a leading or trailing slash are refused.
            if (string.IsNullOrWhiteSpace(relative) || relative.Contains("\\") || relative.Contains(":") || relative.StartsWith("/") || relative.EndsWith("/"))
                throw new InvalidDataException("Небезопасное имя файла.");
            foreach (string part in relative.Split('/'))
                if (part == "" || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" "))
                    throw new InvalidDataException("Небезопасный путь.");
            string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The full normalized path must start with the root plus a separator; the separator
            // keeps a sibling such as root2 from passing. The comparison ignores case, as NTFS
            // does.
            if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Путь выходит за папку клиента.");
            // The directory chain is checked for links first, then the file itself if it already
            // exists.
            NoLinks(Path.GetDirectoryName(full));
            if (File.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Файл является ссылкой.");
            return full;
        }

        public static PayloadManifest Parse(byte[] bytes)
        {
            if (bytes.Length > 4194304) throw new InvalidDataException("Manifest слишком большой.");
            var value = new JavaScriptSerializer { MaxJsonLength = 4194304 }.Deserialize<PayloadManifest>(System.Text.Encoding.UTF8.GetString(bytes));
            // Both executables must be listed, or the package is refused.
            if (value == null || value.files == null || value.files.Count == 0 || !value.files.ContainsKey("HamsterBot.exe") || !value.files.ContainsKey("HamsterClient.exe"))
                throw new InvalidDataException("В пакете нет приложения или updater.");
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in value.files)
                if (!names.Add(pair.Key) || pair.Key == "payload-manifest.json" || !Regex.IsMatch(pair.Value ?? "", "\\A[a-f0-9]{64}\\z"))
                    throw new InvalidDataException("Неверный список файлов.");
            return value;
        }

        public static void Validate(string folder)
        {
            NoLinks(folder);
            PayloadManifest manifest = Parse(File.ReadAllBytes(Path.Combine(folder, "payload-manifest.json")));
            foreach (var pair in manifest.files)
            {
                string path = SafePath(folder, pair.Key);
                using (var stream = File.OpenRead(path)) if (Hash(stream) != pair.Value) throw new InvalidDataException("Файл пакета изменён.");
            }
            // Counts every file in the tree and fails on any link.
            int count = 0;
            var stack = new Stack<string>();
            stack.Push(folder);
            while (stack.Count != 0)
            {
                foreach (string path in Directory.GetFileSystemEntries(stack.Pop()))
                {
                    FileAttributes attr = File.GetAttributes(path);
                    if ((attr & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Ссылка внутри пакета.");
                    if ((attr & FileAttributes.Directory) != 0) stack.Push(path); else count++;
                }
            }
            // The manifest file itself is the +1; for example, a manifest listing 10 files
            // requires exactly 11 files on disk.
            if (count != manifest.files.Count + 1) throw new InvalidDataException("В пакете найдены лишние файлы.");
        }

        public static string Deploy(string home, Stream archive, byte[] manifestBytes)
        {
            home = Path.GetFullPath(home);
            NoLinks(home);
            PayloadManifest manifest = Parse(manifestBytes);
            string id;
            // The same manifest bytes always map to the same 24-hex id and folder, and Program
            // accepts only this 24-character form.
            using (MemoryStream manifestStream = new MemoryStream(manifestBytes)) id = Hash(manifestStream).Substring(0, 24);
            string staging = Path.Combine(home, "staging", "install-" + Guid.NewGuid().ToString("N"));
            string target = Path.Combine(home, "versions", id);
            Directory.CreateDirectory(staging);
            try
            {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                long total = 0;
                // leaveOpen is true, so the caller's stream stays open.
                using (var zip = new ZipArchive(archive, ZipArchiveMode.Read, true))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        string expected;
                        // Each entry must be listed and appear only once. Zip entries marked as
                        // Unix symlinks (0xA000 in the high 16 bits of the external attributes)
                        // are refused, and each declared size is bounded by Trust.MaxPackage.
                        if (!seen.Add(entry.FullName) || !manifest.files.TryGetValue(entry.FullName, out expected)
                            || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000 || entry.Length < 0 || entry.Length > Trust.MaxPackage)
                            throw new InvalidDataException("Неверный состав архива.");
                        total += entry.Length;
                        // The declared sizes are summed and capped at 4 GiB.
                        if (total > 4294967296L) throw new InvalidDataException("Архив слишком большой.");
                        string path = SafePath(staging, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        using (var input = entry.Open())
                        using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            byte[] buffer = new byte[65536];
                            int read;
                            long written = 0;
                            while ((read = input.Read(buffer, 0, buffer.Length)) != 0)
                            {
                                written += read;
                                // entry.Length is only the declared size, so the bytes actually
                                // read are counted to stop an entry that inflates past it.
                                if (written > entry.Length) throw new InvalidDataException("Превышен размер распаковки.");
                                output.Write(buffer, 0, read);
                            }
                            if (written != entry.Length) throw new InvalidDataException("Файл распакован не полностью.");
                        }
                        // The hash is taken from the file on disk, after writing.
                        using (var stream = File.OpenRead(path)) if (Hash(stream) != expected) throw new InvalidDataException("Hash распакованного файла не совпадает.");
                    }
                }
                // seen only holds manifest keys, so equal counts mean every listed file was
                // present.
                if (seen.Count != manifest.files.Count) throw new InvalidDataException("Не все файлы присутствуют.");
                // The manifest is written after extraction; Validate reads it from here, and it is
                // the extra counted file.
                File.WriteAllBytes(Path.Combine(staging, "payload-manifest.json"), manifestBytes);
                Validate(staging);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                if (Directory.Exists(target)) Validate(target);                 // identical files may already exist
                else Directory.Move(staging, target);
            }
            // The staging copy is removed unless it became the version folder, that is when the
            // version was already there or extraction failed; a copy that cannot be removed now
            // does not fail the deploy.
            finally
            {
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            string state = Path.Combine(home, "data");
            Directory.CreateDirectory(state);
            string current = Path.Combine(state, "current.json");
            string previous = null;
            if (File.Exists(current))
            {
                var old = new JavaScriptSerializer().Deserialize<Installed>(File.ReadAllText(current));
                // Redeploying the current id keeps its previous pointer rather than pointing it at
                // itself: from {A, previous B}, deploying A keeps B, while deploying C gives {C,
                // previous A}.
                previous = old.id == id ? old.previous : old.id;
            }
            // Written to a temp file and then swapped in, as ClientState.Save does.
            string pending = current + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(pending, new JavaScriptSerializer().Serialize(new Installed { id = id, previous = previous }), new System.Text.UTF8Encoding(false));
            if (File.Exists(current)) File.Replace(pending, current, null);
            else File.Move(pending, current);
            return target;
        }
    }
}
