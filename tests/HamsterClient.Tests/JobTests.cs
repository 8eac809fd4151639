/*
 * Tests that start the client's jobs through Program.Main or drive its forms, then check exit
 * codes, saved files and the text the forms show. The constructor points the manifest URL at a
 * closed local port and turns background sync off, so network steps fail quickly and the same way
 * every time. Form tests show a window, click through PerformClick and wait with Pump, since
 * searches and downloads finish asynchronously. Each test works in its own temporary client
 * folder, with shell scripts for ADB and the bot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;
using static HamsterClient.Tests.Harness;

namespace HamsterClient.Tests
{
    /// <summary>Each job as the program starts it; forms need a display (xvfb-run).</summary>
    public class JobTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so these settings are applied again before
        /// every test.
        /// </summary>
        public JobTests()
        {
            // Nothing here may reach the built-in server: nothing listens on this port.
            Environment.SetEnvironmentVariable("HAMSTER_MANIFEST_URL", "https://localhost:9/stable/release.json");
            SetupWindow.BackgroundSync = false;
        }

        [Fact]
        public void SetupWindowSavesTheAutomaticChoiceAtOnce()
        {
            string home = Temp();
            using (var window = new SetupWindow(home))
            {
                Assert.True(window.Automatic);
                // Unchecking the box is the only action; reading the state from disk after
                // disposal shows the choice was saved on the change itself.
                Find<CheckBox>(window, "Проверять и устанавливать обновления автоматически").Checked = false;
            }
            Assert.False(ClientState.Load(home).automatic);
        }

        [Fact]
        public void PreviewsDrawTheWindowAndTheWizardIntoFiles()
        {
            string file = Path.Combine(Temp(), "window.png"), wizardFile = Path.Combine(Temp(), "wizard.png");
            // Each preview job writes a PNG and exits 0; the images must have the same sizes as
            // freshly built forms.
            Assert.Equal(0, Run("--preview", file));
            Assert.Equal(0, Run("--preview-wizard", wizardFile));
            using (var window = new SetupWindow())
            using (var wizard = new FirstRun(Temp()))
            using (Image image = Image.FromFile(file), wizardImage = Image.FromFile(wizardFile))
            {
                Assert.Equal(window.Size, image.Size);
                Assert.Equal(wizard.Size, wizardImage.Size);
            }
        }

        [Fact]
        public void LicenseCheckAndInstalledLaunchFailWithoutAnEntitlement()
        {
            string home = Temp();
            // Both jobs must fail on a home with no entitlement, each with its own exit code.
            Assert.Equal(3, Run("--license-check", "--home", home));
            Assert.Equal(7, Run("--launch-installed", "--home", home, "--resume"));
        }

        [Fact]
        public void ProbeServerReportsTheReasonAndExits4()
        {
            var error = new StringWriter();
            var before = Console.Error;
            // Console.Error is process-wide, so it is restored in finally even if the assertion
            // throws.
            Console.SetError(error);
            try { Assert.Equal(4, Run("--probe-server")); }
            finally { Console.SetError(before); }
            // The printed reason names the exception type of the failed request to the closed
            // port.
            Assert.Contains("HttpRequestException", error.ToString());
        }

        [Fact]
        public void SyncPackageFailsWithoutALicenceAndKeepsTheUsersChoice()
        {
            string home = Temp();
            var state = ClientState.Load(home);
            state.automatic = false;
            state.Save(home);
            // The sync job must fail without a licence and leave the saved automatic flag as the
            // user set it.
            Assert.Equal(9, Run("--sync-package", "--home", home));
            // BackgroundSync is static, so it is switched off again after the job has run in this
            // process.
            SetupWindow.BackgroundSync = false;
            Assert.False(ClientState.Load(home).automatic);
        }

        [Fact]
        public void DownloadAsksForTheKeyThenReportsTheUnreachableServer()
        {
            using (var window = new SetupWindow(Temp()))
            {
                window.Show();
                var download = Find<Button>(window, "Скачать / Обновить");
                // The first click, with no key entered, only brings up the key prompt; Find throws
                // if that label is missing.
                download.PerformClick();
                Find<Label>(window, "Введите ключ подписки, выданный автором.");
                // The key box is the only TextBox that masks its input.
                window.Controls.OfType<TextBox>().Single(box => box.UseSystemPasswordChar).Text = "ABCD-1234";
                download.PerformClick();
                // Waits both for the connection error and for the button to be enabled again,
                // which marks the end of the attempt.
                Pump(() => window.Controls.OfType<Label>().Any(label => label.Text.StartsWith("Не удалось подключиться к серверу по HTTPS.")) && download.Enabled);
                // The folder passed in stays fixed after the check.
                Assert.False(Find<Button>(window, "Выбрать…").Enabled);
            }
        }

        [Fact]
        public void WizardSavesTheChosenWindowAndItsAdb()
        {
            string home = Temp();
            // The saved adb path makes the wizard search with the one-window script from the
            // start.
            SavedAdb(home, OneWindow);
            string adb = Saved(home)["adb"];
            using (var wizard = new FirstRun(home))
            {
                wizard.Show();
                var list = wizard.Controls.OfType<ListBox>().Single();
                // The search runs from the Shown handler, so the loop is pumped until it has
                // listed the window.
                Pump(() => list.Items.Count > 0);
                list.SelectedIndex = 0;
                Find<Button>(wizard, "Готово").PerformClick();
                Assert.Equal(DialogResult.OK, wizard.DialogResult);
            }
            // The stored adb is the script path that discovery reported, and the serial comes from
            // the script's devices output.
            Assert.Equal(adb, Saved(home)["adb"]);
            Assert.Equal("127.0.0.1:5555", Saved(home)["serial"]);
        }

        [Fact]
        public void WizardShowsTheSearchError()
        {
            string home = Temp();
            SavedAdb(home, "exit 1");
            using (var wizard = new FirstRun(home))
            {
                wizard.Show();
                Pump(() => wizard.Controls.OfType<Label>().Any(label => label.Text == "ADB не выполнил проверку."));
                // After a failed search the list is empty, so Done stays disabled.
                Assert.False(Find<Button>(wizard, "Готово").Enabled);
            }
        }

        [Fact]
        public void LaunchStartsTheInstalledBotOnceTheWizardConfirms()
        {
            string home = Temp(), record = Path.Combine(Temp(), "bot.txt");
            byte[] manifest;
            // The bot script records three environment variables on one line; Deploy returns the
            // version folder it installed.
            string version = Payload.Deploy(home, Zip(Bot("echo \"$HAMSTER_BOT_HOME|$HAMSTER_BOT_CODE_ROOT|$HAMSTER_CONNECTION_VERIFIED\" > '" + record + "'"), out manifest), manifest);
            // The extracted script is made executable so the shell can run it.
            Executable(Path.Combine(version, "HamsterBot.exe"));
            SavedAdb(home, OneWindow);
            using (var window = new SetupWindow(home))
            using (var answer = new Timer { Interval = 50 })
            {
                window.Show();
                // The wizard opens as a modal dialog; the timer picks the listed window there.
                answer.Tick += delegate
                {
                    var wizard = Application.OpenForms.OfType<FirstRun>().FirstOrDefault();
                    var list = wizard == null ? null : wizard.Controls.OfType<ListBox>().Single();
                    // Ticks before the wizard exists, or before its search has listed a window, do
                    // nothing.
                    if (list == null || list.Items.Count == 0) return;
                    list.SelectedIndex = 0;
                    Find<Button>(wizard, "Готово").PerformClick();
                };
                answer.Start();
                Find<Button>(window, "Запустить бот").PerformClick();
                Pump(() => File.Exists(record) && new FileInfo(record).Length > 0);
            }
            // The bot must get the data folder as its home, the installed version folder as its
            // code root and 1 for the verified connection.
            Assert.Equal(Path.Combine(home, "data") + "|" + version + "|1", File.ReadAllText(record).Trim());
        }

        static Dictionary<string, string> Saved(string home)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(home, "data", "bluestacks.json")));
        }
    }
}
