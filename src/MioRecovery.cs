/*
 * Keeps a watchdog process running beside the app so the app can be relaunched when it dies or
 * stops updating. The constructor writes a first heartbeat to a per-session file in the runtime
 * folder, then starts a second copy of the executable with --watch and the session details. Beat
 * rewrites that file with a rising run:N counter, and Dispose or StopAll write stop. Watch polls
 * the file and the process every two seconds and lets MioReliabilityPolicy.Decide choose whether
 * to wait, stop, launch, or kill and relaunch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

internal sealed class MioRecovery : IDisposable
{
    private readonly string file;
    private readonly object gate = new object();
    private readonly int attempts;
    private long sequence;
    private bool stopped;

    internal static string DirectoryPath {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mio", "Runtime"); }
    }

    internal MioRecovery(int attempts) {
        this.attempts = attempts;
        Directory.CreateDirectory(DirectoryPath);
        // The session name is a GUID in N format, which is 32 hex digits with no dashes.
        // TryArguments accepts only that exact form back, and the watchdog rebuilds the file path
        // from it.
        file = Path.Combine(DirectoryPath, Guid.NewGuid().ToString("N") + ".heartbeat");
        // The first beat is written before the watchdog starts, so the file already holds run:1 on
        // the first read. A missing or unreadable file makes Watch return at once.
        Beat();
        Process main = Process.GetCurrentProcess();
        string exe = Application.ExecutablePath;
        // The start time in UTC ticks lets the watchdog tell this process apart from a later one
        // that reuses the same id.
        Process.Start(new ProcessStartInfo(exe, "--watch " + main.Id + " " + main.StartTime.ToUniversalTime().Ticks + " " + Path.GetFileNameWithoutExtension(file) + " " + attempts.ToString()) { UseShellExecute = false, CreateNoWindow = true });
    }

    internal void Beat() {
        lock (gate) {
            if (stopped) return;
            // Each beat changes the text (run:1, run:2, and so on). Watch detects progress only by
            // comparing this text with its previous read.
            Write("run:" + (++sequence).ToString());
        }
    }

    /// <summary>
    /// The new state goes to a .tmp file and is then swapped in, so a reader never sees a
    /// half-written state. Any failure returns false rather than throwing.
    /// </summary>
    bool Write(string state) {
        try {
            string temp = file + ".tmp";
            File.WriteAllText(temp, state);
            if (File.Exists(file)) File.Replace(temp, file, null);
            else File.Move(temp, file);
            return true;
        } catch { return false; }
    }

    public void Dispose() {
        lock (gate) {
            // Stop is written once; later Beat calls see the flag and do nothing. The watchdog
            // may be reading the file at that moment, so a failed write is tried again.
            if (stopped) return;
            stopped = true;
            // There are at most 20 writes with 50 ms pauses between them, which is just under one
            // second in total.
            for (int tries = 1; !Write("stop") && tries < 20; tries++) Thread.Sleep(50);
        }
    }

    internal static void StopAll() {
        // Overwrites every heartbeat with "stop" so all watchdogs exit instead of relaunching
        // during removal. A watchdog may be reading its file at that moment, so a failed write is
        // tried again and the other files are still written.
        try { foreach (string heartbeat in Directory.GetFiles(DirectoryPath, "*.heartbeat")) for (int tries = 1; tries <= 20; tries++) try { File.WriteAllText(heartbeat, "stop"); break; } catch { Thread.Sleep(50); } }
        catch { }
    }

    internal static bool TryArguments(string[] args, out int pid, out long start, out string session, out int attempts) {
        pid = 0; start = 0L; session = ""; attempts = 0;
        Guid id;
        // Exactly five arguments are accepted: --watch, a positive pid, positive start ticks, an
        // N-format GUID and an attempt count from 0 to 3. Any other shape returns false, and Run
        // exits without watching.
        if (args.Length != 5 || args[0] != "--watch" || !int.TryParse(args[1], out pid) || pid <= 0 || !long.TryParse(args[2], out start) || start <= 0L || !Guid.TryParseExact(args[3], "N", out id) || !int.TryParse(args[4], out attempts) || attempts < 0 || attempts > 3) return false;
        // The session is re-formatted from the parsed GUID, so only hex digits reach the file and
        // mutex names.
        session = id.ToString("N");
        return true;
    }

    internal static void Watch(int pid, long start, string session, int attempts) {
        string file = Path.Combine(DirectoryPath, session + ".heartbeat");
        string launcher = Application.ExecutablePath;
        // One named mutex per session allows a single watchdog for that session; a later one
        // returns at once.
        using (Mutex ownership = new Mutex(true, "Local\\MioRecovery." + session, out bool owns)) {
            if (!owns) return;
            Stopwatch clock = Stopwatch.StartNew();
            double lastBeat = 0, lastObserved = 0; string lastState = "";
            try {
                while (true) {
                    double elapsed = clock.Elapsed.TotalSeconds;
                    // Loop passes normally run 2 s apart. A gap of more than 12 s counts as a wake
                    // from sleep, and the observation time is reset so the pause is not read as a
                    // hang.
                    bool justWoke = elapsed - lastBeat > 12; lastBeat = elapsed;
                    string state;
                    try { state = File.ReadAllText(file); } catch { return; }
                    if (state == "stop" || !state.StartsWith("run:", StringComparison.Ordinal)) return;
                    // lastObserved is the time the heartbeat text last changed. For example, text
                    // unchanged since elapsed 100 and read again at 170 gives a heartbeat age of
                    // 70.
                    if (justWoke || state != lastState) { lastObserved = elapsed; lastState = state; }
                    bool running = false, sameProcess = true;
                    Process process = null;
                    try {
                        process = Process.GetProcessById(pid);
                        running = !process.HasExited;
                        // A different start time or executable path means the id belongs to
                        // another process. ArgumentException means no such process, while any
                        // other failure, such as being unable to read MainModule, counts as a
                        // different process, and Decide then returns Stop.
                        if (running) sameProcess = process.StartTime.ToUniversalTime().Ticks == start && string.Equals(process.MainModule.FileName, launcher, StringComparison.OrdinalIgnoreCase);
                    }
                    catch (ArgumentException) { running = false; }
                    catch { sameProcess = false; }
                    // After 60 s of watching, a heartbeat changed within the last 5 s resets
                    // attempts to 0, so a later relaunch passes --recovery-start 1.
                    if (elapsed >= 60 && elapsed - lastObserved < 5) attempts = 0;
                    var action = MioReliabilityPolicy.Decide(true, running, sameProcess, elapsed, elapsed - lastObserved, justWoke, attempts);
                    try {
                        if (action == MioRecoveryAction.Stop) return;
                        if (action == MioRecoveryAction.Replace) {
                            // The hung process is killed and given 5 s to end. If it is still
                            // alive, the watchdog returns instead of starting a second copy.
                            process.Kill();
                            if (!process.WaitForExit(5000)) return;
                            action = MioRecoveryAction.Launch;
                        }
                        if (action == MioRecoveryAction.Launch) {
                            // The file is re-read just before launching, so a stop written since
                            // the loop's read, for example by StopAll during removal, still
                            // prevents the launch.
                            if (!File.Exists(file) || File.ReadAllText(file) == "stop") return;
                            // The new instance gets the next attempt number, which Program.Run
                            // rejects outside 1 to 3. The watchdog returns after starting it.
                            Process.Start(new ProcessStartInfo(launcher, "--recovery-start " + (attempts + 1).ToString()) { UseShellExecute = false, CreateNoWindow = true });
                            return;
                        }
                    } finally { if (process != null) process.Dispose(); }
                    Thread.Sleep(2000);
                }
            } catch { return; }
            finally { try { File.Delete(file); File.Delete(file + ".tmp"); } catch { } }
        }
    }
}
