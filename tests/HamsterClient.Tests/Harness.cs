/*
 * Helpers shared by the client tests: a fresh temporary folder per call, an in-process run of
 * Program.Main that returns its exit code, a loop that pumps Windows Forms messages until a
 * condition holds, and lookup of a form's control by its text. The file helpers build executable
 * shell scripts, a saved wizard settings file that points at such a script, and in-memory zip
 * packages with a manifest of SHA-256 hashes for Payload.Deploy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// Exit codes, environment variables and forms are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HamsterClient.Tests
{
    static class Harness
    {
        public static string Temp()
        {
            string path = Path.Combine(Path.GetTempPath(), "hamster-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Runs Program.Main as the command line would and returns its exit code.</summary>
        public static int Run(params string[] args)
        {
            // Main reports through the process-wide Environment.ExitCode, so it is zeroed before
            // the call to drop an earlier test's code, and again afterwards so the test process
            // does not exit with it.
            Environment.ExitCode = 0;
            Program.Main(args);
            int code = Environment.ExitCode;
            Environment.ExitCode = 0;
            return code;
        }

        /// <summary>
        /// Runs the message loop on the test thread until done() holds, which lets async form
        /// handlers resume there; the assertion fails the test after 30 seconds.
        /// </summary>
        public static void Pump(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "Timed out.");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static T Find<T>(Control form, string text) where T : Control
        {
            // Looks only at direct children and throws unless exactly one control of type T has
            // that text, so a call also works as an assertion.
            return form.Controls.OfType<T>().Single(control => control.Text == text);
        }

        /// <summary>An executable shell script, as ADB or the bot stands here.</summary>
        public static string Script(string path, string body)
        {
            // The shebang here and the chmod below make the file runnable on a Unix-like system,
            // whatever its .exe name.
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            return Executable(path);
        }

        public static string Executable(string path)
        {
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path;
        }

        /// <summary>Points the wizard of this client folder at an ADB script of the test's.</summary>
        public static void SavedAdb(string home, string body)
        {
            string adb = Script(Path.Combine(Temp(), "adb.exe"), body);
            Directory.CreateDirectory(Path.Combine(home, "data"));
            // Only the adb key is written, so FirstRun starts its search with this script and no
            // serial is stored yet.
            File.WriteAllText(Path.Combine(home, "data", "bluestacks.json"), new JavaScriptSerializer().Serialize(new { adb = adb }));
        }

        /// <summary>
        /// Answers the devices command with one local device line; for any other command the test
        /// fails, nothing is printed and the script exits nonzero.
        /// </summary>
        public const string OneWindow = "[ \"$1\" = devices ] && printf 'List of devices attached\\n127.0.0.1:5555\\tdevice\\n'";

        public static string Sha(byte[] bytes)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>A zip of the files and a manifest that lists them, as the installer hands them to Deploy.</summary>
        public static MemoryStream Zip(IDictionary<string, string> files, out byte[] manifest, string version = "1.0")
        {
            var zip = new MemoryStream();
            // leaveOpen is true, so disposing the archive writes its central directory but keeps
            // the stream usable; the position is then rewound for the reader.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                foreach (var file in files)
                    using (var writer = new StreamWriter(archive.CreateEntry(file.Key).Open())) writer.Write(file.Value);
            zip.Position = 0;
            // Each hash is taken over the UTF-8 bytes of the content, which matches what
            // StreamWriter wrote, since its default encoding is UTF-8 without a byte-order mark.
            manifest = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new
            {
                version = version,
                files = files.ToDictionary(file => file.Key, file => Sha(Encoding.UTF8.GetBytes(file.Value)))
            }));
            return zip;
        }

        public static Dictionary<string, string> Bot(string body = "")
        {
            // Both executables are included because Payload.Parse refuses a manifest that lacks
            // either of them.
            return new Dictionary<string, string> { { "HamsterBot.exe", "#!/bin/sh\n" + body + "\n" }, { "HamsterClient.exe", "client" } };
        }
    }
}
