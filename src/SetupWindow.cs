/*
 * Walks the user through entering a subscription key, choosing a client folder, downloading a
 * signed release, running its installer and then launching the installed bot. Download fetches a
 * signed server list, tries each listed source for license activation and a signed release
 * manifest, then streams the installer into a per-session staging folder and checks it before
 * enabling Install. Install checks the file again, runs it with the folder as --home, and confirms
 * that the installed payload matches the signed release before recording its sequence. Download
 * and Install share clientState, the operation and installing guards, and the package/verified
 * pair that only Download fills. In automatic mode a timer re-runs Download every 15 minutes, and
 * a newly verified release is installed quietly.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace HamsterClient
{
    public sealed class SetupWindow : Form
    {
        /// <summary>
        /// Static, so it is shared by every instance; while it is set, the Shown handler does not
        /// start a download on its own.
        /// </summary>
        public static bool BackgroundSync;

        const string PublicKeyXml = "<RSAKeyValue><Modulus>tstKh44agQBF4uyfqONBLBzA+CeAZ5KKotc92iv1NovM98yBodk3D75l0TZOeg0Ut0r2nTt21M78I+r1cIYvN6hizlRGWv9mKf6OiZPisfWIMOZRf1ycvmCE6fv2qVdqLk7UwXMI34ad6AjcCJgFuMbcjG9XAq9b/7P1jYC5bOahFbdXT5dGeoI4DRRp5RRoAzMZSZu0KGdPZlOntp8lrjJQW9hQlg8n1PinGtY8B5ZWMpRQ3eXSGT9FS6/iOEToll3aFp/3igbMlDX/6v1LWtdTnDCOuyOZABxdI9qgJP8fFPKAnJwhqdUJPhG5pn5Kuvcm9g+vNGI0v2kSbsW7C5OlhzttC3JUhsFufmWNPodVbXbECN47LRyvQb9+qZA+a/PGKKyNJQvSKBwqVIYBl9ox1TFZYM3YsjWyY9rMpO94c2x1B0ZHR/SqNkRTBfrL7/wB75lNopyDpn7hCoDgeoKTKe2GcVuAAcC8BVBgAanZtY7CrPGbXW8SAn2QhVGF</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        readonly Label status = new Label();
        readonly Button download = new Button();
        readonly Button install = new Button();
        readonly Button cancel = new Button();
        readonly ProgressBar progress = new ProgressBar();
        readonly TextBox license = new TextBox();
        readonly TextBox home = new TextBox();
        readonly Button browse = new Button();
        readonly Button launch = new Button();
        readonly Button firstRun = new Button();
        readonly CheckBox automatic = new CheckBox();
        readonly Timer updateTimer = new Timer();
        /// <summary>
        /// Null when LoadState could not read the folder; Download then fails at once and the
        /// checkbox handler skips saving.
        /// </summary>
        ClientState clientState;
        /// <summary>
        /// Absolute path resolved once in LoadState; all later reads and writes use it rather than
        /// the text box.
        /// </summary>
        string stateHome;
        /// <summary>
        /// Non-null only while a Download runs; it guards against re-entry, is cancelled by the
        /// Cancel button, and blocks closing.
        /// </summary>
        System.Threading.CancellationTokenSource operation;
        /// <summary>
        /// sessionFolder is a fresh staging\&lt;guid&gt; folder under stateHome, and package is the
        /// verified installer inside it; Cleanup removes both files and the folder.
        /// </summary>
        string package, sessionFolder;
        /// <summary>
        /// Release whose installer passed every check; it is cleared at the start of each Download
        /// and read by Install.
        /// </summary>
        Release verified;
        /// <summary>
        /// True for the whole of Install; it blocks Download and refuses form closing.
        /// </summary>
        bool installing;
        /// <summary>
        /// Set when the caller supplied the folder; browsing then stays disabled for the life of
        /// the window.
        /// </summary>
        readonly bool homeChosen;

        /// <summary>
        /// Setting this changes the checkbox, so the CheckedChanged handler also saves the value
        /// into the folder's state.
        /// </summary>
        public bool Automatic { get { return automatic.Checked; } set { automatic.Checked = value; } }
        /// <summary>
        /// Reset whenever a Download actually starts; it becomes true only when the installed
        /// version is already current or when Install confirms the new payload.
        /// </summary>
        public bool SyncSucceeded { get; private set; }
        /// <summary>
        /// Lets callers run a sync without the UI; the task also covers the quiet install that
        /// Download starts in automatic mode.
        /// </summary>
        public Task SyncPackage() { return Download(); }

        /// <summary>
        /// A non-null selectedHome locks the folder and allows an automatic download when the
        /// window is first shown.
        /// </summary>
        public SetupWindow(string selectedHome = null)
        {
            Text = "Hamster — установка и обновления";
            Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            ClientSize = new Size(720, 640);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 10);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            var title = new Label { Text = "Установка Hamster", Left = 78, Top = 20, Width = 580, Height = 35, Font = new Font("Segoe UI", 17, FontStyle.Bold) };
            Controls.Add(new PictureBox { Left = 24, Top = 18, Width = 44, Height = 44, Image = Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom });
            var text = new Label { Left = 24, Top = 68, Width = 610, Height = 160, Text = "1. Введите ключ подписки, выданный автором.\r\n2. Выберите папку и скачайте пакет с сервера.\r\n\r\nВ BlueStacks: Настройки → Дополнительно → Android Debug\r\nBridge (ADB) → включить → Сохранить изменения.\r\nПосле установки нажмите «Настроить BlueStacks».\r\nМастер читает параметры без игровых нажатий." };
            var keyLabel = new Label { Left = 24, Top = 228, Width = 660, Height = 24, Text = "Ключ подписки · один месяц с первой активации" };
            license.SetBounds(24, 256, 660, 28);
            license.UseSystemPasswordChar = true;
            var homeLabel = new Label { Left = 24, Top = 296, Width = 660, Height = 24, Text = "Папка клиента · здесь будут настройки, данные и обновления" };
            home.SetBounds(24, 324, 550, 28);
            // With no folder given, the default is a HamsterClient folder beside the running
            // executable.
            home.Text = selectedHome ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HamsterClient");
            home.ReadOnly = true;
            browse.SetBounds(584, 321, 100, 34);
            browse.Text = "Выбрать…";
            browse.Enabled = (selectedHome == null);
            homeChosen = selectedHome != null;
            automatic.SetBounds(24, 368, 660, 28);
            automatic.Text = "Проверять и устанавливать обновления автоматически";
            automatic.Checked = true;
            status.SetBounds(24, 411, 660, 62);
            status.Text = "Сервер и ключ автора уже настроены. Введите лицензию для скачивания.";
            progress.SetBounds(24, 480, 660, 18);
            download.SetBounds(24, 516, 200, 40);
            download.Text = "Скачать / Обновить";
            download.Enabled = true;
            install.SetBounds(234, 516, 150, 40);
            install.Text = "Установить";
            install.Enabled = false;
            cancel.SetBounds(394, 516, 130, 40);
            cancel.Text = "Отменить";
            cancel.Enabled = false;
            launch.SetBounds(534, 516, 150, 40);
            launch.Text = "Запустить бот";
            launch.Enabled = false;
            firstRun.SetBounds(24, 568, 270, 36);
            firstRun.Text = "Настроить BlueStacks…";
            // Uses the current text box value, so the wizard sees a newly browsed folder even
            // before a download.
            firstRun.Click += delegate { using (FirstRun window = new FirstRun(home.Text)) { window.ShowDialog(this); } };
            var notice = new Label { Left = 24, Top = 613, Width = 660, Height = 24, Text = "Предварительная сборка. Состав пакета бота проверяется отдельно." };
            Controls.AddRange(new Control[] { title, text, keyLabel, license, homeLabel, home, browse, automatic, status, progress, download, install, cancel, launch, firstRun, notice });
            download.Click += async delegate { await Download(); };
            install.Click += async delegate { await Install(false); };
            launch.Click += delegate { LaunchBot(); };
            browse.Click += delegate
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    dialog.Description = "Выберите папку клиента Hamster";
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        home.Text = dialog.SelectedPath;
                        // Reloads the key, the update setting and the launch availability from the
                        // newly chosen folder.
                        LoadState();
                    }
                }
            };
            // Runs before the CheckedChanged handler is attached, so applying the stored setting
            // here does not write it straight back.
            LoadState();
            automatic.CheckedChanged += delegate
            {
                if (clientState != null)
                {
                    try { clientState.automatic = automatic.Checked; clientState.Save(home.Text); }
                    catch (Exception) { status.Text = "Не удалось сохранить настройку обновлений. Проверьте права на папку клиента."; }
                }
            };
            // 900000 ms is 15 minutes between automatic checks.
            updateTimer.Interval = 900000;
            // A tick is skipped while a download runs, when no key is entered, or when the
            // Download button is disabled, as it is after a failed LoadState or during an install.
            updateTimer.Tick += async delegate { if (automatic.Checked && operation == null && license.Text.Length > 0 && download.Enabled) { await Download(); } };
            updateTimer.Start();
            // Only a caller-chosen folder starts a download on its own when the window appears,
            // and only if BackgroundSync is off.
            Shown += async delegate { if (!BackgroundSync && selectedHome != null && automatic.Checked && license.Text.Length > 0 && download.Enabled) { await Download(); } };
            cancel.Click += delegate { if (operation != null) { operation.Cancel(); } };
            // A running download is cancelled but closing is still refused, so the user must close
            // again once the cancellation finishes; an install cannot be interrupted this way.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (operation != null) { operation.Cancel(); e.Cancel = true; }
                if (installing) { e.Cancel = true; }
            };
            // Deletes any staged installer that was not installed.
            FormClosed += delegate { updateTimer.Dispose(); Cleanup(); };
        }

        /// <summary>
        /// On any failure clientState becomes null and Download is disabled, so nothing is written
        /// into a folder that could not be read.
        /// </summary>
        void LoadState()
        {
            try
            {
                stateHome = Path.GetFullPath(home.Text);
                clientState = ClientState.Load(stateHome);
                license.Text = clientState.license ?? "";
                automatic.Checked = clientState.automatic;
                // The launch button depends only on whether the folder already has a current.json.
                launch.Enabled = File.Exists(Path.Combine(stateHome, "data", "current.json"));
            }
            catch (Exception)
            {
                clientState = null;
                status.Text = "Не удалось прочитать настройки этой папки. Проверьте права и Windows-пользователя.";
                download.Enabled = false;
            }
        }

        /// <summary>
        /// Strips double quotes and doubles trailing backslashes so the path stays one argument: a
        /// single backslash before the closing quote would escape it under Windows command-line
        /// parsing, so C:\ becomes "C:\\", which still reads as C:\.
        /// </summary>
        static string Quote(string value) { value = value.Replace("\"", ""); return "\"" + value + new string('\\', value.Length - value.TrimEnd('\\').Length) + "\""; }

        /// <summary>
        /// Starts the installed bot only after its payload checks out and the FirstRun wizard
        /// returns OK; any failure is reduced to one status message.
        /// </summary>
        void LaunchBot()
        {
            try
            {
                var installed = new JavaScriptSerializer().Deserialize<Installed>(File.ReadAllText(Path.Combine(stateHome, "data", "current.json")));
                // The id must be exactly 24 lowercase hex characters, so it can only name a single
                // folder directly under versions.
                if (installed == null || !Regex.IsMatch(installed.id ?? "", "\\A[a-f0-9]{24}\\z")) { throw new InvalidDataException(); }
                string directory = Path.Combine(stateHome, "versions", installed.id);
                Payload.Validate(directory);
                using (FirstRun window = new FirstRun(stateHome))
                {
                    if (window.ShowDialog(this) != DialogResult.OK)
                    {
                        status.Text = "Запуск отложен: подключение BlueStacks не подтверждено.";
                        return;
                    }
                }
                // UseShellExecute must be false for the EnvironmentVariables set below to reach
                // the child process.
                var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(directory, "HamsterBot.exe"), "--gui") { UseShellExecute = false, WorkingDirectory = directory };
                start.EnvironmentVariables["HAMSTER_BOT_HOME"] = Path.Combine(stateHome, "data");
                start.EnvironmentVariables["HAMSTER_BOT_CODE_ROOT"] = directory;
                // Set only on this path, after the connection wizard has returned OK.
                start.EnvironmentVariables["HAMSTER_CONNECTION_VERIFIED"] = "1";
                System.Diagnostics.Process.Start(start);
            }
            catch (Exception) { status.Text = "Не удалось запустить проверенный пакет. Повторите установку или обратитесь к автору."; }
        }

        /// <summary>
        /// File.Delete does not throw for a missing file, but the non-recursive Directory.Delete
        /// fails if anything else remains; the error is swallowed and sessionFolder is kept, so a
        /// later call retries.
        /// </summary>
        void Cleanup()
        {
            if (sessionFolder == null) { return; }
            try
            {
                foreach (string name in new[] { "setup.part", "HamsterSetup.exe" })
                {
                    File.Delete(Path.Combine(sessionFolder, name));
                }
                Directory.Delete(sessionFolder, false);
                sessionFolder = null;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Each request gets its own 15-second limit linked to the caller's token. Only a 200
        /// answer is accepted, and since the handler disables redirects, any 3xx also fails here.
        /// </summary>
        static async Task<byte[]> Fetch(HttpClient client, Uri uri, int limit, System.Threading.CancellationToken token)
        {
            using (var linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                linked.CancelAfter(TimeSpan.FromSeconds(15));
                using (var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, linked.Token))
                {
                    if (response.StatusCode != HttpStatusCode.OK) { throw new IOException("Сервер не вернул файл (HTTP 200)."); }
                    return await ReadBounded(response, limit, linked.Token);
                }
            }
        }

        /// <summary>
        /// The declared length is rejected early, but bytes are still counted while reading because
        /// the header can be missing or wrong. With limit 4096, a full 4096-byte chunk followed by
        /// 1 more byte gives 4097 and throws.
        /// </summary>
        static async Task<byte[]> ReadBounded(HttpResponseMessage response, int limit, System.Threading.CancellationToken token)
        {
            if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value > limit) { throw new InvalidDataException("Ответ сервера слишком большой."); }
            using (Stream input = await response.Content.ReadAsStreamAsync())
            using (var memory = new MemoryStream())
            {
                byte[] buffer = new byte[4096];
                int read;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)) != 0)
                {
                    if (memory.Length + read > limit) { throw new InvalidDataException("Ответ сервера слишком большой."); }
                    memory.Write(buffer, 0, read);
                }
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Runs in stages: channel list, activation and release manifest, version comparison,
        /// installer download, file check. Each stage first sets failure, so the catch reports the
        /// last stage reached.
        /// </summary>
        async Task Download()
        {
            // Ignored while another download or an install is running, so the two never overlap.
            if (operation != null || installing) { return; }
            SyncSucceeded = false;
            if (string.IsNullOrWhiteSpace(license.Text))
            {
                status.Text = "Введите ключ подписки, выданный автором.";
                return;
            }
            download.Enabled = install.Enabled = false;
            license.Enabled = browse.Enabled = false;
            cancel.Enabled = true;
            Release candidate = null;
            package = null;
            verified = null;
            Cleanup();
            // The whole run is limited to 10 minutes, and the Cancel button cancels this same
            // token.
            operation = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(10));
            var token = operation.Token;
            string failure = "Не удалось подключиться к серверу по HTTPS. Проверьте сертификат, доступ к серверу извне и часы Windows.";
            try
            {
                if (clientState == null) { throw new InvalidDataException("Настройки недоступны."); }
                Uri releaseUri = Trust.Https(BuildConfig.ManifestUrl);
                if (releaseUri.Query != "") { throw new InvalidDataException("Адрес manifest должен быть без query."); }
                status.Text = "Получение и проверка подписи выпуска…";
                // Without redirects, cookies or decompression, the bytes checked are exactly what
                // the named server returned.
                using (var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.None })
                using (var client = new HttpClient(handler))
                {
                    client.Timeout = TimeSpan.FromSeconds(12);
                    status.Text = "Проверка адресов сервера и лицензии…";
                    var sources = new System.Collections.Generic.List<string>();
                    // A previously stored channel is verified again against the stored sequence;
                    // if that fails it is dropped and only the anchor is tried.
                    if (clientState.channelBytes != null)
                    {
                        try
                        {
                            var cached = Discovery.Verify(Convert.FromBase64String(clientState.channelBytes), clientState.channelSignature, BuildConfig.PublicKey, clientState.channelSequence, DateTimeOffset.UtcNow, true);
                            sources.AddRange(cached.sources);
                        }
                        catch (Exception) { }
                    }
                    // Scheme, host and port of the manifest URL; it is added after any cached
                    // sources, so it is tried last.
                    string anchor = releaseUri.GetLeftPart(UriPartial.Authority);
                    if (!sources.Contains(anchor)) { sources.Add(anchor); }
                    Channel newChannel = null;
                    // The first source whose channel verifies wins, and its sequence is stored for
                    // the next Verify call.
                    foreach (string source in sources)
                    {
                        try
                        {
                            byte[] raw = await Fetch(client, Trust.Https(source + "/channel.json"), 32768, token);
                            byte[] signature = await Fetch(client, Trust.Https(source + "/channel.json.sig"), 1024, token);
                            string text = System.Text.Encoding.ASCII.GetString(signature).Trim();
                            newChannel = Discovery.Verify(raw, text, BuildConfig.PublicKey, clientState.channelSequence, DateTimeOffset.UtcNow, false);
                            clientState.channelSequence = newChannel.sequence;
                            clientState.channelBytes = Convert.ToBase64String(raw);
                            clientState.channelSignature = text;
                            break;
                        }
                        catch (OperationCanceledException) { if (token.IsCancellationRequested) { throw; } }
                        catch (Exception) { }
                    }
                    if (newChannel == null) { throw new InvalidDataException("Нет доверенного списка серверов."); }
                    failure = "Не удалось сохранить данные в выбранной папке. Проверьте права записи и свободное место.";
                    clientState.Save(stateHome);

                    byte[] releaseBytes = null;
                    string releaseSignature = null;
                    failure = "Не удалось активировать ключ или получить выпуск. Проверьте лицензию и наличие опубликованного пакета у автора.";
                    // Each source from the verified channel is tried in turn until one activates
                    // the key and serves a release with its signature.
                    foreach (string source in newChannel.sources)
                    {
                        try
                        {
                            // Clears the previous source's bearer token and source header so
                            // nothing carries over between servers.
                            client.DefaultRequestHeaders.Authorization = null;
                            client.DefaultRequestHeaders.Remove("X-Hamster-Source");
                            client.DefaultRequestHeaders.Add("X-Hamster-Source", source);
                            // The key is trimmed and upper-cased the same way every time it is
                            // stored or compared.
                            string body = new JavaScriptSerializer().Serialize(new { license = license.Text.Trim().ToUpperInvariant(), installation = clientState.installation });
                            using (var request = new HttpRequestMessage(HttpMethod.Post, Trust.Https(source + "/api/v1/activate")))
                            {
                                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                                using (var activation = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token))
                                {
                                    if (activation.StatusCode != HttpStatusCode.OK)
                                    {
                                        // A 403 for the key already stored in the folder removes
                                        // the saved entitlement; a different key leaves it
                                        // untouched.
                                        if (activation.StatusCode == HttpStatusCode.Forbidden && clientState.license == license.Text.Trim().ToUpperInvariant())
                                        {
                                            clientState.entitlement = clientState.entitlementSignature = null;
                                            clientState.Save(stateHome);
                                        }
                                        throw new InvalidDataException("Лицензия недоступна.");
                                    }
                                    string returned = Encoding.UTF8.GetString(await ReadBounded(activation, 4096, token));
                                    var response = new JavaScriptSerializer().Deserialize<Activation>(returned);
                                    // The activation answer is capped at 4096 bytes, and the token
                                    // must be exactly 43 characters of A–Z, a–z, 0–9, underscore
                                    // or hyphen.
                                    if (response == null || response.token == null || !Regex.IsMatch(response.token, "\\A[A-Za-z0-9_-]{43}\\z")) { throw new InvalidDataException(); }
                                    // The entitlement is checked against the installation id and
                                    // the current time before anything is saved.
                                    Entitlement.Check(response.entitlement, response.signature, BuildConfig.PublicKey, clientState.installation, DateTimeOffset.UtcNow);
                                    clientState.entitlement = response.entitlement;
                                    clientState.entitlementSignature = response.signature;
                                    clientState.license = license.Text.Trim().ToUpperInvariant();
                                    clientState.Save(stateHome);
                                    // The bearer token authorizes the release fetches that follow
                                    // from this same source.
                                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", response.token);
                                }
                            }
                            releaseUri = Trust.Https(source + "/stable/release.json");
                            releaseBytes = await Fetch(client, releaseUri, 32768, token);
                            // The signature lives at the release URL with ".sig" appended.
                            releaseSignature = Encoding.ASCII.GetString(await Fetch(client, new Uri(releaseUri.AbsoluteUri + ".sig"), 1024, token)).Trim();
                            break;
                        }
                        catch (OperationCanceledException) { if (token.IsCancellationRequested) { throw; } releaseBytes = null; }
                        catch (Exception) { releaseBytes = null; }
                    }
                    if (releaseBytes == null) { throw new InvalidDataException("Нет доступа к выпуску."); }
                    failure = "Подпись или срок выпуска не прошли проверку. Проверьте часы Windows; автору может потребоваться перепубликовать выпуск.";
                    // The floor is the larger of the build's minimum sequence and the installed
                    // one; for example, with a minimum of 3 and 5 installed, a release must have
                    // sequence 5 or more to verify.
                    candidate = Trust.Verify(releaseBytes, releaseSignature, BuildConfig.PublicKey, releaseUri, Math.Max(BuildConfig.MinimumSequence, clientState.installedSequence), DateTimeOffset.UtcNow);
                    clientState.license = license.Text.Trim().ToUpperInvariant();
                    clientState.automatic = automatic.Checked;
                    clientState.Save(stateHome);
                    // A release that is not newer ends the run as a success; with 7 installed, a
                    // candidate of 7 downloads nothing.
                    if (candidate.sequence <= clientState.installedSequence)
                    {
                        status.Text = "Установлена актуальная версия.";
                        SyncSucceeded = true;
                        return;
                    }
                    // A new GUID folder per run means the file created below never collides with
                    // an earlier part.
                    sessionFolder = Path.Combine(stateHome, "staging", Guid.NewGuid().ToString("N"));
                    failure = "Пакет не прошёл проверку или скачивание прервалось. Установка не выполнялась; повторите проверку обновления.";
                    Directory.CreateDirectory(sessionFolder);
                    string part = Path.Combine(sessionFolder, "setup.part");
                    status.Text = "Скачивание установщика…";
                    using (var installer = await client.GetAsync(Trust.Https(candidate.url), HttpCompletionOption.ResponseHeadersRead, token))
                    {
                        // If the server declares a length, it must equal the signed size exactly.
                        if (installer.StatusCode != HttpStatusCode.OK || (installer.Content.Headers.ContentLength.HasValue && installer.Content.Headers.ContentLength.Value != candidate.size)) { throw new InvalidDataException("Сервер не вернул ожидаемый установщик."); }
                        using (Stream input = await installer.Content.ReadAsStreamAsync())
                        using (var output = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
                        {
                            byte[] buffer = new byte[65536];
                            long total = 0;
                            int read;
                            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)) != 0)
                            {
                                total += read;
                                // Stops as soon as the stream exceeds the signed size, so the file
                                // on disk never grows past it.
                                if (total > candidate.size) { throw new InvalidDataException("Превышен размер пакета."); }
                                await output.WriteAsync(buffer, 0, read, token);
                                // For example, with size 2,000,000 and 500,000 bytes written, the
                                // bar shows 25.
                                progress.Value = (int)(total * 100 / candidate.size);
                            }
                        }
                    }
                    // The whole file is checked against the signed release before it gets an
                    // executable name.
                    Trust.CheckFile(part, candidate);
                    // A cancellation that arrives during the check still prevents the rename and
                    // the Install button.
                    token.ThrowIfCancellationRequested();
                    package = Path.Combine(sessionFolder, "HamsterSetup.exe");
                    File.Move(part, package);
                    verified = candidate;
                    install.Enabled = true;
                    status.Text = "Подпись выпуска и SHA-256 проверены. Нажмите «Установить».";
                }
            }
            catch (OperationCanceledException) { status.Text = "Скачивание отменено или истекло время ожидания."; Cleanup(); }
            catch (Exception) { status.Text = failure; Cleanup(); }
            finally
            {
                // browse stays disabled once the folder has an installation, keeping stateHome
                // fixed, and for a folder the caller chose.
                if (operation != null) { operation.Dispose(); operation = null; }
                // These buttons are restored after success, failure and cancellation alike.
                download.Enabled = true; license.Enabled = true;
                browse.Enabled = !homeChosen && !File.Exists(Path.Combine(stateHome, "data", "current.json"));
                cancel.Enabled = false;
            }
            // Runs after the finally block has cleared operation, because Install refuses to start
            // while it is set.
            if (verified != null && automatic.Checked) { await Install(true); }
        }

        /// <summary>
        /// Reruns the checks at install time, waits for the installer, then confirms that the
        /// installed payload matches the signed release before recording its sequence.
        /// </summary>
        async Task Install(bool quiet)
        {
            if (installing || operation != null) { return; }
            installing = true;
            System.Diagnostics.Process process = null;
            try
            {
                if (verified == null || package == null) { throw new InvalidDataException(); }
                // Rechecked here because a verified download may sit on screen for a long time
                // before Install is pressed.
                if (DateTimeOffset.Parse(verified.expires_utc, System.Globalization.CultureInfo.InvariantCulture) <= DateTimeOffset.UtcNow) { throw new InvalidDataException("Срок подписи выпуска истёк."); }
                // The staged file is checked again just before it is started, in case it changed
                // after the download.
                Trust.CheckFile(package, verified);
                process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(package, "--home " + Quote(stateHome) + (quiet ? " --quiet" : ""))
                { UseShellExecute = true, WorkingDirectory = sessionFolder });
                install.Enabled = download.Enabled = false;
                status.Text = "Установка проверенного пакета…";
                // The wait runs on a worker thread so the window stays responsive while the
                // installer runs.
                await Task.Run(delegate { process.WaitForExit(); });
                if (process.ExitCode != 0) { throw new InvalidDataException("Установка не завершена."); }
                // The installer is expected to have written current.json, which is validated the
                // same way LaunchBot does it.
                Installed current = new JavaScriptSerializer().Deserialize<Installed>(File.ReadAllText(Path.Combine(stateHome, "data", "current.json")));
                if (current == null || !Regex.IsMatch(current.id ?? "", "\\A[a-f0-9]{24}\\z")) { throw new InvalidDataException(); }
                string directory = Path.Combine(stateHome, "versions", current.id);
                Payload.Validate(directory);
                byte[] manifestBytes = File.ReadAllBytes(Path.Combine(directory, "payload-manifest.json"));
                PayloadManifest manifest = Payload.Parse(manifestBytes);
                // Both the manifest version and the payload id must equal the signed release,
                // otherwise the install is not recorded.
                if (manifest.version != verified.version || current.id != verified.payload_id) { throw new InvalidDataException("Установленный пакет не совпадает с подписанным выпуском."); }
                // Only after these checks does the installed sequence advance, which raises the
                // floor for later releases.
                clientState.installedSequence = verified.sequence;
                clientState.Save(stateHome);
                status.Text = "Пакет установлен. Данные сохранены в выбранной папке. Можно запустить бот.";
                SyncSucceeded = true;
                launch.Enabled = true;
                download.Enabled = true;
            }
            catch (Exception) { install.Enabled = false; status.Text = "Установщик изменён или запуск не разрешён. Установка не подтверждена."; }
            finally { installing = false; download.Enabled = true; if (process != null) { process.Dispose(); } }
        }
    }
}
