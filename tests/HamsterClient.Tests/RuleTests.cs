/*
 * Unit tests of the checks the jobs depend on: parsing emulator configs and adb devices output,
 * resolving instances to serials, verifying signed channel, release and entitlement documents, TLS
 * pinning, and payload manifests, paths and deployment. Signed documents start from a good
 * dictionary; Json swaps in one field, and Sign signs the resulting bytes with the shared key,
 * whose public half is passed as the verifying key. The channel, release, manifest and path tests
 * show the good case passing, then expect InvalidDataException for each altered case. Channel and
 * release expiry is measured against the fixed Now rather than the clock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;
using static HamsterClient.Tests.Harness;

namespace HamsterClient.Tests
{
    /// <summary>The rules that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Generated on first use and shared by all tests in the class; it signs, and through
        /// ToXmlString(false) it also serves as the verifying public key.
        /// </summary>
        static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
        /// <summary>
        /// A fixed instant, so every expiry case is measured against the same time.
        /// </summary>
        static readonly DateTimeOffset Now = new DateTimeOffset(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// Signs with SHA-256; without a key argument the shared Key is used.
        /// </summary>
        static string Sign(byte[] bytes, RSACryptoServiceProvider key = null)
        {
            return Convert.ToBase64String((key ?? Key).SignData(bytes, "SHA256"));
        }

        /// <summary>
        /// Works on a copy so the shared good dictionary stays intact; a null name serializes it
        /// unchanged.
        /// </summary>
        static byte[] Json(Dictionary<string, object> value, string name, object replacement)
        {
            var copy = new Dictionary<string, object>(value);
            if (name != null) copy[name] = replacement;
            return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(copy));
        }

        [Fact]
        public void ParseInstancesTakesTheValidPortAndName()
        {
            // Lines end in CRLF or LF, and ids in the running set match without regard to case.
            var found = BlueStacksDiscovery.ParseInstances(
                "bst.instance.Nougat64.status.adb_port=\"5565\"\r\nbst.instance.Nougat64.adb_port=\"5555\"\r\nbst.instance.Nougat64.display_name=\"Main\"\r\n" +
                "bst.instance.Pie64.status.adb_port=\"80\"\nbst.instance.Pie64.adb_port=\"5575\"\n" +
                "bst.instance.Rvc64.adb_port=\"5585\"\nbst.instance.Broken.adb_port=\"70000\"\nbst.instance.Broken.status.adb_port=\"x\"\n" +
                "bst.instance.Quoted.adb_port=5595\n",
                new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "nougat64" });
            // Nougat64 takes its status port 5565 over adb_port 5555, along with its display name;
            // Pie64 ignores status port 80 and keeps 5575; Rvc64 falls back to its id as name;
            // Broken (port 70000, status x) and Quoted (value without quotes) give no instance.
            Assert.Equal(new[] { "Nougat64 Main 5565 127.0.0.1:5565 True", "Pie64 Pie64 5575 127.0.0.1:5575 False", "Rvc64 Rvc64 5585 127.0.0.1:5585 False" },
                found.Select(item => item.Id + " " + item.Name + " " + item.Port + " " + item.Serial + " " + item.Running));
        }

        [Fact]
        public void OnlyDevicesInTheDeviceStateAreOnline()
        {
            // A device counts only when the state after a tab or space is exactly device; offline,
            // unauthorized and devices are dropped, and neither the header nor a trailing CR is
            // taken.
            Assert.Equal(new[] { "emulator-5554", "127.0.0.1:5565" }, BlueStacksDiscovery.OnlineDevices(
                "List of devices attached\nemulator-5554\tdevice\r\n127.0.0.1:5565 device\n127.0.0.1:5575\toffline\n127.0.0.1:5585\tunauthorized\nemulator-5594\tdevices\n"));
        }

        [Fact]
        public async Task ResolveConnectsRunningInstancesAndMatchesSerials()
        {
            var calls = new List<string>();
            Func<string, string, Task<string>> probe = (adb, arguments) =>
            {
                calls.Add(adb + " " + arguments);
                // A failing connect for A must not stop the other connects or the devices query.
                if (arguments.StartsWith("connect 127.0.0.1:5555")) throw new IOException();
                return Task.FromResult("List of devices attached\nemulator-5564\tdevice\n127.0.0.1:5555\tdevice\n127.0.0.1:5999\tdevice");
            };
            var instances = new List<BlueStacksInstance>
            {
                new BlueStacksInstance { Id = "A", Name = "A", Port = 5555, Serial = "127.0.0.1:5555", Running = true },
                new BlueStacksInstance { Id = "B", Name = "B", Port = 5565, Serial = "127.0.0.1:5565" },
                new BlueStacksInstance { Id = "C", Name = "C", Port = 5575, Serial = "127.0.0.1:5575", Running = true },
            };
            var result = await BlueStacksDiscovery.Resolve("adb", instances, probe);
            // Only running instances get a connect, in list order, followed by one devices call; B
            // is not running and is not connected.
            Assert.Equal(new[] { "adb connect 127.0.0.1:5555", "adb connect 127.0.0.1:5575", "adb devices" }, calls);
            Assert.Equal("adb", result.AdbPath);
            // A matches its own serial. B, though not connected, matches emulator-5564, since an
            // emulator-N serial has ADB port N+1, here 5565. C is missing from the devices output
            // and is dropped, as is 5999.
            Assert.Equal(new[] { "A 127.0.0.1:5555", "B emulator-5564" }, result.Devices.Select(item => item.Id + " " + item.Serial));
            // Only with no instance known does a bare local address stand for a window.
            result = await BlueStacksDiscovery.Resolve("adb", new List<BlueStacksInstance>(), probe);
            Assert.Equal(new[] { "127.0.0.1:5555", "127.0.0.1:5999" }, result.Devices.Select(item => item.Serial));
        }

        [Fact]
        public void DiscoverInstancesKeepsTheFirstConfigOfASerial()
        {
            string first = Temp(), second = Temp();
            File.WriteAllText(Path.Combine(first, "bluestacks.conf"), "bst.instance.A.adb_port=\"5555\"\nbst.instance.A.display_name=\"First\"\n");
            File.WriteAllText(Path.Combine(second, "bluestacks.conf"), "bst.instance.A.adb_port=\"5555\"\nbst.instance.A.display_name=\"Second\"\nbst.instance.B.adb_port=\"5565\"\n");
            // The first folder has no config and is skipped; A comes from the first config with
            // its name, and the second config only adds B.
            var found = BlueStacksDiscovery.DiscoverInstances(new[] { Temp(), first, second }, new HashSet<string>());
            Assert.Equal(new[] { "First", "B" }, found.Select(item => item.Name));
        }

        [Fact]
        public void ChannelMustBeSignedCurrentAndListBareHttpsOrigins()
        {
            // This version passes as is: sequence 5, expiry two days after Now, two sources.
            var good = new Dictionary<string, object> { { "schema", 1 }, { "sequence", 5 }, { "expires_utc", "2026-06-03T12:00:00Z" }, { "sources", new[] { "https://a.example", "https://b.example:8443" } } };
            Func<string, object, long, bool, Channel> verify = (name, value, minimum, seeds) =>
            {
                var bytes = Json(good, name, value);
                // minimum is the lowest sequence accepted, and seeds marks a cached seed.
                return Discovery.Verify(bytes, Sign(bytes), Key.ToXmlString(false), minimum, Now, seeds);
            };
            Assert.Equal(2, verify(null, null, 5, false).sources.Length);
            var signed = Json(good, null, null);
            // One space appended after signing breaks the signature, which covers the exact bytes.
            Assert.Throws<InvalidDataException>(() => Discovery.Verify(signed.Concat(new[] { (byte)' ' }).ToArray(), Sign(signed), Key.ToXmlString(false), 0, Now));
            Assert.Throws<InvalidDataException>(() => verify("schema", 2, 0, false));
            // Sequence 5 falls below a minimum of 6.
            Assert.Throws<InvalidDataException>(() => verify(null, null, 6, false));
            // An expired channel passes only as a cached seed, and never one set too far ahead.
            Assert.Throws<InvalidDataException>(() => verify("expires_utc", "2026-06-01T11:59:59Z", 0, false));
            Assert.Equal(5, verify("expires_utc", "2026-06-01T11:59:59Z", 0, true).sequence);
            // An expiry seven days and one second after Now is refused even for a seed.
            Assert.Throws<InvalidDataException>(() => verify("expires_utc", "2026-06-08T12:00:01Z", 0, true));
            // Refused lists: no origins, nine origins, plain http, any path including a lone
            // slash, a query, user info, and two origins that are equal once case and the default
            // port 443 are set aside.
            foreach (var sources in new[]
            {
                new string[0], Enumerable.Range(1, 9).Select(i => "https://s" + i + ".example").ToArray(),
                new[] { "http://a.example" }, new[] { "https://a.example/" }, new[] { "https://a.example/x" },
                new[] { "https://a.example?x=1" }, new[] { "https://u@a.example" }, new[] { "https://a.example", "https://A.EXAMPLE:443" },
            })
                Assert.Throws<InvalidDataException>(() => verify("sources", sources, 0, false));
        }

        [Fact]
        public void ReleaseMustBeSignedCurrentAndFromTheSameOrigin()
        {
            // The good release: sequence 3, expiry one day after Now, url on the endpoint's
            // origin, 64 lowercase hex digits and a 24-character payload_id.
            var good = new Dictionary<string, object>
            {
                { "schema", 1 }, { "sequence", 3 }, { "version", "1.2" }, { "expires_utc", "2026-06-02T12:00:00Z" }, { "url", "https://a.example/setup.exe" },
                { "size", 10 }, { "sha256", new string('a', 64) }, { "payload_id", new string('b', 24) },
            };
            var endpoint = new Uri("https://a.example/stable/release.json");
            Func<string, object, Release> verify = (name, value) =>
            {
                var bytes = Json(good, name, value);
                // The minimum sequence of 3 equals the release's own, so an equal sequence passes.
                return Trust.Verify(bytes, Sign(bytes), Key.ToXmlString(false), endpoint, 3, Now);
            };
            Assert.Equal("1.2", verify(null, null).version);
            // A correct signature from a 1024-bit key is still refused.
            using (var small = new RSACryptoServiceProvider(1024))
            {
                var bytes = Json(good, null, null);
                Assert.Throws<InvalidDataException>(() => Trust.Verify(bytes, Sign(bytes, small), small.ToXmlString(false), endpoint, 3, Now));
            }
            // Each case changes one field: sequence below 3, a blank version, expiry over seven
            // days ahead or exactly at Now, size 0 or above MaxPackage, an uppercase or 63-digit
            // hash, a 23-character payload_id, or another port or plain http in the url.
            foreach (var change in new Dictionary<string, object>[]
            {
                new Dictionary<string, object> { { "sequence", 2 } }, new Dictionary<string, object> { { "version", " " } },
                new Dictionary<string, object> { { "expires_utc", "2026-06-08T12:00:01Z" } }, new Dictionary<string, object> { { "expires_utc", "2026-06-01T12:00:00Z" } },
                new Dictionary<string, object> { { "size", 0 } }, new Dictionary<string, object> { { "size", Trust.MaxPackage + 1 } },
                new Dictionary<string, object> { { "sha256", new string('A', 64) } }, new Dictionary<string, object> { { "sha256", new string('a', 63) } },
                new Dictionary<string, object> { { "payload_id", new string('b', 23) } }, new Dictionary<string, object> { { "url", "https://a.example:8443/setup.exe" } },
                new Dictionary<string, object> { { "url", "http://a.example/setup.exe" } },
            })
                Assert.Throws<InvalidDataException>(() => verify(change.Keys.Single(), change.Values.Single()));
        }

        [Fact]
        public void EntitlementNotSignedByTheAuthorIsRefused()
        {
            string installation = Guid.NewGuid().ToString("N");
            var bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new
            {
                schema = 1, installation = installation, expires_utc = DateTimeOffset.UtcNow.AddHours(1).ToString("o"), subscription_expires_utc = DateTimeOffset.UtcNow.AddDays(30).ToString("o"),
            }));
            // The token is signed with the test key but checked against BuildConfig.PublicKey;
            // installation and dates are valid, so only the signature is left to refuse it.
            var error = Assert.Throws<InvalidDataException>(() => Entitlement.Check(Convert.ToBase64String(bytes), Sign(bytes), BuildConfig.PublicKey, installation, DateTimeOffset.UtcNow));
            Assert.Equal("Подпись выпуска не подтверждена.", error.Message);
        }

        [Fact]
        public void TlsTrustAcceptsOnlyThePinnedRootOrACleanPlatformCheck()
        {
            string folder = Temp();
            // Runs openssl in the test folder to make a certificate valid for two days and returns
            // its DER bytes; stderr is drained so the process can't block on a full pipe.
            Func<string, string, byte[]> make = (name, arguments) =>
            {
                var openssl = Process.Start(new ProcessStartInfo("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -outform DER -keyout " + name + ".key -out " + name + ".der " + arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardError = true });
                openssl.StandardError.ReadToEnd();
                openssl.WaitForExit();
                return File.ReadAllBytes(Path.Combine(folder, name + ".der"));
            };
            // The pin is the base64 of the root's DER bytes.
            string root = Convert.ToBase64String(make("root", "-subj /CN=Root -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign"));
            // openssl reads the CA that signs the leaf from this PEM copy.
            File.WriteAllBytes(Path.Combine(folder, "root.pem"), Encoding.ASCII.GetBytes("-----BEGIN CERTIFICATE-----\n" + root + "\n-----END CERTIFICATE-----\n"));
            string other = Convert.ToBase64String(make("other", "-subj /CN=Other -addext basicConstraints=critical,CA:TRUE"));
            var leaf = new X509Certificate2(make("leaf", "-CA root.pem -CAkey root.key -subj /CN=localhost -addext extendedKeyUsage=serverAuth"));
            // With no platform error the leaf passes, even with an empty pin.
            Assert.True(TlsTrust.Validate(leaf, null, SslPolicyErrors.None, ""));
            Assert.False(TlsTrust.Validate(leaf, null, SslPolicyErrors.RemoteCertificateChainErrors, ""));
            // A chain error is forgiven only when the pinned root issued the leaf; an unrelated CA
            // does not count.
            Assert.True(TlsTrust.Validate(leaf, null, SslPolicyErrors.RemoteCertificateChainErrors, root));
            Assert.False(TlsTrust.Validate(leaf, null, SslPolicyErrors.RemoteCertificateChainErrors, other));
            // A name mismatch fails even with the right pin, and a null certificate or an
            // unreadable pin fails too.
            Assert.False(TlsTrust.Validate(leaf, null, SslPolicyErrors.RemoteCertificateNameMismatch, root));
            Assert.False(TlsTrust.Validate(null, null, SslPolicyErrors.None, root));
            Assert.False(TlsTrust.Validate(leaf, null, SslPolicyErrors.None, "not base64"));
        }

        [Fact]
        public void DeployInstallsAVersionAndKeepsTheRollbackTarget()
        {
            string home = Temp();
            byte[] first, second;
            // Deploys 1.0, then 2.0 twice; on the second 2.0 deploy the version is already
            // present.
            string a = Payload.Deploy(home, Zip(Bot(), out first), first);
            string b = Payload.Deploy(home, Zip(Bot("echo 2"), out second, "2.0"), second);
            Payload.Deploy(home, Zip(Bot("echo 2"), out second, "2.0"), second);
            // The copy extracted for a version that was already there is not left behind.
            Assert.Empty(Directory.GetDirectories(Path.Combine(home, "staging")));
            // Validate still passes on the 1.0 folder, so the older version stays installed.
            Payload.Validate(a);
            Assert.Equal("#!/bin/sh\necho 2\n", File.ReadAllText(Path.Combine(b, "HamsterBot.exe")));
            // current.json names the active folder by id and the previous one, the rollback
            // target, by folder name.
            var current = new JavaScriptSerializer().Deserialize<Installed>(File.ReadAllText(Path.Combine(home, "data", "current.json")));
            Assert.Equal(Path.Combine(home, "versions", current.id), b);
            Assert.Equal(Path.GetFileName(a), current.previous);
        }

        [Fact]
        public void ManifestNeedsBothExecutablesAndUniqueHashedNames()
        {
            string hash = new string('a', 64);
            // Two executables with lowercase 64-digit hashes parse.
            Assert.Equal(2, Payload.Parse(Encoding.UTF8.GetBytes("{\"version\":\"1\",\"files\":{\"HamsterBot.exe\":\"" + hash + "\",\"HamsterClient.exe\":\"" + hash + "\"}}")).files.Count);
            // Refused: a missing client, the manifest's own name listed, an uppercase hash, and
            // two names that differ only in case.
            foreach (var files in new[]
            {
                "\"HamsterBot.exe\":\"" + hash + "\"",
                "\"HamsterBot.exe\":\"" + hash + "\",\"HamsterClient.exe\":\"" + hash + "\",\"payload-manifest.json\":\"" + hash + "\"",
                "\"HamsterBot.exe\":\"" + hash.ToUpperInvariant() + "\",\"HamsterClient.exe\":\"" + hash + "\"",
                "\"HamsterBot.exe\":\"" + hash + "\",\"HamsterClient.exe\":\"" + hash + "\",\"a.txt\":\"" + hash + "\",\"A.TXT\":\"" + hash + "\"",
            })
                Assert.Throws<InvalidDataException>(() => Payload.Parse(Encoding.UTF8.GetBytes("{\"version\":\"1\",\"files\":{" + files + "}}")));
        }

        [Fact]
        public void SafePathKeepsNamesInsideTheFolder()
        {
            string root = Temp();
            // Forward slashes become platform separators under root.
            Assert.Equal(Path.Combine(root, "lib", "a.dll"), Payload.SafePath(root, "lib/a.dll"));
            // Refused: parent steps, backslashes, a drive prefix, a trailing dot or space, a
            // rooted name, a trailing slash, an empty segment and the empty name.
            foreach (var name in new[] { "../a", "lib/../../a", "lib\\a", "c:a", "a.", "a ", "/a", "lib/", "lib//a", "" })
                Assert.Throws<InvalidDataException>(() => Payload.SafePath(root, name));
        }

        [Fact]
        public void ValidateAndDeployRefuseWhatTheManifestDoesNotList()
        {
            string home = Temp();
            byte[] manifest;
            string version = Payload.Deploy(home, Zip(Bot(), out manifest), manifest);
            // An unlisted file in the version folder fails Validate.
            File.WriteAllText(Path.Combine(version, "extra.txt"), "");
            Assert.Equal("В пакете найдены лишние файлы.", Assert.Throws<InvalidDataException>(() => Payload.Validate(version)).Message);
            File.Delete(Path.Combine(version, "extra.txt"));
            // One appended byte changes the file's hash.
            File.AppendAllText(Path.Combine(version, "HamsterClient.exe"), "!");
            Assert.Equal("Файл пакета изменён.", Assert.Throws<InvalidDataException>(() => Payload.Validate(version)).Message);

            var files = Bot();
            var zip = Zip(files, out manifest);
            // files gains an entry after the manifest was made, so the archive holds one file more
            // than the manifest lists.
            files.Add("extra.txt", "");
            string failed = Temp();
            Assert.Equal("Неверный состав архива.", Assert.Throws<InvalidDataException>(() => Payload.Deploy(failed, Zip(files, out _), manifest)).Message);
            // A refused archive leaves no extracted copy in staging.
            Assert.Empty(Directory.GetDirectories(Path.Combine(failed, "staging")));
            // The declared size in the central directory says one byte less than the entry holds.
            byte[] bytes = zip.ToArray();
            // Finds the first central directory header by its signature; in the ZIP format the
            // field at offset 24 is the uncompressed size.
            int central = Enumerable.Range(0, bytes.Length - 4).First(i => BitConverter.ToUInt32(bytes, i) == 0x02014b50);
            BitConverter.GetBytes(BitConverter.ToUInt32(bytes, central + 24) - 1).CopyTo(bytes, central + 24);
            // Payload.Deploy must refuse an entry that unpacks to more bytes than its declared
            // size.
            Assert.Equal("Превышен размер распаковки.", Assert.Throws<InvalidDataException>(() => Payload.Deploy(Temp(), new MemoryStream(bytes), manifest)).Message);
        }
    }
}
