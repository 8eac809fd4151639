/*
 * A dialog that searches for emulator windows reachable through ADB, lists them, and on
 * confirmation stores the ADB path and the chosen window's serial in data/bluestacks.json under
 * the client folder. The constructor lays out fixed-position controls, loads the previously saved
 * ADB path as a search hint and wires up the buttons. The first search starts once the form is
 * shown. Search clears the list and found, awaits BlueStacksDiscovery.Discover and lists each
 * device as name and serial, in the order of found.Devices. Done maps the list selection back into
 * found and calls Save, which writes a temporary file and then swaps it in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace HamsterClient
{
    public sealed class FirstRun : Form
    {
        readonly Label status = new Label();
        /// <summary>
        /// Items are added in the same order as found.Devices, so a list index is also an index
        /// into that list.
        /// </summary>
        readonly ListBox windows = new ListBox();
        readonly Button choose = new Button();
        readonly Button again = new Button();
        readonly Button done = new Button();
        readonly Button cancel = new Button();
        readonly string clientHome;
        /// <summary>
        /// Stays null until the saved file or the file dialog supplies a path; each search passes
        /// it to Discover.
        /// </summary>
        string preferredAdb;
        /// <summary>
        /// Null while a search runs and after a failed one; Done's handler indexes its Devices with
        /// the list selection.
        /// </summary>
        DiscoveryResult found;

        public FirstRun(string home)
        {
            clientHome = home;
            Text = "Hamster — подключение BlueStacks";
            Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            ClientSize = new Size(600, 424);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 10);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            var text = new Label { Left = 24, Top = 20, Width = 550, Height = 110, Text = "В BlueStacks: Настройки → Дополнительно → Android Debug\r\nBridge (ADB) → включить → Сохранить изменения.\r\nЗатем выберите окно BlueStacks, в котором будет работать бот.\r\nМастер читает параметры без игровых нажатий." };
            windows.SetBounds(24, 136, 550, 150);
            status.SetBounds(24, 296, 550, 62);
            choose.SetBounds(24, 368, 130, 36);
            choose.Text = "Выбрать…";
            again.SetBounds(164, 368, 150, 36);
            again.Text = "Найти снова";
            done.SetBounds(324, 368, 120, 36);
            done.Text = "Готово";
            done.Enabled = false;
            cancel.SetBounds(454, 368, 120, 36);
            cancel.Text = "Отмена";
            // In a modal dialog this button closes it with DialogResult.Cancel, and CancelButton
            // makes Escape do the same.
            cancel.DialogResult = DialogResult.Cancel;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { text, windows, status, choose, again, done, cancel });
            // The ADB chosen last time is tried first; a missing or unreadable file leaves the
            // search to the BlueStacks folders.
            try
            {
                string saved = Path.Combine(home, "data", "bluestacks.json");
                // A JSON object without an adb key leaves preferredAdb null through TryGetValue; a
                // null or malformed document throws and the catch below swallows it.
                if (File.Exists(saved)) { new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(saved)).TryGetValue("adb", out preferredAdb); }
            }
            catch (Exception) { }
            // The list is emptied while a search runs, so a selection only exists between searches.
            windows.SelectedIndexChanged += delegate { done.Enabled = windows.SelectedIndex >= 0; };
            choose.Click += async delegate
            {
                using (OpenFileDialog dialog = new OpenFileDialog())
                {
                    dialog.Title = "Выберите HD-Adb.exe из папки BlueStacks";
                    dialog.Filter = "ADB (HD-Adb.exe, adb.exe)|HD-Adb.exe;adb.exe";
                    // Cancelling the file dialog keeps the earlier preferredAdb and starts no
                    // search.
                    if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
                    // The picked path is only a hint for Discover; Save later writes
                    // found.AdbPath, the path the search reports.
                    preferredAdb = dialog.FileName;
                }
                await Search();
            };
            again.Click += async delegate { await Search(); };
            done.Click += delegate
            {
                try
                {
                    // DialogResult is set only after Save returns, so a failed write leaves the
                    // dialog open with an explanation in the status label.
                    Save(found.Devices[windows.SelectedIndex].Serial);
                    DialogResult = DialogResult.OK;
                }
                catch (Exception) { status.Text = "Не удалось сохранить выбор. Проверьте права на папку клиента."; }
            };
            // The first search waits until the window is on screen, so its progress text is
            // visible.
            Shown += async delegate { await Search(); };
        }

        async Task Search()
        {
            // All three buttons stay off while Discover runs, so searches never overlap and Done
            // can't read a result that is still being filled.
            choose.Enabled = again.Enabled = done.Enabled = false;
            windows.Items.Clear();
            found = null;
            status.Text = "Поиск окон BlueStacks…";
            try
            {
                found = await BlueStacksDiscovery.Discover(preferredAdb);
                foreach (BlueStacksInstance device in found.Devices) { windows.Items.Add(device.Name + " · " + device.Serial); }
                status.Text = found.Devices.Count == 0
                    ? "Окна BlueStacks не найдены. Запустите BlueStacks с включённым ADB и нажмите «Найти снова»."
                    : "Выберите окно BlueStacks и нажмите «Готово».";
            }
            // Discover's messages are written for the user, so they are shown as they are.
            catch (Exception error) { status.Text = error.Message; }
            finally { choose.Enabled = again.Enabled = true; }
        }

        /// <summary>
        /// Only the ADB path and the chosen serial are stored; the bot reads them from data. Temp
        /// file then replace, as in Payload.Deploy, so bluestacks.json is never half written.
        /// </summary>
        void Save(string serial)
        {
            string data = Path.Combine(clientHome, "data");
            Directory.CreateDirectory(data);
            string path = Path.Combine(data, "bluestacks.json");
            // A unique temporary name beside the target keeps the swap inside one folder and stops
            // two saves from writing the same file.
            string pending = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // UTF8Encoding(false) writes no byte-order mark in front of the JSON.
            File.WriteAllText(pending, new JavaScriptSerializer().Serialize(new { adb = found.AdbPath, serial = serial }), new System.Text.UTF8Encoding(false));
            // File.Replace needs an existing destination, so the first save moves the temporary
            // file into place instead; the null argument means no backup copy is kept.
            if (File.Exists(path)) File.Replace(pending, path, null);
            else File.Move(pending, path);
        }
    }
}
