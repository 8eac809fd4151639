/*
 * Finds BlueStacks emulator instances and the ADB executable, then asks ADB which instances are
 * online. Discover builds a list of install folders from the registry and standard program
 * folders, and puts the folders of running HD-Player processes first. It reads those processes'
 * --instance arguments through WMI, picks the first existing ADB executable, and parses each
 * folder's bluestacks.conf into instances. Resolve connects the running instances, lists ADB
 * devices, and keeps the instances that match by serial or emulator port. Probe runs ADB with a
 * ten-second limit, and Resolve takes it as a parameter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace HamsterClient {
    public sealed class BlueStacksInstance {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Port { get; set; }
        public string Serial { get; set; }
        public bool Running { get; set; }
    }
    public sealed class DiscoveryResult {
        public string AdbPath { get; set; }
        public List<BlueStacksInstance> Devices { get; set; }
    }
    public static class BlueStacksDiscovery {
        /// <summary>
        /// Only lines of the exact form bst.instance.&lt;id&gt;.&lt;key&gt; = "value" count, for
        /// three keys. Ids are grouped case-insensitively, and a repeated key keeps its last value.
        /// </summary>
        public static List<BlueStacksInstance> ParseInstances(string text, ISet<string> running) {
            var values = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in text.Split('\n')) {
                var match = Regex.Match(line.Trim(), @"^bst\.instance\.([A-Za-z0-9_-]+)\.(adb_port|status\.adb_port|display_name)\s*=\s*""([^""\r\n]*)""$");
                if (!match.Success) continue;
                Dictionary<string, string> props;
                if (!values.TryGetValue(match.Groups[1].Value, out props)) {
                    props = new Dictionary<string, string>();
                    values[match.Groups[1].Value] = props;
                }
                props[match.Groups[2].Value] = match.Groups[3].Value;
            }
            var result = new List<BlueStacksInstance>();
            foreach (var item in values) {
                string portText;
                int port;
                if (!item.Value.TryGetValue("status.adb_port", out portText) || !int.TryParse(portText, out port) || port < 1024 || port > 65535) item.Value.TryGetValue("adb_port", out portText);
                if (int.TryParse(portText, out port) && port >= 1024 && port <= 65535) {
                    string name;
                    // Without a display_name, the instance id serves as the name.
                    result.Add(new BlueStacksInstance { Id = item.Key, Name = item.Value.TryGetValue("display_name", out name) ? name : item.Key, Port = port, Serial = "127.0.0.1:" + port, Running = running.Contains(item.Key) });
                }
            }
            return result;
        }
        /// <summary>
        /// Only lines whose state is exactly "device" match, so offline or unauthorized entries and
        /// the listing header are skipped.
        /// </summary>
        public static HashSet<string> OnlineDevices(string output) {
            var result = new HashSet<string>();
            foreach (var line in output.Split('\n')) {
                var match = Regex.Match(line.Trim(), @"^([A-Za-z0-9_.:-]+)\s+device$");
                if (match.Success) result.Add(match.Groups[1].Value);
            }
            return result;
        }
        /// <summary>
        /// Both output streams are drained concurrently before waiting, so a full pipe cannot stall
        /// the child process. After 10 seconds the process is killed and an IOException is thrown.
        /// A nonzero exit code or more than 32768 characters of output also throws, and stderr is
        /// read but discarded.
        /// </summary>
        public static async Task<string> Probe(string executable, string arguments) {
            using (var process = new Process()) {
                process.StartInfo = new ProcessStartInfo(executable, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
                process.Start();
                var stdout = process.StandardOutput.ReadToEndAsync();
                var stderr = process.StandardError.ReadToEndAsync();
                var waitTask = Task.Run(() => process.WaitForExit());
                var completed = await Task.WhenAny(waitTask, Task.Delay(10000));
                if (completed != waitTask) { try { process.Kill(); } catch (InvalidOperationException) { } throw new IOException("Истекло время проверки BlueStacks."); }
                var output = await stdout; await stderr;
                if (process.ExitCode != 0 || output.Length > 32768) throw new IOException("ADB не выполнил проверку.");
                return output.Trim();
            }
        }
        /// <summary>
        /// Reads three value names from both the 64-bit and 32-bit registry views, BlueStacks_nxt
        /// before BlueStacks. It then appends the standard ProgramFiles and ProgramData folders and
        /// removes case-insensitive duplicates.
        /// </summary>
        public static List<string> InstallationPaths() {
            var paths = new List<string>();
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 }) using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view)) foreach (var path in new[] { "SOFTWARE\\BlueStacks_nxt", "SOFTWARE\\BlueStacks" }) using (var key = machine.OpenSubKey(path)) {
                if (key == null) continue;
                foreach (var name in new[] { "InstallDir", "DataDir", "UserDefinedDir" }) {
                    var value = key.GetValue(name) as string;
                    if (!string.IsNullOrWhiteSpace(value)) paths.Add(value);
                }
            }
            foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) }) foreach (var folder in new[] { "BlueStacks_nxt", "BlueStacks" }) paths.Add(Path.Combine(root, folder));
            return paths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        /// <summary>
        /// Skips folders with no bluestacks.conf, files larger than 8 MiB and files that cannot be
        /// read. When two folders yield the same serial, the instance found first is kept, so the
        /// order of roots decides priority.
        /// </summary>
        public static List<BlueStacksInstance> DiscoverInstances(IEnumerable<string> roots, ISet<string> running) {
            var result = new List<BlueStacksInstance>();
            foreach (var root in roots) {
                var configurationPath = Path.Combine(root, "bluestacks.conf");
                if (!File.Exists(configurationPath)) continue;
                if (new FileInfo(configurationPath).Length > 8 * 1024 * 1024) continue;
                try { result.AddRange(ParseInstances(File.ReadAllText(configurationPath), running)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            return result.GroupBy(item => item.Serial).Select(group => group.First()).ToList();
        }
        public static async Task<DiscoveryResult> Discover(string preferredAdb) {
            var installDirs = InstallationPaths();
            var running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // MainModule and WMI can throw for processes this user cannot inspect. Such a process
            // is skipped, but a folder inserted before the failure stays in the list. Inserting at
            // index 0 makes a running player's folder win over registry paths, both for ADB and
            // for config.
            foreach (var process in Process.GetProcessesByName("HD-Player")) using (process) try {
                var executable = process.MainModule.FileName;
                installDirs.Insert(0, Path.GetDirectoryName(executable));
                using (var searcher = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId=" + process.Id))
                using (var results = searcher.Get()) foreach (ManagementObject item in results) {
                    // Accepts --instance=Name or --instance followed by whitespace, with an
                    // optional opening quote.
                    var match = Regex.Match((string)item["CommandLine"] ?? "", @"(?:^|\s)--instance(?:=|\s+)""?([A-Za-z0-9_-]+)");
                    if (match.Success) running.Add(match.Groups[1].Value);
                }
            } catch (Exception error) when (error is InvalidOperationException || error is System.ComponentModel.Win32Exception || error is ManagementException || error is UnauthorizedAccessException) { }
            var adbCandidates = new List<string>();
            if (!string.IsNullOrWhiteSpace(preferredAdb)) adbCandidates.Add(preferredAdb);
            adbCandidates.AddRange(installDirs.Select(root => Path.Combine(root, "HD-Adb.exe")));
            // The preferred path is tried first, but it counts only if it exists and is named
            // HD-Adb.exe or adb.exe.
            var adb = adbCandidates.FirstOrDefault(path => File.Exists(path) && (Path.GetFileName(path).Equals("HD-Adb.exe", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(path).Equals("adb.exe", StringComparison.OrdinalIgnoreCase)));
            if (adb == null) throw new IOException("BlueStacks не найден. Установите его или выберите HD-Adb.exe кнопкой «Выбрать».");
            var instances = DiscoverInstances(installDirs, running);
            return await Resolve(adb, instances, Probe);
        }
        /// <summary>
        /// Connect attempts go to at most 8 running instances, and their IOExceptions are ignored.
        /// An error from the devices listing propagates to the caller.
        /// </summary>
        public static async Task<DiscoveryResult> Resolve(string adb, List<BlueStacksInstance> instances, Func<string, string, Task<string>> probe) {
            foreach (var item in instances.Where(item => item.Running).Take(8)) try { await probe(adb, "connect " + item.Serial); } catch (IOException) { }
            var devices = await probe(adb, "devices");
            var online = OnlineDevices(devices);
            var matched = new List<BlueStacksInstance>();
            foreach (var item in instances) if (online.Contains(item.Serial)) matched.Add(item);
            // An emulator-N serial is paired with the instance whose ADB port is N+1, so
            // emulator-5554 maps to port 5555. That instance's Serial is overwritten in place, and
            // it is skipped if already matched by id.
            foreach (var serial in online) {
                int port;
                var match = Regex.Match(serial, @"^emulator-([0-9]+)$");
                if (match.Success && int.TryParse(match.Groups[1].Value, out port)) {
                    var instance = instances.FirstOrDefault(candidate => candidate.Port == port + 1);
                    if (instance != null && !matched.Any(candidate => candidate.Id == instance.Id)) { instance.Serial = serial; matched.Add(instance); }
                }
            }
            if (matched.Count == 0 && instances.Count == 0) foreach (var serial in online.Where(value => Regex.IsMatch(value, @"^127\.0\.0\.1:[0-9]+$"))) matched.Add(new BlueStacksInstance { Id = serial, Name = "BlueStacks (локальное ADB-подключение)", Serial = serial });
            return new DiscoveryResult { AdbPath = adb, Devices = matched };
        }
    }
}
