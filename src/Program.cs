/*
 * Entry point that picks a mode from exact argument patterns and reports the outcome through the
 * exit code. The launch and license-check modes use only local state: they decrypt the client
 * state and check the signed entitlement, and launch also validates the current version folder
 * before starting HamsterBot.exe from it. The later modes first force TLS 1.2 and set up
 * certificate trust. Discover and sync run windows, and probe fetches and verifies the signed
 * channel list. Anything else opens the setup window or, in the two preview modes, renders a
 * window to an image file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Windows.Forms;

namespace HamsterClient
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Form: --launch-installed --home <dir> --resume|--idle. Any failure sets exit code 7,
            // and nothing is started after it.
            if (args.Length == 4 && args[0] == "--launch-installed" && args[1] == "--home" && (args[3] == "--resume" || args[3] == "--idle"))
            {
                try
                {
                    var home = Path.GetFullPath(args[2]);
                    var state = ClientState.Load(home);
                    Entitlement.Check(state.entitlement, state.entitlementSignature, BuildConfig.PublicKey, state.installation, DateTimeOffset.UtcNow);
                    var installed = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Installed>(File.ReadAllText(Path.Combine(home, "data", "current.json")));
                    // The id must be exactly 24 lowercase hex, the form Deploy derives, so it
                    // cannot point outside versions.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(installed.id ?? "", "\\A[a-f0-9]{24}\\z")) throw new InvalidDataException();
                    var version = Path.Combine(home, "versions", installed.id);
                    // The whole folder is rechecked against its manifest just before starting, so
                    // a changed file stops the launch.
                    Payload.Validate(version);
                    // Resume adds --execute to the GUI start; idle does not.
                    var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(version, "HamsterBot.exe"), "--gui" + (args[3] == "--resume" ? " --execute" : "")) { UseShellExecute = false, WorkingDirectory = version };
                    // The child learns where the shared data and its own code live through these
                    // variables.
                    start.EnvironmentVariables["HAMSTER_BOT_HOME"] = Path.Combine(home, "data");
                    start.EnvironmentVariables["HAMSTER_BOT_CODE_ROOT"] = version;
                    System.Diagnostics.Process.Start(start);
                }
                catch (Exception) { Environment.ExitCode = 7; }
                return;
            }
            if (args.Length == 3 && args[0] == "--license-check" && args[1] == "--home")
            {
                try
                {
                    var state = ClientState.Load(Path.GetFullPath(args[2]));
                    Entitlement.Check(state.entitlement, state.entitlementSignature,
                        BuildConfig.PublicKey, state.installation, DateTimeOffset.UtcNow);
                    Environment.ExitCode = 0;
                }
                catch (Exception) { Environment.ExitCode = 3; }
                return;
            }
            // The two local modes above return before this point, so this applies only to the
            // modes below.
            ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            TlsTrust.Configure(BuildConfig.RootCertificate);
            if (args.Length == 3 && args[0] == "--discover" && args[1] == "--home")
            {
                System.Windows.Forms.Application.EnableVisualStyles();
                using (var window = new FirstRun(Path.GetFullPath(args[2])))
                    Environment.ExitCode = window.ShowDialog() == DialogResult.OK ? 0 : 8;
                return;
            }
            if (args.Length == 3 && args[0] == "--sync-package" && args[1] == "--home")
            {
                System.Windows.Forms.Application.EnableVisualStyles();
                var syncHome = Path.GetFullPath(args[2]);
                // The static flag is set before the window is constructed.
                SetupWindow.BackgroundSync = true;
                using (var form = new SetupWindow(syncHome))
                {
                    form.ShowInTaskbar = false;
                    // The window stays invisible and off the taskbar while the sync runs.
                    form.Opacity = 0;
                    form.Shown += async delegate
                    {
                        try
                        {
                            // The automatic flag is forced on for the sync. State is then reloaded
                            // rather than kept from before, and only that flag is restored to its
                            // earlier value.
                            var automatic = form.Automatic;
                            form.Automatic = true;
                            await form.SyncPackage();
                            ClientState state = ClientState.Load(syncHome);
                            state.automatic = automatic;
                            state.Save(syncHome);
                            Environment.ExitCode = form.SyncSucceeded ? 0 : 9;
                        }
                        catch (Exception) { Environment.ExitCode = 9; }
                        // Closing the form ends Application.Run, on success or failure.
                        form.Close();
                    };
                    System.Windows.Forms.Application.Run(form);
                }
                return;
            }
            if (args.Length == 1 && args[0] == "--probe-server")
            {
                try
                {
                    // With redirects off, the list must come straight from the manifest host.
                    using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
                    using (var client = new System.Net.Http.HttpClient(handler) { Timeout = TimeSpan.FromSeconds(12) })
                    {
                        // Keeps only the scheme, host and port of the manifest URL.
                        var origin = Trust.Https(BuildConfig.ManifestUrl).GetLeftPart(System.UriPartial.Authority);
                        var bytes = client.GetByteArrayAsync(origin + "/channel.json").GetAwaiter().GetResult();
                        var sig = client.GetStringAsync(origin + "/channel.json.sig").GetAwaiter().GetResult().Trim();
                        // A minimum of 0 accepts any sequence; an expired list is still refused.
                        Discovery.Verify(bytes, sig, BuildConfig.PublicKey, 0, DateTimeOffset.UtcNow);
                    }
                    Environment.ExitCode = 0;
                }
                catch (Exception ex) { Console.Error.WriteLine(ex.GetType().Name + ": " + ex.Message); Environment.ExitCode = 4; }
                return;
            }
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            string setupHome = null;
            // --home may appear anywhere; the last one wins, and it stays null if absent.
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--home") setupHome = Path.GetFullPath(args[i + 1]);
            using (var form = new SetupWindow(setupHome))
            {
                if (args.Length == 2 && args[0] == "--preview-wizard")
                {
                    // The wizard preview uses a HamsterClient folder beside the executable, not
                    // --home.
                    using (var wizard = new FirstRun(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HamsterClient")))
                    {
                        wizard.Show();
                        // DoEvents lets the window paint before it is captured.
                        System.Windows.Forms.Application.DoEvents();
                        using (var image = new System.Drawing.Bitmap(wizard.Width, wizard.Height))
                        {
                            wizard.DrawToBitmap(image, new System.Drawing.Rectangle(0, 0, wizard.Width, wizard.Height));
                            image.Save(args[1]);
                        }
                        wizard.Close();
                    }
                    return;
                }
                if (args.Length == 2 && args[0] == "--preview")
                {
                    form.Show();
                    System.Windows.Forms.Application.DoEvents();
                    using (var image = new System.Drawing.Bitmap(form.Width, form.Height))
                    {
                        form.DrawToBitmap(image, new System.Drawing.Rectangle(0, 0, form.Width, form.Height));
                        image.Save(args[1]);
                    }
                    form.Close();
                    return;
                }
                System.Windows.Forms.Application.Run(form);
            }
        }
    }
}
