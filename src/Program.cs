/*
 * Routes the process by its first argument. --watch runs the recovery watchdog, and
 * --recovery-start N opens in background mode as relaunch attempt N. --uninstall and
 * --uninstall-run drive removal, and anything else is forwarded to a running instance or opens a
 * new window. Unhandled exceptions on any path end in Report.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Automation;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // CatchException sends UI-thread exceptions to ThreadException instead of the default
        // dialog, while other threads reach UnhandledException.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (s, e) => Report(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (s, e) => Report(e.ExceptionObject as Exception);
        try { Run(args); } catch (Exception ex) { Report(ex); }
    }

    /// <summary>
    /// Without inlining, the types Run uses load when Run is called inside Main's try, so a load
    /// failure reaches Report.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void Run(string[] args)
    {
        // TLS 1.2 applies to the web requests this process makes, including the disconnect call
        // during removal.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // The watchdog path never shows a window, and it returns even when its arguments are
        // invalid.
        if (args.Length > 0 && args[0] == "--watch")
        {
            int pid, attempts;
            long start;
            string session;
            if (MioRecovery.TryArguments(args, out pid, out start, out session, out attempts))
                MioRecovery.Watch(pid, start, session, attempts);
            return;
        }
        int recoveryAttempt = 0;
        if (args.Length == 2 && args[0] == "--recovery-start")
        {
            // Attempt numbers outside 1 to 3 end the process. A valid one is swapped for the
            // single argument background, and recoveryAttempt keeps the count.
            if (!int.TryParse(args[1], out recoveryAttempt) || recoveryAttempt < 1 || recoveryAttempt > 3) return;
            args = new[] { "background" };
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Runs only in the temp copy started by Launch; --uninstall copies itself out first.
        if (args.Length == 1 && args[0] == "--uninstall-run") { MioRemoval.Run(); return; }
        if (args.Length == 1 && args[0] == "--uninstall") { MioRemoval.Launch(); return; }
        // Any other start hands its launch action to a running copy and ends if that copy took it.
        string action = args.Length > 0 ? args[0] : "open";
        if (MioInstance.Forward(action)) return;
        // recoveryAttempt is 0 for ordinary starts.
        Application.Run(new Mio(action, recoveryAttempt));
    }

    static void Report(Exception ex)
    {
        // Only the type name and the HResult as eight hex digits are included; for example,
        // -2147024891 prints as 0x80070005. The exception message is left out.
        string detail = "Mio 0.1.27 startup failure: " + (ex == null ? "Unknown" : ex.GetType().FullName + " (0x" + ex.HResult.ToString("X8") + ")");
        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mio");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "startup-error.txt"), detail);
        }
        catch { }
        // The file write and the message box each have their own catch, so a failed write still
        // shows the message and Report itself never throws.
        try { MessageBox.Show("Mio couldn’t start.\n\n" + detail + "\n\nPlease share this error code with Mio support. No message text or credentials are included.", "Mio startup error", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { }
    }
}
