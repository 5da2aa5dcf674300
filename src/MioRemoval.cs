/*
 * Removes the app for the current user. The installed executable started with --uninstall copies
 * itself to a fresh temp folder, and that copy runs the confirmation dialog and Cleanup. Cleanup
 * stops the watchdogs and closes running copies recognized by path or hash. It then revokes the
 * saved session online, removes registry entries and shortcuts only when they point at the
 * installed executable, and deletes the install folder and uninstall entry. It can also delete
 * downloads matching known hashes. Failures are collected as messages rather than thrown, and the
 * temp copy then schedules its own deletion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Windows.Forms;

internal static class MioRemoval
{
    internal const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Mio";
    /// <summary>
    /// Returns true for a reparse point such as a symbolic link or junction. Callers use it to
    /// avoid following links out of the owned folders.
    /// </summary>
    internal static bool IsLinked(string path) { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }

    /// <summary>
    /// Deletes depth-first but never descends into a linked directory, so the link is removed and
    /// its target is left alone. Read-only is cleared only on plain files. Exceptions propagate to
    /// the caller.
    /// </summary>
    internal static void DeleteOwnedTree(string path) {
        if (!Directory.Exists(path) && !File.Exists(path)) return;
        FileAttributes attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.Directory) != 0) {
            if ((attributes & FileAttributes.ReparsePoint) == 0)
                foreach (string entry in Directory.EnumerateFileSystemEntries(path)) DeleteOwnedTree(entry);
            Directory.Delete(path);
        } else {
            if ((attributes & FileAttributes.ReparsePoint) == 0) File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            File.Delete(path);
        }
    }
    internal static string Folder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mio"); } }

    /// <summary>
    /// UninstallString runs the installed executable with --uninstall, which Program.Run routes to
    /// Launch.
    /// </summary>
    internal static void Register(string destination) {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
            key.SetValue("DisplayName", "Mio");
            key.SetValue("DisplayVersion", "0.1.27");
            key.SetValue("Publisher", "Example Labs Inc.");
            key.SetValue("DisplayIcon", destination);
            key.SetValue("InstallLocation", Folder);
            key.SetValue("UninstallString", "\"" + destination + "\" --uninstall");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
    }

    internal static void Launch() {
        try {
            // A random folder name lets ScheduleHelperCleanup confirm it deletes only a folder of
            // this shape, directly under temp.
            string folder = Path.Combine(Path.GetTempPath(), "Mio-removal-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string helper = Path.Combine(folder, "Mio-Remove.exe");
            // The remover runs from a copy, so the installed executable is not in use and
            // DeleteOwnedTree can delete it.
            File.Copy(Application.ExecutablePath, helper);
            if (File.Exists(Application.ExecutablePath + ".config")) File.Copy(Application.ExecutablePath + ".config", helper + ".config");
            Process.Start(new ProcessStartInfo(helper, "--uninstall-run") { UseShellExecute = true });
        } catch { MessageBox.Show("Couldn’t open the remover. Download Remove Mio from app.example/remove and try again.", "Mio"); }
    }

    internal static string Hash(string path) {
        // Returns the lowercase hex SHA-256 of the file contents (64 characters), the form
        // compared against the embedded hash lists.
        using (FileStream stream = File.OpenRead(path)) using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    internal static void Run() {
        // A session-wide mutex allows one remover at a time; a second remover shows a message and
        // returns.
        using (Mutex owner = new Mutex(true, "Local\\MioRemoval", out bool owns)) {
            if (!owns) { MessageBox.Show("Mio removal is already open.", "Mio"); return; }
            // Cleanup is scheduled whether the user removes, cancels or an exception escapes.
            try { RunConfirmed(); }
            finally { ScheduleHelperCleanup(); }
        }
    }

    internal static void RunConfirmed() {
        // The text is French when the UI language is fr and English otherwise.
        bool french = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr";
        using (Form form = new Form { Text = french ? "Supprimer Mio" : "Remove Mio", Width = 560, Height = 300, StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false })
        {
            Label text = new Label { Left = 24, Top = 20, Width = 490, Height = 120, Text = french ? "Supprimer Mio de cet ordinateur ?\n\nL’application, ses réglages locaux, sa connexion et son démarrage automatique seront supprimés. Ton compte en ligne et ton abonnement restent conservés." : "Remove Mio from this computer?\n\nThe app, local settings, saved connection and automatic startup will be removed. Your online account and subscription stay unchanged." };
            form.Controls.Add(text);
            CheckBox downloads = new CheckBox { Left = 24, Top = 147, Width = 490, Height = 30, Checked = true, Text = french ? "Supprimer aussi les téléchargements Mio reconnus" : "Also remove recognized Mio downloads" };
            form.Controls.Add(downloads);
            Button remove = new Button { Left = 24, Top = 196, Width = 230, Height = 40, Text = french ? "Supprimer Mio" : "Remove Mio" };
            Button cancel = new Button { Left = 276, Top = 196, Width = 230, Height = 40, Text = french ? "Annuler" : "Cancel", DialogResult = DialogResult.Cancel };
            form.Controls.Add(remove); form.Controls.Add(cancel); form.CancelButton = cancel;
            remove.Click += async (s, e) => {
                // Every control and the close box are disabled while Cleanup runs, so the dialog
                // cannot be closed or started again halfway through.
                cancel.Enabled = downloads.Enabled = remove.Enabled = false; form.ControlBox = false; text.Text = french ? "Suppression en cours…" : "Removing Mio…";
                List<string> errors;
                // Any exception escaping Cleanup becomes one generic message; otherwise each
                // failed item reports its own message.
                try { errors = await Cleanup(downloads.Checked); }
                catch { errors = new List<string> { "Removal could not finish. Close Mio, then run the remover again." }; }
                text.Text = errors.Count == 0 ? (french ? "Mio a été supprimé. Tu peux le réinstaller pour repartir de zéro.\n\nTon compte et ton abonnement restent conservés." : "Mio has been removed. You can install it again for a fresh local setup.\n\nYour account and subscription remain unchanged.")
                    : (french ? "Quelques éléments restent à vérifier :\n" : "Some items need attention:\n") + string.Join("\n", errors);
                // Cancel becomes OK and closes the dialog through its Cancel result.
                remove.Visible = false; downloads.Visible = false; cancel.Text = "OK"; cancel.Enabled = true; form.ControlBox = true;
            };
            form.ShowDialog();
        }
    }

    internal static void ScheduleHelperCleanup() {
        string helper = Path.GetDirectoryName(Application.ExecutablePath);
        string helperName = Path.GetFileName(helper);
        Guid helperSession;
        // The method returns unless the executable's folder is exactly temp\Mio-removal- plus 32
        // hex digits, the shape Launch creates; the prefix is 12 characters long. The installed
        // copy never passes this check.
        if (!helperName.StartsWith("Mio-removal-", StringComparison.Ordinal) || !Guid.TryParseExact(helperName.Substring(12), "N", out helperSession) ||
            !string.Equals(Path.GetDirectoryName(helper).TrimEnd(Path.DirectorySeparatorChar), Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) return;
        // Doubling single quotes keeps the path literal inside PowerShell single-quoted strings.
        string escaped = helper.Replace("'", "''");
        // The script waits up to 30 s for this process to exit, because a running executable
        // cannot be deleted. It then removes the two copied files and the emptied folder.
        string script = "$ErrorActionPreference='SilentlyContinue'; $p=Get-Process -Id " + Process.GetCurrentProcess().Id + "; if($p){$p.WaitForExit(30000)|Out-Null}; " +
            "Remove-Item -LiteralPath '" + escaped + "\\Mio-Remove.exe','" + escaped + "\\Mio-Remove.exe.config' -Force; [IO.Directory]::Delete('" + escaped + "')";
        // -EncodedCommand takes Base64 of UTF-16LE text, which avoids quoting the script on the
        // command line.
        try { Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script))) { UseShellExecute = false, CreateNoWindow = true }); } catch { }
    }

    internal static async Task<List<string>> Cleanup(bool downloads) {
        // Watchdogs are told to stop first, so closing running copies below does not make them
        // relaunch.
        MioRecovery.StopAll();
        List<string> errors = new List<string>();
        string own = Hash(Application.ExecutablePath), installed = Path.Combine(Folder, "Mio.exe");
        // Recognized hashes are this executable's own hash plus both embedded lists. A missing
        // resource is skipped.
        HashSet<string> releases = new HashSet<string> { own };
        using (Stream resource = typeof(MioRemoval).Assembly.GetManifestResourceStream("removal-downloads.json")) if (resource != null) using (StreamReader reader = new StreamReader(resource))
            foreach (string hash in new JavaScriptSerializer().Deserialize<string[]>(reader.ReadToEnd())) releases.Add(hash);
        using (Stream resource = typeof(MioRemoval).Assembly.GetManifestResourceStream("current-installer.json")) if (resource != null) using (StreamReader reader = new StreamReader(resource))
            releases.Add(new JavaScriptSerializer().Deserialize<string>(reader.ReadToEnd()));
        // Only processes named Mio* are checked, and only those running the installed path or a
        // known hash are closed. Each gets 1.5 s to exit after its window is closed, then is
        // killed and given 3 s more. Any failure, including reading another process's module, adds
        // a message.
        foreach (Process process in Process.GetProcesses()) if (process.Id != Process.GetCurrentProcess().Id) try {
            if (!process.ProcessName.StartsWith("Mio", StringComparison.OrdinalIgnoreCase)) continue;
            string image = process.MainModule.FileName;
            if (string.Equals(image, installed, StringComparison.OrdinalIgnoreCase) || releases.Contains(Hash(image))) { process.CloseMainWindow(); if (!process.WaitForExit(1500)) { process.Kill(); process.WaitForExit(3000); } }
        } catch { errors.Add("Could not close a running Mio copy. Quit Mio and retry."); } finally { process.Dispose(); }
        string session = Path.Combine(Folder, "session.dat");
        // This step is skipped when the install folder itself is a link. If the folder is missing,
        // File.Exists below is simply false.
        if (!Directory.Exists(Folder) || !IsLinked(Folder)) try {
            // The session file holds a token protected with DPAPI for the current user. It is
            // decrypted only to send it as a bearer token.
            if (File.Exists(session) && !IsLinked(session)) { string saved = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(session), null, DataProtectionScope.CurrentUser));
                // Redirects are not followed, so the bearer header goes only to the first address.
                // The 8 s timeout caps the wait.
                HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(8) };
                // A 401 counts as done. Any other failing status adds a message, but removal
                // continues.
                using (client) using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Mio.BaseUrl + "/api/desktop")) { request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", saved); request.Content = new StringContent("{\"action\":\"disconnect\",\"platform\":\"windows\"}", Encoding.UTF8, "application/json"); using (HttpResponseMessage response = await client.SendAsync(request)) if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.Unauthorized) errors.Add("Online connection revocation was not confirmed."); }
            }
        } catch { errors.Add("Local connection removed; online revocation could not be confirmed."); }
        // The Run value is deleted only if its command contains the installed path, so entries
        // pointing elsewhere stay.
        try { using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true)) { string command = key?.GetValue("Mio") as string; if (command != null && command.IndexOf(installed, StringComparison.OrdinalIgnoreCase) >= 0) key.DeleteValue("Mio", false); } } catch { errors.Add("Startup entry could not be removed."); }
        // The whole Software\Classes\mio tree is deleted, but only when its open command contains
        // the installed path.
        try { using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Classes\\mio\\shell\\open\\command")) { string command = key?.GetValue("") as string; if (command != null && command.IndexOf(installed, StringComparison.OrdinalIgnoreCase) >= 0) Registry.CurrentUser.DeleteSubKeyTree("Software\\Classes\\mio", false); } } catch { errors.Add("Open Mio link registration could not be removed."); }
        foreach (string root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Programs) }) {
            string link = Path.Combine(root, "Mio.lnk");
            // Each shortcut's target is read through the WScript.Shell COM object, and the
            // shortcut is deleted only if the target equals the installed executable. Both COM
            // objects are released even when reading fails.
            try { if (File.Exists(link)) { Type shell = Type.GetTypeFromProgID("WScript.Shell"); object host = Activator.CreateInstance(shell); object shortcut = null; try { shortcut = shell.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, host, new object[] { link }); if (string.Equals(Convert.ToString(shortcut.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, shortcut, null)), installed, StringComparison.OrdinalIgnoreCase)) File.Delete(link); } finally { if (shortcut != null) Marshal.FinalReleaseComObject(shortcut); Marshal.FinalReleaseComObject(host); } } }
            catch { errors.Add("Shortcut could not be removed: " + link); }
        }
        // The folder is deleted only after every step that reads files in it, such as the session
        // file.
        try { DeleteOwnedTree(Folder); } catch { errors.Add("Some Mio files are still in use. Restart Windows and run Remove Mio again."); }
        // The uninstall entry is removed only once the folder is gone, so a partial removal still
        // lists the remover.
        if (!Directory.Exists(Folder)) try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { errors.Add("Installed Apps entry could not be removed."); }
        if (downloads) {
            // Downloads are matched only against the own hash and removal-downloads.json, not the
            // current-installer hash added to releases above.
            HashSet<string> definite = new HashSet<string> { own };
            using (Stream resource = typeof(MioRemoval).Assembly.GetManifestResourceStream("removal-downloads.json")) if (resource != null) using (StreamReader reader = new StreamReader(resource))
                foreach (string hash in new JavaScriptSerializer().Deserialize<string[]>(reader.ReadToEnd())) definite.Add(hash);
            foreach (string folder in new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) }) try {
                if (!Directory.Exists(folder) || IsLinked(folder)) continue;
                // Deletes top-level Mio-* files in Downloads and on the Desktop only if they are
                // not linked, are at most 50,000,000 bytes, end in .exe, .zip or .dmg, and hash to
                // a known value. Size and extension are checked before hashing.
                foreach (string item in Directory.GetFiles(folder, "Mio-*", SearchOption.TopDirectoryOnly)) if (!IsLinked(item) && new FileInfo(item).Length <= 50000000 && new[] { ".exe", ".zip", ".dmg" }.Contains(Path.GetExtension(item).ToLowerInvariant()) && definite.Contains(Hash(item))) try { File.Delete(item); } catch { errors.Add("Download still in use: " + Path.GetFileName(item)); }
            } catch { errors.Add("Some downloads could not be checked."); }
        }
        return errors;
    }
}
