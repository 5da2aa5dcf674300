/*
 * Passes single commands between instances, listens for a global shortcut key, masks private text
 * and shows a first-use privacy animation for a desktop helper. A running instance listens on a
 * per-user named pipe. A second launch checks its argument with MioLink.TryParse and sends it
 * through Forward, and the listener checks it again before handing it to the receive callback.
 * MioKeyboardThread owns a thread with its own message loop that installs a low-level keyboard
 * hook and reports shortcut presses through a callback. MioPrivateText replaces detected private
 * spans with per-session labels and swaps them back with Restore, while MioPrivacyJourney shows an
 * animated card whose phase callers raise with Advance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Automation;
using System.Windows.Forms;

/// <summary>
/// The server side runs for the life of the object, and Forward is the static client side that
/// another process uses. current is guarded by gate so that Dispose can close a pipe that is still
/// waiting for a client.
/// </summary>
sealed class MioInstance : IDisposable
{
    private readonly Action<string> receive;
    private readonly object gate = new object();
    private volatile bool closed;
    private NamedPipeServerStream current;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint pid);
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(uint pid);

    /// <summary>
    /// Adding the current user's SID gives each Windows account its own pipe name, so instances run
    /// by different users do not reach each other.
    /// </summary>
    private static string PipeName
    {
        get
        {
            return "Mio.Desktop." +
                WindowsIdentity.GetCurrent().User.Value;
        }
    }

    /// <summary>
    /// Starts the listen loop on the thread pool at once, so receive is invoked on a pool thread,
    /// not on the caller's thread.
    /// </summary>
    internal MioInstance(Action<string> receive)
    {
        this.receive = receive;
        Task.Run(Listen);
    }

    /// <summary>
    /// Each pass serves one client: it creates the pipe, waits for a connection, reads one
    /// newline-terminated line, validates it, calls receive and replies with byte 1. Any exception
    /// drops that connection, and unless closed is set the loop retries after 250 ms.
    /// </summary>
    private async Task Listen()
    {
        while (!closed)
        {
            try
            {
                var security = new PipeSecurity();
                // The access list is protected and inherited rules are discarded, so the single
                // rule below for the current user's SID is the whole list.
                security.SetAccessRuleProtection(true, false);
                security.AddAccessRule(new PipeAccessRule(
                    WindowsIdentity.GetCurrent().User,
                    PipeAccessRights.FullControl,
                    AccessControlType.Allow));
                // A maximum of one server instance means only one waiting pipe exists at a time.
                using (var pipe = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.InOut,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    1024,
                    1024,
                    security))
                {
                    // closed is checked under the same lock that Dispose takes. Either this loop
                    // sees closed and stops, or Dispose sees this pipe and disposes it, which
                    // makes the pending wait throw.
                    lock (gate)
                    {
                        if (closed) break;
                        current = pipe;
                    }
                    await pipe.WaitForConnectionAsync();
                    // 258 bytes holds 256 payload bytes, the newline and one extra byte, so a line
                    // that is too long can be detected.
                    var bytes = new byte[258];
                    int count = 0;
                    while (count < bytes.Length)
                    {
                        // Reads one byte at a time so reading stops exactly at the newline. Each
                        // byte must arrive within 3 s or the line is abandoned.
                        var read = pipe.ReadAsync(bytes, count, 1);
                        if (await Task.WhenAny(
                            read,
                            Task.Delay(3000)) != read) break;
                        if (await read == 0) break;
                        if (bytes[count++] == 10) break;
                    }
                    // Only a line that ended in byte 10 within 257 bytes is accepted. For example,
                    // 'open\n' gives count 5 and payload 'open'. A line that fills all 258 bytes,
                    // times out or hits a closed stream gets no reply.
                    if (count > 0 && count <= 257 && bytes[count - 1] == 10)
                    {
                        var payload = Encoding.UTF8.GetString(
                            bytes, 0, count - 1);
                        string action, code;
                        // The payload is validated again here because any process of this user can
                        // connect. The raw payload, not its parsed parts, goes to receive, and the
                        // single byte 1 is the acknowledgement that Forward waits for.
                        if (MioLink.TryParse(payload, out action, out code))
                        {
                            receive(payload);
                            await pipe.WriteAsync(new byte[] { 1 }, 0, 1);
                            await pipe.FlushAsync();
                        }
                    }
                }
            }
            catch
            {
                // The short pause keeps a repeating error from spinning the loop.
                if (!closed) await Task.Delay(250);
            }
            finally
            {
                // Cleared after every pass, so Dispose never disposes a pipe that the using block
                // has already disposed.
                lock (gate) current = null;
            }
        }
    }

    /// <summary>
    /// Returns true only when a listener accepted the payload and acknowledged it within the
    /// timeouts. Invalid payloads are refused before any connection attempt, and every exception
    /// yields false.
    /// </summary>
    internal static bool Forward(string payload)
    {
        string action, code;
        if (!MioLink.TryParse(payload, out action, out code))
            return false;
        try
        {
            using (var pipe = new NamedPipeClientStream(
                ".", PipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous))
            {
                // Waits up to 2 s for a listener and throws on timeout, which the catch turns into
                // false.
                pipe.Connect(2000);
                uint pid;
                // Gives the server process foreground rights, so the receiving instance may bring
                // its window forward when it handles this payload.
                if (GetNamedPipeServerProcessId(
                    pipe.SafePipeHandle.DangerousGetHandle(), out pid))
                    AllowSetForegroundWindow(pid);
                var bytes = Encoding.UTF8.GetBytes(payload + "\n");
                pipe.Write(bytes, 0, bytes.Length);
                pipe.Flush();
                var result = new byte[1];
                // The read is asynchronous so the wait for the reply can be capped at 2 s. The
                // result is true only when exactly one byte with value 1 arrives.
                var read = pipe.ReadAsync(result, 0, 1);
                return read.Wait(2000) && read.Result == 1 && result[0] == 1;
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// closed is set first, so the listen loop stops once the disposed pipe makes its wait fail.
    /// </summary>
    public void Dispose()
    {
        closed = true;
        lock (gate)
        {
            var pipe = current;
            if (pipe != null) pipe.Dispose();
        }
    }
}

/// <summary>
/// Runs a low-level keyboard hook on its own thread with a Win32 message loop, because such a hook
/// is called back on the message loop of the thread that installed it. Enable, Refresh and Dispose
/// reach that thread only by posting thread messages.
/// </summary>
sealed class MioKeyboardThread : IDisposable
{
    /// <summary>
    /// True while a hook handle is installed and the listener is enabled. Maintain and Loop keep it
    /// up to date.
    /// </summary>
    internal bool Ready { get { return ready; } }
    /// <summary>
    /// Set by the owner. Its value is part of the last argument passed to the interception policy,
    /// which is true only when the main window of this process is in the foreground and Practice is
    /// set.
    /// </summary>
    internal volatile bool Practice;
    private readonly Action<bool, IntPtr, long> pressed;
    private readonly uint ownPid;
    private readonly IntPtr mainWindow;
    private readonly AutoResetEvent refreshed = new AutoResetEvent(false);
    private readonly ManualResetEvent started = new ManualResetEvent(false);
    private volatile bool enabled, closed, ready;
    private Thread thread;
    private uint threadId;
    private IntPtr hook;
    /// <summary>
    /// Keeps the delegate passed to SetWindowsHookEx referenced, so the garbage collector cannot
    /// reclaim it while native code still calls it.
    /// </summary>
    private HookProc callback;
    /// <summary>
    /// True from an intercepted key-down until its key-up. It keeps repeated downs from firing
    /// again and marks the release to swallow.
    /// </summary>
    private bool held;
    private long lastRefresh;

    internal MioKeyboardThread(
        uint pid, IntPtr mainWindow, Action<bool, IntPtr, long> pressed)
    {
        ownPid = pid;
        this.mainWindow = mainWindow;
        this.pressed = pressed;
    }

    /// <summary>
    /// On the first enable, starts the hook thread and waits up to 1.5 s for it. It then posts the
    /// refresh message and waits up to 1 s for Maintain(true) to apply the new state. Disabling
    /// before any thread exists does nothing.
    /// </summary>
    internal void Enable(bool value)
    {
        enabled = value;
        if (thread == null)
        {
            if (!value) return;
            thread = new Thread(Loop) {
                IsBackground = true,
                Name = "Mio shortcut listener"
            };
            thread.Start();
            started.WaitOne(1500);
        }
        // Reset before posting, so the wait below returns only for this request and not for an
        // earlier Set.
        refreshed.Reset();
        PostThreadMessage(threadId, 0x8001, UIntPtr.Zero, IntPtr.Zero);
        refreshed.WaitOne(1000);
    }

    /// <summary>
    /// Asks the hook thread for a forced Maintain without waiting for it. It does nothing until the
    /// thread has recorded its id.
    /// </summary>
    internal void Refresh()
    {
        if (threadId != 0)
        {
            PostThreadMessage(threadId, 0x8001, UIntPtr.Zero, IntPtr.Zero);
        }
    }

    /// <summary>
    /// Runs only on the hook thread. When disabled or closed it removes the hook. Otherwise it
    /// installs a new hook and then removes the old one, at most every 10 s unless forced. The
    /// timer ticks every 2 s, so 8 s after the last refresh it returns early, and at 10 s or more
    /// it replaces the hook.
    /// </summary>
    private void Maintain(bool force)
    {
        if (!enabled || closed)
        {
            if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook);
            hook = IntPtr.Zero;
            held = false;
            ready = false;
            return;
        }
        var now = Stopwatch.GetTimestamp();
        if (hook != IntPtr.Zero && !force &&
            (now - lastRefresh) /
            (double)Stopwatch.Frequency < 10.0) return;
        // Skips the swap while a held shortcut key (virtual key 192) is still down. Once the key
        // reads as up, held is cleared before the hook is reinstalled.
        if (held)
        {
            if (GetAsyncKeyState(192) < 0) return;
            held = false;
        }
        // Hook kind 13 is the low-level keyboard hook, and thread 0 makes it global across the
        // desktop.
        var replacement = SetWindowsHookEx(
            13, callback,
            GetModuleHandle(null), 0);
        // If installing fails, the existing hook stays in use and ready reports whether one
        // exists. lastRefresh is left unchanged, so the next timer tick tries again.
        if (replacement == IntPtr.Zero)
        {
            ready = hook != IntPtr.Zero;
            return;
        }
        // The new hook is installed before the old one is removed, so there is no gap without a
        // hook.
        var previous = hook;
        hook = replacement;
        ready = true;
        lastRefresh = now;
        if (previous != IntPtr.Zero) UnhookWindowsHookEx(previous);
    }

    /// <summary>
    /// The thread body records its id, creates its message queue, installs the hook, signals
    /// started and pumps messages until it is closed or receives a quit message.
    /// </summary>
    private void Loop()
    {
        threadId = GetCurrentThreadId();
        Message queue;
        // A peek that removes nothing makes Windows create this thread's message queue.
        // PostThreadMessage needs that queue before the refresh from Enable can be delivered.
        PeekMessage(out queue, IntPtr.Zero, 0, 0, 0);
        callback = Receive;
        try
        {
            Maintain(true);
            started.Set();
            // A window-less timer every 2 s posts WM_TIMER (0x0113) messages to this queue, and
            // those drive the unforced Maintain.
            SetTimer(
                IntPtr.Zero, new UIntPtr(1), 2000, IntPtr.Zero);
            Message message;
            while (!closed && GetMessage(
                out message, IntPtr.Zero, 0, 0) > 0)
            {
                // 0x8001 is this class's own refresh request from Enable and Refresh. It forces
                // Maintain and wakes the Enable that is waiting.
                if (message.message == 0x8001)
                {
                    Maintain(true);
                    refreshed.Set();
                }
                else if (message.message == 0x0113)
                {
                    Maintain(false);
                }
                else
                {
                    TranslateMessage(ref message);
                    DispatchMessage(ref message);
                }
            }
        }
        finally
        {
            // Runs however the loop ends. Setting both events releases any Enable still waiting on
            // them.
            ready = false;
            if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook);
            KillTimer(IntPtr.Zero, new UIntPtr(1));
            started.Set();
            refreshed.Set();
        }
    }

    /// <summary>
    /// Hook callback: returning 1 swallows the key, and CallNextHookEx passes it on.
    /// MioReliabilityPolicy.InterceptKey makes the decision. It gets the scan code, the injected
    /// flag (0x10), whether this is a down or up event, whether Shift, Ctrl, Alt or a Windows key
    /// is down, held, and whether this process is in the foreground.
    /// </summary>
    private IntPtr Receive(int code, IntPtr w, IntPtr l)
    {
        if (code < 0 || !enabled || closed)
            return CallNextHookEx(hook, code, w, l);
        var data = (KeyData)Marshal.PtrToStructure(l, typeof(KeyData));
        // 0x0100 and 0x0104 are key-down and system key-down, and 0x0101 and 0x0105 are the
        // matching key-ups.
        bool isDown = w.ToInt32() == 0x0100 ||
            w.ToInt32() == 0x0104;
        bool isUp = w.ToInt32() == 0x0101 ||
            w.ToInt32() == 0x0105;
        // A non-injected release of scan code 41 after an intercepted press is swallowed before
        // the policy runs, so it is not passed on even if conditions changed while the key was
        // down.
        if (isUp && held &&
            data.scanCode == 41 &&
            (data.flags & 0x10U) == 0)
        {
            held = false;
            return new IntPtr(1);
        }
        var foreground = GetForegroundWindow();
        uint foregroundPid;
        GetWindowThreadProcessId(foreground, out foregroundPid);
        bool ownForeground = foregroundPid == ownPid;
        bool combo = GetAsyncKeyState(16) < 0 ||
            GetAsyncKeyState(17) < 0 ||
            GetAsyncKeyState(18) < 0 ||
            GetAsyncKeyState(91) < 0 ||
            GetAsyncKeyState(92) < 0;
        if (!MioReliabilityPolicy.InterceptKey(
            data.scanCode, (data.flags & 0x10U) != 0,
            isDown || isUp, combo, held, ownForeground,
            ownForeground && foreground == mainWindow && Practice))
            return CallNextHookEx(hook, code, w, l);
        // Only the first down fires pressed. Auto-repeat downs keep held true and are swallowed
        // silently, and an intercepted up sets held to false.
        var first = isDown && !held;
        held = isDown;
        if (first)
        {
            // Exceptions from the callback are dropped, so none escape through the native hook
            // call.
            try { pressed(ownForeground, foreground,
                Stopwatch.GetTimestamp()); }
            catch { }
        }
        return new IntPtr(1);
    }

    /// <summary>
    /// Sets the flags and posts WM_QUIT (0x0012). The hook thread itself unhooks in Loop's finally
    /// block. This method does not wait for the thread.
    /// </summary>
    public void Dispose()
    {
        closed = true;
        enabled = false;
        ready = false;
        if (threadId != 0)
            PostThreadMessage(threadId,
                0x0012,
                UIntPtr.Zero, IntPtr.Zero);
    }

    private delegate IntPtr HookProc(int code, IntPtr w, IntPtr l);
    /// <summary>
    /// The layout matches the native low-level keyboard record passed in lParam.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct KeyData
    {
        public uint vkCode, scanCode, flags, time;
        public UIntPtr extra;
    }
    /// <summary>
    /// Mirrors the native MSG record filled by GetMessage and PeekMessage.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Message
    {
        public IntPtr hwnd;
        public uint message;
        public UIntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public Point point;
        public uint privateValue;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct Point { public int x, y; }
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr GetModuleHandle(string name);
    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(
        IntPtr window, out uint pid);
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")]
    private static extern IntPtr SetWindowsHookEx(
        int kind, HookProc callback, IntPtr module, uint thread);
    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(
        IntPtr hook, int code, IntPtr w, IntPtr l);
    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(
        uint thread, uint message, UIntPtr w, IntPtr l);
    [DllImport("user32.dll")]
    private static extern bool PeekMessage(
        out Message message, IntPtr window,
        uint min, uint max, uint remove);
    [DllImport("user32.dll")]
    private static extern int GetMessage(
        out Message message, IntPtr window, uint min, uint max);
    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(
        ref Message message);
    [DllImport("user32.dll")]
    private static extern IntPtr DispatchMessage(
        ref Message message);
    [DllImport("user32.dll")]
    private static extern UIntPtr SetTimer(
        IntPtr window, UIntPtr id, uint milliseconds, IntPtr callback);
    [DllImport("user32.dll")]
    private static extern bool KillTimer(
        IntPtr window, UIntPtr id);
}

static class MioLink
{
    /// <summary>
    /// Requires exactly 64 lowercase hex characters. \A and \z anchor the match, so a trailing
    /// newline also fails.
    /// </summary>
    internal static bool IsCode(string value)
    {
        return value != null && Regex.IsMatch(value, @"\A[a-f0-9]{64}\z");
    }

    internal static bool TryParse(string value, out string action,
        out string code)
    {
        action = "";
        code = "";
        // The two plain words are checked before the length rule. A null value falls through to
        // IsNullOrEmpty and fails.
        if (value == "open" || value == "background")
        {
            action = value;
            return true;
        }
        if (string.IsNullOrEmpty(value) || value.Length > 256) return false;
        // Rejecting '%' rules out percent-encoded characters, along with any whitespace or control
        // character.
        foreach (var c in value)
        {
            if (char.IsWhiteSpace(c) || char.IsControl(c) ||
                c == '%') return false;
        }
        Uri uri;
        // Only the scheme, host and query may carry content. User info, a fragment, an explicit
        // port or any path other than '/' causes rejection.
        if (!Uri.TryCreate(value, UriKind.Absolute, out uri) ||
            uri.Scheme != "mio" || uri.UserInfo != "" ||
            uri.Fragment != "" || uri.Port != -1 ||
            (uri.AbsolutePath != "" && uri.AbsolutePath != "/"))
            return false;
        if (uri.Host == "instruction" && uri.Query == "")
        {
            action = "instruction";
            return true;
        }
        if (uri.Host != "connect") return false;
        if (!uri.Query.StartsWith("?code=", StringComparison.Ordinal))
            return false;
        // Query includes the leading '?', so skipping 6 characters drops '?code=' and leaves only
        // the value.
        var candidate = uri.Query.Substring(6);
        if (!IsCode(candidate)) return false;
        action = "connect";
        code = candidate;
        return true;
    }
}

/// <summary>
/// Builds a masked copy of a text and remembers which label stands for which original span, so
/// Restore can put the originals back into a reply.
/// </summary>
sealed class MioPrivateText
{
    /// <summary>
    /// A label is '[MIO_', then 32 lowercase hex session characters, '_', a four-digit index and
    /// ']'.
    /// </summary>
    public const string TokenPattern = @"\[MIO_[a-f0-9]{32}_[0-9]{4}\]";
    public readonly string Text;
    private readonly Dictionary<string, string> values =
        new Dictionary<string, string>();
    public int Count { get { return values.Count; } }

    /// <summary>
    /// Collects spans from each rule pattern and each literal word, matched case-insensitively with
    /// a 1 s timeout per search. It merges overlapping spans and replaces each merged span with the
    /// next label. When rulesJson is null, rules come from the embedded privacy-patterns.json, an
    /// array of objects with a 'pattern' key. Timeouts and JSON errors propagate as exceptions.
    /// </summary>
    public MioPrivateText(string original, string[] words = null, string rulesJson = null)
    {
        // Text that already contains the label prefix is refused, since Restore could not tell it
        // apart from real labels.
        if (original.Contains("[MIO_"))
            throw new InvalidOperationException(
                "Your text contains a reserved privacy label. Nothing was sent.");
        if (rulesJson == null)
        {
            using (var stream = typeof(MioPrivateText)
                .Assembly.GetManifestResourceStream("privacy-patterns.json"))
            {
                if (stream == null) throw new InvalidOperationException(
                    "Mio’s privacy rules are missing. Nothing was sent.");
                using (var reader = new StreamReader(stream))
                    rulesJson = reader.ReadToEnd();
            }
        }
        var rules = new JavaScriptSerializer()
            .Deserialize<Dictionary<string, string>[]>(rulesJson);
        var matches = new List<Tuple<int, int>>();
        foreach (var rule in rules)
        {
            foreach (Match m in Regex.Matches(
                original, rule["pattern"],
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                TimeSpan.FromSeconds(1)))
            {
                // Empty matches are skipped, because they would produce a label that covers
                // nothing.
                if (m.Length > 0) matches.Add(Tuple.Create(
                    m.Index, m.Index + m.Length));
            }
        }
        foreach (var word in words ?? new string[0])
        {
            if (string.IsNullOrWhiteSpace(word)) continue;
            foreach (Match m in Regex.Matches(
                original, Regex.Escape(word),
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                TimeSpan.FromSeconds(1)))
            {
                matches.Add(Tuple.Create(m.Index, m.Index + m.Length));
            }
        }
        // Spans are sorted by start, longer first, then folded: a span that starts before the
        // previous one ends extends it. For example, [0,5), [3,8) and [8,10) become [0,8) and
        // [8,10). Spans that only touch stay as separate labels.
        var merged = new List<Tuple<int, int>>();
        foreach (var m in matches
            .OrderBy(x => x.Item1).ThenByDescending(x => x.Item2))
        {
            if (merged.Count > 0 && m.Item1 < merged[merged.Count - 1].Item2)
            {
                var last = merged[merged.Count - 1];
                merged[merged.Count - 1] = Tuple.Create(
                    last.Item1, Math.Max(last.Item2, m.Item2));
                continue;
            }
            merged.Add(m);
        }
        // 16 random bytes give the 32 hex characters of the session id, so labels differ for each
        // instance and cannot be derived from the text.
        var bytes = new byte[16];
        using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            rng.GetBytes(bytes);
        var session = BitConverter.ToString(bytes)
            .Replace("-", "").ToLowerInvariant();
        var output = new StringBuilder();
        int cursor = 0, index = 0;
        foreach (var m in merged)
        {
            // Four digits allow indices 0000 to 9999, so a 10001st span aborts the whole masking.
            if (index > 9999) throw new InvalidOperationException(
                "Too many private values. Nothing was sent.");
            var token = "[MIO_" + session + "_" +
                (index++).ToString("D4") + "]";
            values.Add(token, original.Substring(m.Item1, m.Item2 - m.Item1));
            output.Append(original.Substring(cursor, m.Item1 - cursor))
                .Append(token);
            cursor = m.Item2;
        }
        output.Append(original.Substring(cursor));
        Text = output.ToString();
    }

    /// <summary>
    /// Accepts the reply only if it contains each label exactly once, no unknown label, and no
    /// '[MIO_' left over after well-formed labels are removed. Otherwise it throws and nothing is
    /// replaced. When there are no labels, a reply without any labels passes through unchanged.
    /// </summary>
    public string Restore(string output)
    {
        var found = Regex.Matches(output, TokenPattern)
            .Cast<Match>().Select(m => m.Value).ToArray();
        if (found.Length != values.Count ||
            found.Distinct().Count() != values.Count ||
            found.Any(x => !values.ContainsKey(x)) ||
            Regex.Replace(output, TokenPattern, "").Contains("[MIO_"))
            throw new InvalidOperationException(
                "Mio couldn’t safely restore the protected details. Your text is unchanged.");
        // Each found label is distinct and occurs once, so each Replace changes exactly one spot.
        foreach (var token in found)
            output = output.Replace(token, values[token]);
        return output;
    }
}

/// <summary>
/// Shows the privacy animation the first time masking happens (tracked by a marker file), and also
/// on demand as a preview. At most one window is alive at a time.
/// </summary>
sealed class MioPrivacyJourney
{
    private readonly string marker;
    private bool seen;
    private JourneyWindow window;

    public MioPrivacyJourney(string directory)
    {
        // Whether the marker file exists is the only record that the journey has been shown.
        marker = Path.Combine(directory, "privacy-journey-seen-v1");
        seen = File.Exists(marker);
    }

    /// <summary>
    /// Does nothing when nothing was masked or the journey was already shown. seen is set before
    /// the marker is written, so even if the write fails, the journey is not shown again during
    /// this object's life.
    /// </summary>
    public void Begin(int count, IntPtr source)
    {
        if (count < 1 || seen) return;
        seen = true;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(marker));
            File.WriteAllText(marker, "1");
        }
        catch { }
        Show(count, source, false);
    }

    /// <summary>
    /// Raises the window's target phase, never lowers it, and caps it at 3. It is ignored when no
    /// window is open.
    /// </summary>
    public void Advance(int phase)
    {
        if (window != null && !window.IsDisposed)
            window.Wanted = Math.Max(window.Wanted, Math.Min(3, phase));
    }

    public void Cancel()
    {
        if (window != null)
        {
            window.Dispose();
            window = null;
        }
    }

    /// <summary>
    /// The preview runs with count 1 and takes its phases from elapsed time instead of from Advance
    /// calls.
    /// </summary>
    public void Replay() { Show(1, IntPtr.Zero, true); }

    /// <summary>
    /// Closes any open window first so only one exists. If creating or showing fails, the partly
    /// built window is disposed.
    /// </summary>
    private void Show(int count, IntPtr source, bool preview)
    {
        try
        {
            Cancel();
            window = new JourneyWindow(count, source, preview);
            window.Show();
        }
        catch { Cancel(); }
    }

    /// <summary>
    /// A borderless, top-most card that does not take focus and steps through four phases. Tick
    /// moves phase toward Wanted one step at a time, and each phase stays at least 4 s.
    /// </summary>
    private sealed class JourneyWindow : Form
    {
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly bool preview, reduced;
        private readonly int count;
        private int phase;
        private double phaseStarted;
        /// <summary>
        /// Target phase from 0 to 3, set by Advance or, in preview, by elapsed time.
        /// </summary>
        public int Wanted;
        private readonly Color cream = Color.FromArgb(248, 247, 240);
        private readonly Color sage = Color.FromArgb(184, 209, 168);
        private readonly Color forest = Color.FromArgb(38, 61, 48);
        private readonly string[] titles = {
            "A little privacy, in motion.",
            "Labels go. Details stay.",
            "A reply, checked carefully.",
            "Back to your writing."
        };
        private readonly string[] lines = {
            "Private details became temporary labels here.",
            "Protected text travels over HTTPS to Mio and Gemini.",
            "Every private label must return unchanged.",
            "Original details are restored on this computer.",
        };

        [DllImport("user32.dll")]
        private static extern bool SystemParametersInfo(
            uint action, uint param, ref bool value, uint flags);

        /// <summary>
        /// Reads the system client-area animation setting (0x1042). When it is off, the timer slows
        /// to 150 ms and the badge stays mid-path instead of moving.
        /// </summary>
        public JourneyWindow(int count, IntPtr source, bool preview)
        {
            this.count = count; this.preview = preview;
            bool animations = true;
            SystemParametersInfo(0x1042, 0, ref animations, 0);
            reduced = !animations;
            Text = "Mio privacy journey";
            AccessibleName = Text;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = forest;
            DoubleBuffered = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            // Placed 20 px in from the top right of the working area of the screen that holds the
            // source window, or of the primary screen. The width shrinks below 420 to leave 32 px,
            // so a 400 px wide work area gives 368.
            var screen = source == IntPtr.Zero
                ? Screen.PrimaryScreen
                : Screen.FromHandle(source);
            var work = screen.WorkingArea;
            ClientSize = new Size(Math.Min(420, work.Width - 32), 286);
            StartPosition = FormStartPosition.Manual;
            Location = new Point(work.Right - Width - 20, work.Top + 20);
            timer.Interval = reduced ? 150 : 33;
            timer.Tick += (s, e) => Tick();
            timer.Start();
        }

        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                var value = base.CreateParams;
                // Adds the no-activate, tool-window and transparent extended window styles.
                value.ExStyle |= 0x08000000 | 0x00000080 | 0x00000020;
                return value;
            }
        }

        protected override void WndProc(ref Message m)
        {
            // WM_MOUSEACTIVATE is answered with 3 (no activate), so a click does not give the card
            // focus.
            if (m.Msg == 0x21)
            {
                m.Result = new IntPtr(3);
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// In preview, phaseStarted begins at 0, so phases 1, 2 and 3 arrive at about 4, 8 and 12
        /// s, and the window closes about 6 s later. Every journey closes after 60 s.
        /// </summary>
        private void Tick()
        {
            double elapsed = clock.Elapsed.TotalSeconds;
            if (preview)
                Wanted = Math.Min(3, (int)(elapsed / 4));
            if (Wanted > phase && elapsed - phaseStarted >= 4)
            {
                phase++;
                phaseStarted = elapsed;
                AccessibleDescription = titles[phase] + " " + lines[phase];
            }
            Invalidate();
            if ((phase == 3 && elapsed - phaseStarted > 6) || elapsed > 60)
                Dispose();
        }

        /// <summary>
        /// Creates and disposes a font and a brush on every call.
        /// </summary>
        private void TextAt(Graphics g, string text, float x, float y,
            float w, float h, float size, Color color, bool serif = false)
        {
            using (var font = new Font(serif ? "Georgia" : "Segoe UI", size))
            using (var brush = new SolidBrush(color))
                g.DrawString(text, font, brush,
                    new RectangleF(x, y, w, h));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            float width = ClientSize.Width;
            TextAt(g, preview
                ? "mio ✳   PRIVACY PREVIEW · NO REQUEST SENT"
                : "mio ✳   YOUR FIRST PROTECTED REWRITE",
                24, 20, width - 48, 20, 8, sage, false);
            TextAt(g, titles[phase], 24, 49, width - 48, 38, 19, cream, true);
            TextAt(g, phase == 0
                ? count + " detected detail" + (count == 1 ? "" : "s") +
                    " masked on this PC."
                : lines[phase], 24, 91, width - 48, 34, 9, cream, false);
            using (var path = new Pen(Color.FromArgb(85, sage), 1.5f))
            g.DrawBezier(path, 52, 189, width * .38f, 127,
                width * .62f, 251, width - 52, 189);
            using (var brush = new SolidBrush(Color.FromArgb(57, 80, 62)))
            {
                g.FillRectangle(brush, 18, 166, 54, 46);
                g.FillRectangle(brush, width - 72, 166, 54, 46);
            }
            TextAt(g, "YOU", 32, 181, 40, 20, 8, cream, false);
            TextAt(g, "AI", width - 56, 181, 40, 20, 8, cream, false);
            // fraction goes from 0 to 1 over the first 3.6 s of the current phase. Phase 1 moves
            // the badge from 12% to 90% of the path, phase 2 moves it back, and other phases leave
            // it at 12%. For example, phase 1 at 1.8 s gives progress .12 + .5 × .78 = .51, so x
            // is about 213 on a 420 px card.
            double fraction = reduced ? .5 :
                Math.Min(1, (clock.Elapsed.TotalSeconds - phaseStarted) / 3.6);
            double progress = phase == 0 || phase >= 3 ? .12 :
                phase == 2 ? .9 - fraction * .78 : .12 + fraction * .78;
            float x = 52 + (width - 104) * (float)progress;
            // The sine term lifts or lowers the badge by up to 22 px: progress .25 gives y = 167,
            // and progress .75 gives y = 211.
            float y = 189 + (float)Math.Sin(progress * Math.PI * 2) * -22;
            using (var brush = new SolidBrush(sage))
                g.FillRectangle(brush, x - 37, y - 17, 74, 34);
            TextAt(g, phase >= 3 ? "✓ restored" : "••• label",
                x - 29, y - 7, 70, 25, 8, forest, false);
            TextAt(g, "Detected details stay on your computer",
                24, 238, width - 48, 20, 8, sage, false);
            TextAt(g,
                "Detection can miss details. Remaining text is readable by Mio and Gemini.",
                24, 258, width - 48, 27, 7, sage, false);
        }

        /// <summary>
        /// Stops and disposes the UI timer, so Tick no longer fires on a disposed form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Stop();
                timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
