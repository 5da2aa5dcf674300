/*
 * Runs a tray-resident Windows form that rewrites text selected in other apps through a remote
 * service. Setup exchanges a one-time code for a token, which is stored encrypted for the Windows
 * user. A global shortcut (a registered hotkey, or a keyboard listener for the backtick) then
 * triggers Rewrite. Rewrite reads the focused selection through UI Automation, masks private
 * details, posts the text, reads the selection again to confirm it is unchanged, pastes the result
 * through the clipboard and synthetic keys, and finally puts the clipboard back. Around this sit
 * setup and practice panels, an instruction editor, local privacy tools, a selection hint popup
 * and a health timer, while shared flags such as busy, practiceBusy, recording, connecting and
 * checking keep these flows from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using System.Windows.Forms;
using Microsoft.Win32;

internal sealed class Mio : Form {
  /// <summary>
  /// Small borderless popup shown near the screen corner while text is selected. It only forwards
  /// its three button clicks to the callbacks CoachTick supplies; it holds no state of its own.
  /// </summary>
  sealed class CoachWindow : Form {
    /// <summary>
    /// The hint appears without taking focus, so the app whose selection it describes keeps its
    /// caret and selection.
    /// </summary>
    protected override bool ShowWithoutActivation { get { return true; } }
    protected override CreateParams CreateParams { get { var p = base.CreateParams; p.ExStyle |= 0x08000080; return p; }
    }
    protected override void WndProc(ref Message m) { if (m.Msg == 0x21) { m.Result = new IntPtr(3); return; } base.WndProc(ref m); }
    /// <summary>
    /// The three actions belong to the caller. This form never rewrites, saves or hides anything
    /// itself.
    /// </summary>
    public CoachWindow(string shortcut, Action rewrite, Action disable, Action dismiss) {
      Text = "Mio selection hint"; FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
      StartPosition = FormStartPosition.Manual; AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96, 96); ClientSize = new Size(380, 96);
      BackColor = Color.FromArgb(40, 64, 51);
      // ForeColor copies the window's BackColor, assigned just above, so the rewrite button shows
      // dark text on a light face. Moving the BackColor assignment below this line would change
      // the text color.
      var action = new Button { Text = "✳  Press " + shortcut + " to rewrite", AccessibleName = "Rewrite selected text with Mio", FlatStyle = FlatStyle.Flat,
        BackColor = Color.FromArgb(248, 247, 240), ForeColor = BackColor, Font = new Font("Segoe UI", 10, FontStyle.Bold), TabStop = false }; action.SetBounds(12, 12, 328, 36);
      action.Click += delegate { rewrite(); }; Controls.Add(action);
      var off = new Button { Text = "Don’t show again", FlatStyle = FlatStyle.Flat, ForeColor = Color.White, TabStop = false }; off.FlatAppearance.BorderSize = 0; off.SetBounds(12, 55, 156, 30);
      off.Click += delegate { disable(); }; Controls.Add(off);
      var close = new Button { Text = "×", AccessibleName = "Dismiss hint", FlatStyle = FlatStyle.Flat, ForeColor = Color.White, TabStop = false }; close.FlatAppearance.BorderSize = 0; close.SetBounds(344, 12, 30, 30);
      close.Click += delegate { dismiss(); }; Controls.Add(close); }
  }

  /// <summary>
  /// Ticks every 2 seconds on the UI thread. healthClock supplies the monotonic seconds that
  /// nextConnectionCheck and nextHookRefresh are compared against.
  /// </summary>
  readonly System.Windows.Forms.Timer healthTimer = new System.Windows.Forms.Timer { Interval = 2000 };
  readonly Stopwatch healthClock = Stopwatch.StartNew();
  /// <summary>
  /// Compared with the foreground window's process so that shortcuts pressed inside Mio's own
  /// windows are treated differently from those pressed in other apps.
  /// </summary>
  readonly int ownPid = Process.GetCurrentProcess().Id;
  MioRecovery recovery;
  double nextConnectionCheck, nextHookRefresh;
  bool connectionRetryNeeded;
  /// <summary>
  /// Rewrite captures a new value when it starts, and CancelRewrite bumps it. Any step that still
  /// holds an older value is stale; it must not report errors or reset busy.
  /// </summary>
  int rewriteGeneration;
  CancellationTokenSource rewriteCancellation;
  /// <summary>
  /// ReadSafeSelection sends each UI Automation read through this gate, with a 2500 ms limit and
  /// the rewrite's cancellation token.
  /// </summary>
  readonly MioWorkGate<Selection> selectionWork = new MioWorkGate<Selection>();
  [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
  /// <summary>
  /// If MioRecovery cannot be built, Mio keeps running without it and says so in the status text;
  /// recovery stays null and every later use is null-conditional.
  /// </summary>
  void StartHealth(int attempts) {
    try { recovery = new MioRecovery(attempts); } catch { status.Text = "Mio is ready. Automatic recovery could not start; reopen Mio if it closes."; }
    // The handler is async, so a tick can still be awaiting ValidateSetup when the next one fires.
    // The checking and connecting flags stop a second validation from starting.
    healthTimer.Tick += async delegate { recovery?.Beat(); double now = healthClock.Elapsed.TotalSeconds;
      // With the backtick listener, the hook is refreshed at most once every 30 seconds. When no
      // refresh is due, or when a hotkey is used, it registers again only if registration has been
      // lost. Nothing happens while recording, rewriting or practicing.
      if (token.Length > 0 && !recording && !busy && !practiceBusy) { if (physicalBacktick && now >= nextHookRefresh) { nextHookRefresh = now + 30.0; RearmBacktick(); } else if (!registered) Register(); }
      // nextConnectionCheck starts at 0, so the first eligible tick runs a check. After that,
      // checks are spaced at least 30 seconds apart, and a request is made only when the
      // connection is not yet confirmed or the last check failed for a reason other than
      // authentication.
      if (token.Length > 0 && !checking && !connecting && !busy && !practiceBusy && now >= nextConnectionCheck) { nextConnectionCheck = now + 30.0;
        if (!connectionValid || connectionRetryNeeded) await ValidateSetup(false); } };
    // SystemEvents events are static, so StopHealth must detach both handlers or they would keep
    // referring to this form.
    healthTimer.Start(); SystemEvents.PowerModeChanged += PowerChanged; SystemEvents.SessionEnding += SessionEnding;
  }
  /// <summary>
  /// Re-installs the backtick keyboard hook; the health timer calls it every 30 seconds.
  /// </summary>
  void RearmBacktick() {
    // Hotkey mode needs no re-arming. Without a listener yet, Register creates one. Otherwise the
    // listener's practice mode is synced before Refresh, and registered follows the listener's
    // Ready state.
    if (!physicalBacktick || token.Length == 0 || recording || quitting) return;
    if (keyboardListener == null) { Register(); return; }
    keyboardListener.Practice = practicePanel.Visible && !recording; keyboardListener.Refresh(); registered = keyboardListener.Ready;
  }
  /// <summary>
  /// Bumping the generation makes an in-flight Rewrite fail its next EnsureRewrite check, and its
  /// own finally then skips cleanup. For that reason this method resets busy and cancels the
  /// privacy journey itself.
  /// </summary>
  void CancelRewrite() { rewriteGeneration++; rewriteCancellation?.Cancel(); rewriteCancellation = null; busy = false; privacyJourney.Cancel(); }
  void StopHealth() {
    healthTimer.Stop(); healthTimer.Dispose(); SystemEvents.PowerModeChanged -= PowerChanged; SystemEvents.SessionEnding -= SessionEnding;
    // The timer is stopped before recovery is disposed, so no further Beat calls reach a disposed
    // recovery object.
    recovery?.Dispose(); CancelRewrite(); CancelPractice();
  }
  /// <summary>
  /// SystemEvents raises this off the UI thread, so the work is marshalled with BeginInvoke; if the
  /// handle is already gone, the call is dropped.
  /// </summary>
  void PowerChanged(object sender, PowerModeChangedEventArgs e) {
    if (IsDisposed || !IsHandleCreated) return;
    // Any power change cancels running rewrites and practice. On resume, the shortcut is
    // registered again, and zeroing nextConnectionCheck makes the next health tick validate the
    // connection.
    try { BeginInvoke((Action)delegate { if (IsDisposed) return; CancelRewrite(); CancelPractice(); if (e.Mode == PowerModes.Resume) { if (connectionValid) Register(); nextConnectionCheck = 0; } }); } catch { }
  }
  /// <summary>
  /// At session end only recovery is released, so the watchdog does not restart Mio while Windows
  /// logs off.
  /// </summary>
  void SessionEnding(object sender, SessionEndingEventArgs e) { recovery?.Dispose(); }
  /// <summary>
  /// Snapshot of one selection: the focused element, a cloned text range, its text and the
  /// foreground window at read time. Same compares all four parts.
  /// </summary>
  sealed class Selection { public AutomationElement Element; public TextPatternRange Range; public string Text; public IntPtr Window; }
  Task<Selection> ReadSafeSelection(Selection expected, CancellationToken cancellation) {
    // With no expected snapshot, the fresh read is returned as-is. With one, null is returned
    // unless the fresh read matches it exactly, so a selection that changed in the meantime is
    // treated as unreadable.
    return selectionWork.Run(() => { var c = ReadSelection(); return expected != null && !Same(expected, c) ? null : c; }, 2500, cancellation); }
  void EnsureRewrite(int generation, string account, CancellationToken cancellation) {
    // Throws OperationCanceledException when the generation, account token or cancellation no
    // longer match, or when Mio is quitting. Rewrite turns this into a single "stopped waiting"
    // notice, and only if its generation is still current.
    if (!MioReliabilityPolicy.Current(generation, rewriteGeneration, account, token, cancellation.IsCancellationRequested) || quitting || IsDisposed)
      throw new OperationCanceledException();
  }

  /// <summary>
  /// Per-user Run key; SetStartup writes the "Mio" value here and ConfigureStartup reads it back.
  /// </summary>
  const string StartupRegistry = @"Software\Microsoft\Windows\CurrentVersion\Run";
  // The service address; MIO_BASE_URL points Mio at another server, such as a local stand-in.
  internal static readonly string BaseUrl = Environment.GetEnvironmentVariable("MIO_BASE_URL") ?? "https://mio.quarenor.ai";
  /// <summary>
  /// Every local file lives in this folder: the token, the shortcut, private words, the onboarding
  /// marker, hint state, the startup choice and the installed executable.
  /// </summary>
  readonly string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mio");
  /// <summary>
  /// Redirects are not followed and cookies are off. Authentication is only the bearer header that
  /// Request adds, and a redirect response surfaces as an error in Request instead of being chased.
  /// </summary>
  readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(40) };
  readonly JavaScriptSerializer json = new JavaScriptSerializer();
  MioKeyboardThread keyboardListener;
  /// <summary>
  /// 0 or 1, changed only with Interlocked. It limits the keyboard listener's thread to one queued
  /// shortcut at a time.
  /// </summary>
  int pendingShortcut;
  readonly NotifyIcon tray = new NotifyIcon();
  readonly Label status = new Label();
  readonly TextBox code = new TextBox();
  readonly Label shortcutLabel = new Label();
  /// <summary>
  /// The defaults are the backtick key (0xC0) with no modifiers, handled by the listener. In
  /// shortcutMods, bit 1 is Alt, as ShortcutName reads it, alongside MOD_CONTROL and MOD_SHIFT.
  /// </summary>
  uint shortcutKey = 0xC0, shortcutMods = 0; bool physicalBacktick = true; bool recording;
  /// <summary>
  /// An empty token means not connected. lastRun stamps the last hotkey rewrite, which WndProc uses
  /// to ignore repeats within 500 ms.
  /// </summary>
  string usageTip = "Mio", token = ""; bool busy, quitting, registered; DateTime lastRun = DateTime.MinValue;
  readonly Color ink = Color.FromArgb(40, 64, 51);
  readonly Panel content = new Panel();
  readonly Label stepLabel = new Label();
  readonly Label heading = new Label();
  readonly Label intro = new Label();
  readonly Label planSummary = new Label();
  readonly Panel connectPanel = new Panel();
  readonly Panel readyPanel = new Panel();
  readonly Panel practicePanel = new Panel();
  readonly TextBox practiceText = new TextBox();
  readonly Label practiceHint = new Label();
  readonly Label practiceKey = new Label();
  Button practiceAction;
  /// <summary>
  /// practicePassed is set after a successful practice rewrite, and practiceKeyboard when that
  /// rewrite or a later press came from the shortcut key; CompletePractice requires both.
  /// forcePractice shows practice again even after onboarding was completed.
  /// </summary>
  bool practiceBusy, practicePassed, practiceKeyboard, forcePractice;
  int practiceGeneration;
  CancellationTokenSource practiceCancellation;
  readonly Button connectButton = new Button();
  readonly Button refreshButton = new Button();
  readonly string launchAction;
  MioInstance instance;
  readonly MioPrivacyJourney privacyJourney;
  /// <summary>
  /// fallbackVisible controls whether the manual connection code box is shown. connecting and
  /// checking mark Connect and ValidateSetup/RefreshPlan as in progress.
  /// </summary>
  bool connectionValid, checking, connecting, fallbackVisible;
  string installationNotice = "";
  ToolStripMenuItem shortcutMenu;
  /// <summary>
  /// Each entry is {title, description, instruction text}. ShowInstruction fills the editor with
  /// index 2 and highlights a preset only when the editor text equals that instruction exactly.
  /// </summary>
  readonly string[][] WritingPresets = {
    new[] { "Auto", "A tone that fits each message.", "Auto: Adapt the rewrite to the purpose and tone of the selected text. Use only clues in those words, not imagined surrounding conversations, recipients, or relationships. Keep casual messages natural, work messages clear and professional, and sensitive conversations calm and respectful. Do not force friendliness, enthusiasm, or formality. If context is unclear, make light edits and keep the original tone. Correct mistakes and improve clarity while preserving meaning, intent, emotion, language, facts, names, numbers, dates, uncertainty, and commitments. Do not add facts, promises, greetings, sign-offs, or explanations. Return only the revised text." },
    new[] { "Just fix it", "Fix mistakes. Keep it sounding like you.", "Correct spelling, grammar, and punctuation. Keep my meaning, wording, and natural voice wherever possible. Do not add facts, promises, or explanations. Return only the revised text." },
    new[] { "Make it friendly", "Warm and thoughtful, without overdoing it.", "Make my text warm, friendly, and clear. Use natural, conversational language. Correct mistakes, but avoid forced enthusiasm, extra apologies, and unnecessary exclamation marks. Keep my meaning and facts. Return only the revised text." },
    new[] { "Ready for work", "Clear, polite, and professional. No corporate speak.", "Rewrite my text for a work message. Be clear, polite, and professional using plain everyday words. Avoid corporate jargon and stiff phrasing. Keep my meaning, facts, and how certain I am. Do not add promises. Return only the revised text." },
    new[] { "Keep it short", "Get to the point. Keep what matters.", "Make my text concise and direct. Remove repetition and filler while preserving important facts, requests, dates, and important limits. Keep the original tone and do not invent details. Return only the revised text." },
    new[] { "Sound confident", "Be direct and respectful, without sounding harsh.", "Make my text clear, confident, and respectful. Remove unnecessary hesitant wording and apologies, but preserve genuine uncertainty, conditions, and limitations. Do not exaggerate, invent facts, or make new promises. Return only the revised text." },
    new[] { "Use simple words", "Plain language. Short sentences. Same meaning.", "Rewrite my text in simple, everyday language with short sentences. Explain difficult wording without changing the meaning or losing important details. Keep names, numbers, dates, and uncertainty accurate. Do not add new facts. Return only the revised text." }
  };
  Form instructionWindow;
  readonly System.Windows.Forms.Timer coachTimer = new System.Windows.Forms.Timer();
  MioCoachPolicy coachPolicy = new MioCoachPolicy();
  /// <summary>
  /// coachCandidate is the previous tick's read, coachVisible the selection the popup currently
  /// describes, and coachLastShown the last selection a popup was shown for, so the same selection
  /// is not offered twice.
  /// </summary>
  CoachWindow coachWindow; Selection coachCandidate; Selection coachVisible; Selection coachLastShown;
  bool coachPending; DateTime coachShownAt; ToolStripMenuItem[] coachModes;
  readonly CheckBox startupChoice = new CheckBox();
  bool updatingStartupChoice;

  /// <summary>
  /// Searches direct children only and returns the first match. AddButton sets Name to the caption,
  /// so buttons are found by their exact visible text.
  /// </summary>
  Control Named(Control parent, string name) { foreach (Control c in parent.Controls) if (c.Name == name) return c; return null; }
  /// <summary>
  /// A name that matches nothing is ignored, so a renamed caption silently stops being positioned.
  /// </summary>
  void Place(Control parent, string name, int x, int y, int width, int height = 46) { var c = Named(parent, name); if (c != null) c.SetBounds(x, y, width, height); }

  bool layingOut;
  /// <summary>
  /// Lays out the main window in 96-DPI units, then scales every top-level and panel child by
  /// the window's DPI/96 in one pass. Rerunning re-derives all bounds from constants, so scaling
  /// never compounds. Example: at 144 DPI, scale = 1.5 and a 46 px button becomes 69 px.
  /// </summary>
  void LayoutWritingDesk() {
    // The practiceAction check skips calls made during construction, before BuildPractice runs.
    // layingOut stops nested calls while bounds are being changed.
    if (layingOut || practiceAction == null) return;
    layingOut = true;
    try {
      // In Dpi scaling mode the current scale dimensions are the window's DPI.
      float scale = CurrentAutoScaleDimensions.Width / 96f;
      const int minimumWidth = 460;
      // Width is worked out in 96-DPI units. Example: a content client width of 1200 px at scale
      // 1.5 gives 800 - 64 = 736, which is not stacked (736 ≥ 650) and has column = (736 - 16) / 2
      // = 360.
      int width = Math.Max(minimumWidth, (int)(content.ClientSize.Width / scale) - 64);
      int left = 28; bool stacked = width < 650; int column = (width - 16) / 2;
      // Child locations in an auto-scrolling panel are offset by the scroll position, so the
      // scroll is set to zero before the constant positions are applied and restored at the end.
      var oldScroll = content.AutoScrollPosition;
      content.SuspendLayout(); content.AutoScrollPosition = Point.Empty;
      heading.SetBounds(left, 110, width, 62); intro.SetBounds(left, 180, width, 62);
      stepLabel.SetBounds(left, 82, width, 24); stepLabel.TextAlign = ContentAlignment.MiddleLeft; stepLabel.Font = new Font("Segoe UI", 10);
      connectPanel.SetBounds(left, 255, width, 320);
      Place(connectPanel, "Sign in with Google →", 0, 0, width, 52);
      Place(connectPanel, "Have a connection code?", 0, 66, width, 40);
      // The help label is found by the Name the constructor gave it, because its text is not
      // unique.
      foreach (Control c in connectPanel.Controls) if (c.Name == "connectionHelp") c.SetBounds(0, 120, width, 60);
      code.SetBounds(0, 194, Math.Max(200, width - 150), 34);
      connectButton.SetBounds(width - 138, 191, 138, 42);
      refreshButton.SetBounds(left, 590, Math.Min(width, 260), 42);
      readyPanel.SetBounds(left, 255, width, stacked ? 645 : 415);
      shortcutLabel.SetBounds(14, 12, width - 28, 44);
      Place(readyPanel, "Change shortcut…", 14, 65, Math.Min(240, column - 14)); Place(readyPanel, "Use backtick", column + 16, 65, Math.Min(200, column - 14));
      // Matches every Label in readyPanel apart from shortcutLabel; in this layout that is only
      // the usage hint.
      foreach (Control c in readyPanel.Controls) if (c is Label && c != shortcutLabel) c.SetBounds(14, 124, width - 28, 60);
      string[] actions = { "Start writing", "Try your shortcut →", "My instruction…", "My plan & rewrites…", "Prepare text for AI…", "Privacy protection…" };
      // The six actions form two columns or one stacked column. Example, i = 3: stacked gives x 0,
      // y 194 + 3×58 = 368 at full width; two columns give x column + 16, y 194 + 1×58 = 252.
      for (int i = 0; i < actions.Length; i++) { Place(readyPanel, actions[i], stacked ? 0 : (i % 2) * (column + 16), 194 + (stacked ? i : i / 2) * 58, stacked ? width : column, 48);
        var c = Named(readyPanel, actions[i]); if (c != null) c.TabIndex = i + 3; }
      startupChoice.SetBounds(0, stacked ? 554 : 374, width, 44);
      practicePanel.SetBounds(left, 255, width, stacked ? 510 : 390);
      practiceKey.SetBounds(0, 0, width, 44); practiceText.SetBounds(0, 62, width, 120); practiceHint.SetBounds(0, 198, width, 64);
      // Side by side, each of the three buttons is (width - 24) / 3 wide with 12-unit gaps;
      // stacked, they fall on rows 273, 329 and 385.
      practiceAction.SetBounds(0, 273, stacked ? width : (width - 24) / 3, 46); Place(practicePanel, "Change shortcut…", stacked ? 0 : (width - 24) / 3 + 12, stacked ? 329 : 273, stacked ? width : (width - 24) / 3); Place(practicePanel, "Skip for now", stacked ? 0 : 2 * ((width - 24) / 3 + 12), stacked ? 385 : 273, stacked ? width : (width - 24) / 3);
      // The remaining practice label, the after-practice tip, goes below the buttons at a height
      // that depends on stacking.
      foreach (Control c in practicePanel.Controls) if (c is Label && c != practiceKey && c != practiceHint) c.SetBounds(0, stacked ? 449 : 338, width, 54);
      // Footer content starts below whichever panel is visible; 640 is used on the connect screen.
      // Bottom is still in unscaled units here because scaling happens later.
      int after = practicePanel.Visible ? practicePanel.Bottom : readyPanel.Visible ? readyPanel.Bottom : 640;
      planSummary.SetBounds(left, after + 14, width, 38);
      status.SetBounds(left, after + 56, width, 64);
      Place(content, "Disconnect this computer", left, after + 130, stacked ? width : column, 40);
      Place(content, "Invite a friend…", stacked ? left : left + column + 16, after + (stacked ? 180 : 130), stacked ? width : column, 40);
      Place(content, "Help & support", left, after + (stacked ? 230 : 180), column, 42);
      Place(content, "Close window", left + column + 16, after + (stacked ? 230 : 180), column, 42);
      // The footer note has no Name, so it is found by the start of its text; rewording it would
      // break both this placement and the scaling test below.
      foreach (Control c in content.Controls) if (c is Label && c.Text.StartsWith("Mio keeps running")) c.SetBounds(left, after + (stacked ? 285 : 235), width, 48);
      int scrollHeight = after + (stacked ? 350 : 300);
      // Only the listed controls, plus panel children one level deep, are scaled; the logo picture
      // and the wordmark label keep the bounds they already have. Every value scaled here was just
      // set from constants, so repeated layouts do not compound.
      if (scale != 1) foreach (Control c in content.Controls)
        if (c == heading || c == intro || c == stepLabel || c == connectPanel || c == readyPanel || c == practicePanel || c == planSummary || c == status || c is Button || (c is Label && c.Text.StartsWith("Mio keeps running")))
          { c.SetBounds((int)(c.Left*scale), (int)(c.Top*scale), (int)(c.Width*scale), (int)(c.Height*scale));
            if (c == readyPanel || c == connectPanel || c == practicePanel) foreach (Control r in c.Controls) r.SetBounds((int)(r.Left*scale), (int)(r.Top*scale), (int)(r.Width*scale), (int)(r.Height*scale)); }
      // AutoScrollMinSize is in pixels, so it must be scaled by the same factor as the controls.
      content.AutoScrollMinSize = new Size(0, (int)(scrollHeight * scale));
      content.ResumeLayout();
      // AutoScrollPosition reads back as negative offsets but is set with positive ones, hence
      // Math.Abs.
      content.AutoScrollPosition = new Point(Math.Abs(oldScroll.X), Math.Abs(oldScroll.Y));
    } finally { layingOut = false; }
  }
  /// <summary>
  /// The button's Name is its full caption, including any ellipsis or arrow, and Named, Place and
  /// RenderPractice depend on it. The accessible name drops only a trailing ellipsis.
  /// </summary>
  Button AddButton(Control parent, string text, int x, int y, int w, int h, Action action, bool primary = false) {
    var b = new Button{Text=text,FlatStyle=FlatStyle.Flat,BackColor=primary?ink:Color.White,ForeColor=primary?Color.White:ink, Name=text};
    b.FlatAppearance.BorderColor=Color.FromArgb(190,204,180); b.FlatAppearance.BorderSize=primary?0:1;
    b.AccessibleName=text.TrimEnd('…');
    b.SetBounds(x,y,w,h); b.Click+=delegate { action(); }; parent.Controls.Add(b); return b;
  }
  /// <summary>
  /// Derives the texts and panel visibility from connectionValid, registered and token. Example:
  /// token present but not yet validated shows "Let’s get you ready." along with the connection
  /// check button.
  /// </summary>
  void RenderSetup() {
    bool ready = connectionValid;
    heading.Text = ready ? (registered ? "Your writing desk." : "Choose your shortcut.") : (token.Length>0?"Let’s get you ready.":"Make Mio yours.");
    intro.Text = ready ? (registered?"Your account is connected. Your shortcut is ready.":"Your account is connected. Choose an available shortcut below.") : (token.Length>0?"Check your connection below. Your saved settings are still here.":"Sign in once. Then make every rewrite your own.");
    stepLabel.Text = ready ? (registered?"✓ Connect    ✓ Shortcut    3 Try it":"✓ Connect    2 Shortcut    3 Try it") : "1 Connect    2 Shortcut    3 Try it";
    connectPanel.Visible = !ready; readyPanel.Visible = ready; code.Visible = !ready && fallbackVisible;
    connectButton.Visible = code.Visible; connectButton.Enabled=!connecting; refreshButton.Visible = !ready && token.Length>0; refreshButton.Enabled = !checking && !connecting;
    // Once onboarding is marked complete, and practice is not being forced, the step line drops
    // the "Try it" step.
    if (ready && registered && File.Exists(OnboardingPath) && !forcePractice)
      stepLabel.Text = "✓ Connected    ✓ Shortcut ready";
    planSummary.Visible = ready;
    // RenderPractice can hide readyPanel and show practice, so it runs before LayoutWritingDesk,
    // which reads panel visibility to place the footer.
    UpdateShortcutLabel(); RenderPractice(); LayoutWritingDesk();
    // Enter triggers the main action of whatever is showing: practice, Start writing, Connect, or
    // sign-in.
    AcceptButton = practicePanel.Visible ? practiceAction : (ready ? Named(readyPanel, "Start writing") as Button : code.Visible ? connectButton : Named(connectPanel, "Sign in with Google →") as Button);
  }
  /// <summary>
  /// Shows and activates the window even when it was started minimised and hidden from the taskbar
  /// in background mode. The setup is rendered again once the window shows, because panels and
  /// buttons read as hidden while their window is.
  /// </summary>
  void ShowSetup() { RenderSetup(); ShowInTaskbar = true; Show(); RenderSetup(); WindowState = FormWindowState.Normal; Activate(); BringToFront(); }
  /// <summary>
  /// Only hides the window; Mio keeps running in the tray, and recording or practice are cancelled
  /// so no key handling is left half-finished.
  /// </summary>
  void CloseWindow() { CancelRecording(); CancelPractice(); Hide(); }
  /// <summary>
  /// RecordShortcut disabled the shortcut, so cancelling must register it again with the unchanged
  /// stored key.
  /// </summary>
  void CancelRecording() { if (recording) { recording=false; Register(); UpdateShortcutLabel(); } }
  void StartWriting() {
    if (recording) { status.Text="Choose a shortcut first, or press Escape to cancel."; return; }
    // Setup is shown again instead of hiding while there is no working connection or shortcut.
    if (!connectionValid || !registered) { ShowSetup(); return; }
    Hide(); Notify("Mio is ready beside your clock. Select text and press "+ShortcutName+".");
  }
  void TryWriting() {
    if (!connectionValid || !registered) { ShowSetup(); return; }
    CancelRecording();
    try {
      // A uniquely named temp file holds the practice sentence, written without a byte-order mark,
      // and is opened in Notepad. If anything fails, the user is told how to try it by hand.
      string p = Path.Combine(Path.GetTempPath(), "Mio practice " + Guid.NewGuid().ToString("N") + ".txt");
      File.WriteAllText(p, "hey could you send me them notes when you has a moment", new UTF8Encoding(false));
      Process.Start(new ProcessStartInfo("notepad.exe", "\""+p+"\"") { UseShellExecute=true });
      Hide();
    } catch { Notify("Open Notepad, type a sentence, select it, and press "+ShortcutName+"."); }
  }
  /// <summary>
  /// The payload comes from the launch argument or from a later instance. "background" does nothing
  /// here; every other recognised action first shows the window.
  /// </summary>
  async Task HandleLaunch(string payload) {
    string action, value;
    if (!MioLink.TryParse(payload, out action, out value)) return;
    if (action == "background") return;
    ShowSetup();
    if (action=="instruction") { ShowInstruction(); return; }
    if (action=="connect") {
      if (connecting || busy || practiceBusy) { status.Text="Mio is finishing something. Open the connection link again in a moment."; return; }
      // Already connected: the user must confirm before the token is replaced by the one from the
      // link.
      if (token.Length>0 && MessageBox.Show(this,"Connect this computer to the account you just signed in with? Your existing instruction stays saved in its account.","Connect Mio",MessageBoxButtons.OKCancel)!=DialogResult.OK) return;
      // The link's code is put into the code box because Connect reads and validates only that
      // box.
      fallbackVisible=true; code.Text=value; await Connect();
    }
  }
  void UpdatePlan(Dictionary<string, object> d) {
    // Needs the keys plan, resetsAt, remaining and limit; a missing key throws to the caller.
    // Example: Free with 3 of 5 left shows "Mio Free · 3 / 5 left today · Refreshes" followed by
    // the local time.
    bool pro = Convert.ToString(d["plan"])=="pro";
    string reset = DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(d["resetsAt"])).LocalDateTime.ToString("g");
    planSummary.Text = (pro?"Mio Pro":"Mio Free")+" · "+d["remaining"]+" / "+d["limit"]+" left "+(pro?"this month":"today")+" · Refreshes "+reset + (d.ContainsKey("referralRemaining") && Convert.ToInt32(d["referralRemaining"])>0 ? " · +"+d["referralRemaining"]+" referral rewrites" : "");
  }
  async Task RefreshPlan() {
    // Uses the checking flag that ValidateSetup also uses, so a plan refresh never overlaps a
    // connection check.
    if (checking||token.Length==0) return; checking=true;
    try { var plan = await Request(new { action = "status" }, true); if (!IsDisposed) UpdatePlan(plan); }
    catch { if (!IsDisposed) planSummary.Text = "Your plan is available in My plan & rewrites."; }
    finally { checking=false; }
  }
  /// <summary>
  /// Builds one instruction window and reuses it; closing only hides it. account captures the token
  /// at creation, so load and save refuse to act once this computer is connected to another
  /// account.
  /// </summary>
  async void ShowInstruction() {
    if (token.Length == 0) { status.Text="Connect your account first, then choose My instruction."; ShowSetup(); return; }
    if (instructionWindow != null && !instructionWindow.IsDisposed) { instructionWindow.Show(); instructionWindow.Activate(); return; }
    string account=token;
    // Size is capped to the screen's working area, while AutoScrollMinSize keeps the fixed 900×650
    // layout reachable by scrolling on small screens.
    var form = new Form { Text = "My instruction · Mio", ClientSize = new Size(Math.Min(900,Screen.FromControl(this).WorkingArea.Width-50),Math.Min(650,Screen.FromControl(this).WorkingArea.Height-80)), MinimumSize = new Size(560,420), AutoScroll=true, AutoScrollMinSize=new Size(900,650), StartPosition = FormStartPosition.CenterScreen, BackColor = Color.FromArgb(248,247,243), Font = new Font("Segoe UI",10), Icon = Icon, AutoScaleMode=AutoScaleMode.Dpi };
    instructionWindow = form;
    var h = new Label(); h.Text="Your words. Your way."; h.Font=new Font("Georgia",28); h.ForeColor=ink; h.SetBounds(28,24,830,55); form.Controls.Add(h);
    var s = new Label(); s.Text="Let Auto find the right tone. Or choose a style and make it your own."; s.ForeColor=ink; s.SetBounds(30,88,830,30); form.Controls.Add(s);
    var promptHeading = new Label(); promptHeading.Text="01  START WITH A FAVORITE"; promptHeading.ForeColor=ink; promptHeading.SetBounds(30,142,330,26); form.Controls.Add(promptHeading);
    var instructionHeading = new Label(); instructionHeading.Text="02  TELL MIO WHAT TO DO"; instructionHeading.ForeColor=ink; instructionHeading.SetBounds(407,142,450,26); form.Controls.Add(instructionHeading);
    var editor = new TextBox(); editor.Multiline=true; editor.AcceptsReturn=true; editor.ScrollBars=ScrollBars.Vertical; editor.Font=new Font("Segoe UI",12); editor.MaxLength=1000; editor.AccessibleName="Your writing instruction"; editor.Anchor=AnchorStyles.Top|AnchorStyles.Left; editor.SetBounds(407,181,461,222); form.Controls.Add(editor);
    var guide = new Label(); guide.ForeColor=ink; guide.SetBounds(407,415,461,48); form.Controls.Add(guide);
    var count = new Label(); count.ForeColor=ink; count.SetBounds(407,469,450,26); form.Controls.Add(count);
    var save = new Button{Text="Save my instruction",BackColor=ink,ForeColor=Color.White,FlatStyle=FlatStyle.Flat}; save.SetBounds(407,511,290,46); form.Controls.Add(save);
    var reload = new Button{Text="Reload",FlatStyle=FlatStyle.Flat}; reload.SetBounds(731,511,137,46); form.Controls.Add(reload);
    var message=new Label{Text="Loading your saved instruction…",ForeColor=ink}; message.SetBounds(407,575,461,65); form.Controls.Add(message);
    var hint=new Label{Text="Save once. Your next rewrite uses it.\nChange it here whenever you like.",ForeColor=ink}; hint.SetBounds(30,586,350,54); form.Controls.Add(hint);
    // loaded is set after the first successful load, pending during any request, and saved holds
    // the server's trimmed copy used to detect unsaved edits.
    var buttons = new List<Button>(); bool loaded=false,pending=false; string saved="";
    Action refresh = delegate {
      if (form.IsDisposed) return; count.Text=editor.Text.Length+" / 1,000";
      // Save is enabled only for a loaded, idle, non-blank editor of at most 1000 characters whose
      // trimmed text differs from saved. Example: saved "Be brief" with the editor holding "Be
      // brief " keeps Save disabled, and the button reads "✓ Saved for you".
      save.Enabled=loaded&&!pending&&editor.Text.Trim().Length>0&&editor.Text.Length<=1000&&editor.Text.Trim()!=saved;
      save.Text=pending?"Please wait…":(loaded&&editor.Text.Trim()==saved?"✓ Saved for you":"Save my instruction");
      editor.ReadOnly=!loaded||pending; reload.Enabled=!pending;
      // Auto is recognised by the word "auto" in any case; the presets need an exact, untrimmed
      // match. No match gives -1, which the guide treats as non-Auto and which is then mapped to
      // the "Write your own" button index.
      int selected = editor.Text.Trim().Equals("auto", StringComparison.OrdinalIgnoreCase) ? 0 : Array.FindIndex(WritingPresets, p => p[2]==editor.Text);
      guide.Text = selected == 0 ? "Auto uses only your selected words, not the rest of a chat. If context is unclear, it makes light edits. You can edit its instruction above." : "Mio uses this saved instruction for each selection. Choose Auto to let the tone adapt to each message.";
      if (selected<0) selected=WritingPresets.Length;
      for(int i=0;i<buttons.Count;i++){buttons[i].Enabled=loaded&&!pending;buttons[i].BackColor=i==selected?Color.FromArgb(221,234,222):Color.White;}
    };
    // Runs Length + 1 times: one button per preset, plus a final "Write your own" button that
    // clears the editor.
    for(int i=0;i<=WritingPresets.Length;i++){
      // A copy of i for the click handler, so each button keeps its own index.
      int index=i;
      var b=new Button{Text=i==WritingPresets.Length?"＋  Write your own":WritingPresets[i][0]+"\n"+WritingPresets[i][1],TextAlign=ContentAlignment.MiddleLeft,FlatStyle=FlatStyle.Flat,ForeColor=ink};
      b.SetBounds(30,181+i*49,346,45);
      form.Controls.Add(b); buttons.Add(b);
      b.Click += delegate { editor.Text = index<WritingPresets.Length?WritingPresets[index][2]:""; message.Text="Not saved yet. Choose Save when you’re happy."; refresh(); editor.Focus(); };
    }
    // Loading also sets editor.Text, but pending is true at that moment, so the loading message is
    // kept.
    editor.TextChanged += delegate { if(!pending) message.Text="Not saved yet. Your previous instruction stays active until you save."; refresh(); };
    // Returns at once if a request is already pending. A changed account token fails before any
    // request is sent.
    Func<Task> load = async delegate {
      if (pending) return; pending=true; message.Text="Loading your saved instruction…"; refresh();
      try {
        if (token!=account) throw new Exception("Your account changed. Close this window and reopen My instruction.");
        var d=await Request(new { action="instruction" },true); if(form.IsDisposed) return;
        saved=Convert.ToString(d["instruction"]); editor.Text=saved; loaded=true; message.Text="Your connected computers use this instruction.";
      } catch(Exception exception){ if(!form.IsDisposed) message.Text=exception.Message+" Choose Reload to try again."; }
      finally{ pending=false; refresh(); }
    };
    reload.Click += async delegate {
      // Reloading over unsaved edits asks first; cancelling keeps the edits.
      if (loaded && editor.Text.Trim()!=saved && MessageBox.Show(form,"Discard your unsaved changes and reload the saved instruction?","Mio",MessageBoxButtons.OKCancel)!=DialogResult.OK) return;
      await load();
    };
    save.Click += async delegate {
      if (pending||!loaded) return;
      // The trimmed text is sent, while the 1000 limit applies to the untrimmed length, matching
      // MaxLength.
      string text=editor.Text.Trim(); if(text.Length==0||editor.Text.Length>1000) return;
      pending=true; message.Text="Saving…"; refresh();
      try {
        if (token!=account) throw new Exception("Your account changed. Close this window and reopen My instruction.");
        var d=await Request(new { action="save_instruction", instruction=text },true); if(form.IsDisposed) return;
        // The server must return saved = true. The editor then takes the server's stored version,
        // so saved and the editor agree and Save turns off.
        if(!d.ContainsKey("saved")||!Convert.ToBoolean(d["saved"])) throw new Exception("Couldn’t confirm the save. Try again.");
        saved = Convert.ToString(d["instruction"]); editor.Text = saved; message.Text="✓ Saved. Mio will use this whenever you press your shortcut.";
      } catch(Exception exception){ if(!form.IsDisposed) message.Text="Not saved. "+exception.Message; }
      finally { pending=false; refresh(); }
    };
    // Closing only hides the window so its state survives. It is really closed only while Mio is
    // quitting or Windows is shutting down.
    form.FormClosing += delegate(object sender, FormClosingEventArgs e){ if(!quitting&&e.CloseReason!=CloseReason.WindowsShutDown){ e.Cancel=true; form.Hide(); }};
    refresh();
    form.ClientSize = new Size(Math.Min(900,Screen.FromControl(this).WorkingArea.Width-50),Math.Min(650,Screen.FromControl(this).WorkingArea.Height-80));
    form.Show(this);
    // Loading starts after the window shows, so the user first sees the loading message with the
    // editor read-only.
    await load();
  }
  /// <summary>
  /// True when the foreground window belongs to this process, which sends shortcuts in Mio's own
  /// windows to practice instead of a rewrite.
  /// </summary>
  bool OwnWindowIsActive() { uint pid; GetWindowThreadProcessId(GetForegroundWindow(), out pid); return (int)pid == ownPid; }
  string ShortcutPath { get { return Path.Combine(dir,"shortcut.txt"); } }
  string TokenPath { get { return Path.Combine(dir,"session.dat"); } }

  void Open(string url) { try { Process.Start(new ProcessStartInfo(url){UseShellExecute=true}); } catch { MessageBox.Show("Open " + url + " in your browser.","Mio"); } }
  /// <summary>
  /// Clears both mechanisms, so switching between hotkey and backtick never leaves both active.
  /// </summary>
  void DisableShortcut() { UnregisterHotKey(Handle,1); keyboardListener?.Enable(false); registered=false; }
  const uint MOD_CONTROL=0x2, MOD_SHIFT=0x4;
  string ShortcutName { get { if(physicalBacktick) return "Backtick `";
    // Modifiers are listed in Ctrl, Alt, Shift order. Example: mods 3 (Alt bit 1 plus MOD_CONTROL
    // 2) with key M gives "Ctrl + Alt + M".
    return ((shortcutMods&MOD_CONTROL)!=0?"Ctrl + ":"")+((shortcutMods&1)!=0?"Alt + ":"")+((shortcutMods&MOD_SHIFT)!=0?"Shift + ":"")+new KeysConverter().ConvertToString((Keys)shortcutKey); } }
  void UpdateShortcutLabel() { shortcutLabel.Text=recording?"Press a shortcut. Escape cancels.":"Your shortcut: "+ShortcutName; if(shortcutMenu!=null) shortcutMenu.Text="Select text, then press "+ShortcutName; }
  void LoadShortcut() {
    try {
      string config=Path.Combine(dir,"shortcut.json");
      // shortcut.json takes priority. Its values are used only when key is 1..0xFE and mods is at
      // most 7; otherwise, or on any read error, the defaults stay. An older shortcut.txt holding
      // "ctrl-alt-m" maps to Ctrl+Alt+M.
      if(File.Exists(config)){ var data=json.Deserialize<Dictionary<string,object>>(File.ReadAllText(config)); uint key=Convert.ToUInt32(data["key"]), mods=Convert.ToUInt32(data["mods"]); if(key>0&&key<=0xFE&&mods<=7){shortcutKey=key;shortcutMods=mods; physicalBacktick=Convert.ToBoolean(data["backtick"]);}}
      else if(File.Exists(ShortcutPath) && File.ReadAllText(ShortcutPath).Trim()=="ctrl-alt-m"){shortcutKey=(uint)Keys.M;shortcutMods=3;physicalBacktick=false;}
    } catch {}
  }
  /// <summary>
  /// The current shortcut is disabled first, so the user's next key press reaches ProcessCmdKey
  /// instead of triggering a rewrite.
  /// </summary>
  void RecordShortcut() { if(busy||practiceBusy||!connectionValid) return; ShowSetup(); recording=true; DisableShortcut(); UpdateShortcutLabel(); RenderPractice(); status.Text="Press a key or key combination. Escape cancels."; Activate(); }
  protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
    // Outside recording, the only interception is the practice shortcut.
    if (!recording) { if (HandlePracticeKey(keyData)) return true; return base.ProcessCmdKey(ref msg, keyData); }
    Keys code = keyData & Keys.KeyCode;
    if (code == Keys.Escape) { recording=false; Register(); UpdateShortcutLabel(); RenderPractice(); return true; }
    // A bare Ctrl, Shift or Alt is swallowed, so the user can go on to press the rest of a
    // combination.
    if (code == Keys.ControlKey || code == Keys.ShiftKey || code == Keys.Menu) return true;
    uint mods = (keyData.HasFlag(Keys.Control)?MOD_CONTROL:0)|(keyData.HasFlag(Keys.Alt)?1u:0u)|(keyData.HasFlag(Keys.Shift)?MOD_SHIFT:0);
    // Windows-key combinations are refused, whether the key itself was pressed or is being held.
    bool windowsDown = code == Keys.LWin || code == Keys.RWin || (GetAsyncKeyState(0x5B) < 0 || GetAsyncKeyState(0x5C) < 0);
    // Refuses keys needed for ordinary editing, the Alt+F4 pair and the Ctrl
    // copy/paste/cut/undo/select-all combinations, and keeps recording active.
    if(windowsDown || code == Keys.Tab || code == Keys.Return || code == Keys.Back || code == Keys.Delete || code == Keys.Space || (mods==1 && code==Keys.F4) || (mods==MOD_CONTROL && (code==Keys.C||code==Keys.V||code==Keys.X||code==Keys.Z||code==Keys.A))){status.Text="That key is used for everyday editing. Choose another.";return true;}
    // Only an unmodified Oemtilde becomes the backtick listener; with modifiers, the same key is a
    // normal registered hotkey.
    SetShortcut((uint)code, mods, code == Keys.Oemtilde && mods==0); return true;
  }
  /// <summary>
  /// Availability is tested by registering under id 2 and releasing it straight away. If that
  /// fails, Register restores the still-stored previous shortcut.
  /// </summary>
  void SetShortcut(uint key, uint mods, bool backtick){
    if(busy) return;
    uint oldKey=shortcutKey, oldMods=shortcutMods; bool oldBacktick=physicalBacktick;
    recording=false; DisableShortcut();
    if(!backtick){ if(RegisterHotKey(Handle,2,0x4000|mods,key)) UnregisterHotKey(Handle,2); else { Register(); status.Text="That shortcut is already in use. Click Change and choose another."; UpdateShortcutLabel(); return; }}
    shortcutKey=key; shortcutMods=mods; physicalBacktick=backtick; Register();
    // The rollback applies only with a token, because without one Register never sets registered
    // and every change would otherwise be undone.
    if(token.Length>0 && !registered){ shortcutKey=oldKey; shortcutMods=oldMods; physicalBacktick=oldBacktick; Register(); status.Text="Couldn’t enable that shortcut. Your previous choice is still active."; UpdateShortcutLabel(); return; }
    // Only a shortcut that registered is persisted; a write failure keeps it for this session and
    // says so.
    try { Directory.CreateDirectory(dir); File.WriteAllText(Path.Combine(dir,"shortcut.json"), json.Serialize(new{key=shortcutKey,mods=shortcutMods,backtick=physicalBacktick})); status.Text="✓ Shortcut saved: "+ShortcutName+(token.Length==0?". Connect your account above.":". You’re ready.");}catch{status.Text="Shortcut changed, but Windows couldn’t save it for next time.";}
    UpdateShortcutLabel(); RenderSetup();
  }
  /// <summary>
  /// Always clears the previous registration first. Without a token nothing is enabled. Hotkeys use
  /// id 1; the backtick listener is created once, with this process id, handle and QueueShortcut,
  /// and is then only re-enabled.
  /// </summary>
  void Register() {
    DisableShortcut();
    if(string.IsNullOrEmpty(token)){status.Text="Connect your account to enable Mio.";return;}
    if(!physicalBacktick){registered=RegisterHotKey(Handle,1,0x4000|shortcutMods,shortcutKey);} else { if(keyboardListener==null) keyboardListener=new MioKeyboardThread((uint)ownPid,Handle,QueueShortcut); keyboardListener.Enable(true); registered=keyboardListener.Ready; }
    status.Text=registered?"✓ Connected. Your shortcut is "+ShortcutName+".":"That shortcut is unavailable. Click Change to choose another.";
  }
  protected override void WndProc(ref Message m) {
    // Hotkey id 1 from Register. In Mio's own focused window with practice showing, it runs
    // keyboard practice. In another app, it rewrites, unless busy or within 500 ms of the last
    // hotkey rewrite. BeginInvoke moves the async work out of message handling.
    if (m.Msg == 0x0312 && m.WParam.ToInt32()==1) {
      if (OwnWindowIsActive() && ContainsFocus && practicePanel.Visible && !recording) BeginInvoke((Action)async delegate { await RunPractice(true); });
      else if(!OwnWindowIsActive() && registered && !busy && (DateTime.UtcNow-lastRun).TotalMilliseconds>500){lastRun=DateTime.UtcNow; BeginInvoke((Action)async delegate { await Rewrite(); });}
      return;
    }
    base.WndProc(ref m);
  }
  /// <summary>
  /// Called from the keyboard listener's thread. Only one shortcut may be queued
  /// at a time; others are dropped, not queued.
  /// </summary>
  void QueueShortcut(bool practice, IntPtr target, long when) {
    // If a shortcut is already queued, this one is dropped.
    if (Interlocked.CompareExchange(ref pendingShortcut, 1, 0) != 0) return;
    try { BeginInvoke((Action)delegate { try {
      // The press is ignored if the foreground window changed since the key event or if it is 0.75
      // s old or more. Example: when taken 1.0 s before this runs gives (ticks / Frequency) = 1.0,
      // so it is dropped.
      if (IsDisposed || quitting || GetForegroundWindow() != target || (Stopwatch.GetTimestamp()-when)/(double)Stopwatch.Frequency >= 0.75) return;
      if (practice) RunPractice(true); else Rewrite(); } finally { Interlocked.Exchange(ref pendingShortcut,0); } }); }
    catch { Interlocked.Exchange(ref pendingShortcut,0); } }
  sealed class AuthenticationRequiredException : Exception { internal AuthenticationRequiredException() : base("Connect again to keep using Mio.") {} }
  sealed class AllowanceExhaustedException : Exception { public AllowanceExhaustedException(string message) : base(message) {} }
  /// <summary>
  /// Posts JSON to the desktop endpoint. The body object is serialised and read back as a
  /// dictionary so "platform" can be added. The token is captured before sending, and an
  /// authenticated reply that arrives after the account changed is rejected.
  /// </summary>
  async Task<Dictionary<string,object>> Request(object body, bool auth, CancellationToken cancellation = default(CancellationToken)) {
    string requestToken = token;
    using(var req=new HttpRequestMessage(HttpMethod.Post,BaseUrl+"/api/desktop")){
      var data=json.Deserialize<Dictionary<string,object>>(json.Serialize(body));
      data["platform"]="windows";
      req.Content=new StringContent(json.Serialize(data),Encoding.UTF8,"application/json"); if(auth) req.Headers.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",requestToken);
      using(var response=await http.SendAsync(req,cancellation)){
      string text=await response.Content.ReadAsStringAsync(); if(auth && token!=requestToken) throw new Exception("Your account changed. Please try again.");
      Dictionary<string,object> result;
      // The body is parsed before the status is checked, so any reply that is not a JSON object,
      // even an error status, becomes the "Couldn’t reach Mio" message.
      try{ result=json.Deserialize<Dictionary<string,object>>(text); } catch { throw new Exception("Couldn’t reach Mio. Check your connection and try again."); }
      if(result==null) throw new Exception("Mio returned no response. Please try again.");
      // Status 402 with code allowance_exhausted raises its own exception, so callers can open the
      // pricing page instead of showing a plain error.
      if(response.StatusCode==HttpStatusCode.PaymentRequired && result.ContainsKey("code") && Convert.ToString(result["code"])=="allowance_exhausted") throw new AllowanceExhaustedException(Convert.ToString(result["error"]));
      // A 401 on an authenticated call marks the connection invalid, shows the code box and raises
      // AuthenticationRequiredException. Any other failure uses the server's "error" text when
      // present.
      if((response.StatusCode==HttpStatusCode.Unauthorized)&&auth){connectionValid=false;fallbackVisible=true;RenderSetup();status.Text="Connect again to keep using Mio.";throw new AuthenticationRequiredException();} if(!response.IsSuccessStatusCode) throw new Exception(result.ContainsKey("error")?Convert.ToString(result["error"]):"Mio couldn’t finish. Try again."); return result;
    } } }
  /// <summary>
  /// Shows usage in a dialog; Yes opens the pricing page. Errors go to Notify.
  /// </summary>
  async Task ShowPlan() {
    if(token.Length==0){ShowSetup();return;}
    try { var d=await Request(new{action="status"},true); UpdatePlan(d); bool pro=Convert.ToString(d["plan"])=="pro";
      string reset=DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(d["resetsAt"])).LocalDateTime.ToString("g");
      string body=Convert.ToString(d["remaining"])+" of "+Convert.ToString(d["limit"])+" rewrites left "+(pro?"this month":"today")+".\nRefreshes "+reset+".\n\n"+(pro?"Manage your plan on the Mio website?":"20 to start, then 5 free every day. Get 1,000 a month with Pro.\n\nSee Mio Pro?");
      if(d.ContainsKey("referralRemaining") && Convert.ToInt32(d["referralRemaining"])>0) body+="\n\nPlus "+d["referralRemaining"]+" referral rewrites, used after your plan allowance. Next expiry "+DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(d["referralExpiresAt"])).LocalDateTime.ToString("d")+".";
      if(d.ContainsKey("rewritesCreated") && Convert.ToInt32(d["rewritesCreated"])>0) body+="\n\n"+d["rewritesCreated"]+" rewrites created across "+d["activeDays"]+" active days since tracking began.";
      if(MessageBox.Show(body,pro?"Mio Pro":"Mio Free",MessageBoxButtons.YesNo,MessageBoxIcon.Information)==DialogResult.Yes) Open(BaseUrl+"/pricing"); }
    catch(Exception e){Notify(e.Message);}
  }
  string promptedAccount="";
  /// <summary>
  /// Asks at most once per account per session, only after the server reports at least 5 rewrites,
  /// and only if the token is unchanged. Failures are ignored.
  /// </summary>
  async Task OfferInvite(Dictionary<string,object> data, string account) {
    if(token!=account||promptedAccount==account||!data.ContainsKey("rewritesCreated")||Convert.ToInt32(data["rewritesCreated"])<5) return;
    try { var invite=await Request(new{action="invite_prompt"},true); if(token!=account) return; promptedAccount=account;
      // inviteBalloon makes the next balloon click open InviteFriend; closing the balloon clears
      // it.
      if(invite.ContainsKey("show")&&Convert.ToBoolean(invite["show"])) { inviteBalloon=true; tray.ShowBalloonTip(10000,"Know someone who’d love Mio?","You both get 50 bonus rewrites after they connect and complete 5 rewrites. Click to invite a friend.",ToolTipIcon.Info); }}
    catch {}
  }
  bool inviteBalloon;
  /// <summary>
  /// The share link is rejected unless it matches the expected pattern exactly, ending in a
  /// 32-character lowercase hex ref. The user must confirm before anything is copied, and the copy
  /// report to the server is best-effort.
  /// </summary>
  async Task InviteFriend() {
    inviteBalloon=false;
    if(token.Length==0){ShowSetup();return;}
    try {
      var invite=await Request(new{action="invite"},true); string link=Convert.ToString(invite["shareUrl"]);
      if(!System.Text.RegularExpressions.Regex.IsMatch(link,"\\Ahttps://mio\\.quarenor\\.ai/\\?ref=[a-f0-9]{32}\\z")) throw new Exception("Couldn’t prepare your invite. Try again.");
      string terms=invite.ContainsKey("terms")?Convert.ToString(invite["terms"]):"You both get 50 bonus rewrites after your friend connects and completes 5 rewrites. Bonuses last 30 days; up to 250 per calendar month.";
      if(MessageBox.Show(terms+"\n\nYour drafts stay private. Copy your invitation?","Invite a friend",MessageBoxButtons.YesNo,MessageBoxIcon.Information)!=DialogResult.Yes) return;
      Clipboard.SetText(invite.ContainsKey("shareText")?Convert.ToString(invite["shareText"]):link); Notify("Invitation copied. Share it wherever you like.");
      try{ await Request(new{action="invite_copied"},true); }catch{}
    }catch(Exception e){Notify(e.Message);}
  }
  /// <summary>
  /// The code, and the token received for it, must both pass MioLink.IsCode. The token is stored
  /// with DPAPI for the current user. connectionValid stays false until ValidateSetup confirms it,
  /// and the instruction window is closed because it belongs to the previous account.
  /// </summary>
  async Task Connect(){
    if(busy||connecting) return;
    string value=code.Text.Trim(); if(!MioLink.IsCode(value)){status.Text="Paste the complete one-time code from the website.";return;}
    connecting=true; RenderSetup();
    try{
      status.Text="Connecting…";
      var d=await Request(new{action="exchange",code=value},false); string received=Convert.ToString(d["token"]); if(!MioLink.IsCode(received)) throw new Exception("Couldn’t confirm your connection. Please try again.");
      Directory.CreateDirectory(dir); File.WriteAllBytes(TokenPath,ProtectedData.Protect(Encoding.UTF8.GetBytes(received),null,DataProtectionScope.CurrentUser));
      token=received; connectionValid=false; CloseInstruction(); code.Clear(); fallbackVisible=false; await ValidateSetup(true);
    }catch(Exception e){status.Text=e.Message;}
    finally{connecting=false; RenderSetup();}
  }
  /// <summary>
  /// A successful status call confirms the connection and registers the shortcut. On failure, only
  /// errors other than authentication ask the health timer to retry. If
  /// MioReliabilityPolicy.KeepShortcut agrees, the connection stays marked valid; otherwise it is
  /// marked invalid, the code box is shown, and the shortcut stays registered only while a token
  /// exists.
  /// </summary>
  async Task ValidateSetup(bool announce=false){
    if(checking) return;
    bool wasConnected=connectionValid;
    checking=true; RenderSetup(); status.Text="Checking your connection…";
    try {
      var d=await Request(new{action="status"},true); connectionValid=true; connectionRetryNeeded=false; Register(); UpdatePlan(d);
      // Connected but with the shortcut unavailable: the ready panel stays visible so another key
      // can be chosen; the finally still runs.
      if(!registered){ status.Text="Choose another shortcut. This one isn’t available.";connectionValid=true;readyPanel.Visible=true;connectPanel.Visible=false;return;}
      status.Text="✓ Connected. Try your shortcut below. "+installationNotice;
      if(announce) tray.ShowBalloonTip(4000,"Mio is ready","Select text and press "+ShortcutName+".",ToolTipIcon.Info);
    } catch(Exception e){ connectionRetryNeeded=!(e is AuthenticationRequiredException); if(MioReliabilityPolicy.KeepShortcut(wasConnected,token.Length>0,e is AuthenticationRequiredException)){connectionValid=true;status.Text="Mio is waiting for the connection. Your shortcut and settings are kept; we’ll check again automatically.";}else{connectionValid=false;if(token.Length>0)Register();else DisableShortcut();fallbackVisible=true;status.Text="Connection not ready: "+e.Message;}}
    finally { checking=false; RenderSetup(); if(connectionValid&&!registered){readyPanel.Visible=true;connectPanel.Visible=false;} }
  }
  /// <summary>
  /// Disposes instead of closing, because its FormClosing handler would only hide it. The next
  /// ShowInstruction then builds a fresh window.
  /// </summary>
  void CloseInstruction(){ if(instructionWindow!=null){instructionWindow.Dispose();instructionWindow=null;} }
  /// <summary>
  /// Revokes on the server first. Local state is cleared only when that succeeds or the server
  /// says the token is already revoked, so a failed revoke leaves this computer connected.
  /// </summary>
  async Task Disconnect(){
    // Invite state is reset even when the guard below returns.
    inviteBalloon=false;promptedAccount="";
    if(busy||practiceBusy||connecting) return;
    // An authentication error counts as already revoked and clearing continues. Any other request
    // failure jumps to the catch and leaves the token and file in place.
    try{ if(token.Length>0) try{ await Request(new{action="disconnect"},true); }catch(AuthenticationRequiredException){} if(File.Exists(TokenPath)) File.Delete(TokenPath); token=""; connectionValid=false; CloseInstruction(); code.Clear(); fallbackVisible=false; DisableShortcut(); RenderSetup(); status.Text="This computer is disconnected. Your instruction stays saved in your account."; ShowSetup(); }
    catch { Notify("Could not revoke this connection. Check your internet and try again."); }
  }
  /// <summary>
  /// Shows the message both as a tray balloon and in the status label.
  /// </summary>
  void Notify(string message){ tray.ShowBalloonTip(5000,"Mio",message,ToolTipIcon.Info); status.Text=message; }
  /// <summary>
  /// Returns null unless the focused element is enabled, not a password field, not in Mio, not a
  /// terminal-like process, and has exactly one text selection that is non-blank, at most 6000
  /// characters and not read-only. Reading 6001 characters lets a 6001-character result reveal an
  /// over-long selection. Any automation error also gives null.
  /// </summary>
  Selection ReadSelection(){
    try{
      var focus=AutomationElement.FocusedElement; if(focus==null||focus.Current.IsPassword||!focus.Current.IsEnabled||focus.Current.ProcessId==Process.GetCurrentProcess().Id) return null;
      var process=Process.GetProcessById(focus.Current.ProcessId).ProcessName.ToLowerInvariant(); if(process.Contains("terminal")||process=="cmd"||process=="powershell"||process=="pwsh") return null;
      object textPattern; TextPattern pattern; if(!focus.TryGetCurrentPattern(TextPattern.Pattern,out textPattern)){return null;}
      pattern=(TextPattern)textPattern; var ranges=pattern.GetSelection(); if(ranges.Length!=1) return null;
      var range=ranges[0]; string text=range.GetText(6001); if(string.IsNullOrWhiteSpace(text)||text.Length>6000) return null;
      object readOnly=range.GetAttributeValue(TextPattern.IsReadOnlyAttribute); if(readOnly is bool && (bool)readOnly) return null;
      object value; if(focus.TryGetCurrentPattern(ValuePattern.Pattern,out value) && ((ValuePattern)value).Current.IsReadOnly) return null;
      // The range is cloned so later endpoint comparisons use this snapshot's copy.
      return new Selection{Element=focus,Range=range.Clone(),Text=text,Window=GetForegroundWindow()};
    }catch{return null;}
  }
  /// <summary>
  /// Both snapshots must share window, element, text and both range endpoints. A null on either
  /// side ends in false, through the check or the caught exception.
  /// </summary>
  bool Same(Selection a,Selection b){ try{ return b!=null && a.Window==b.Window && Automation.Compare(a.Element,b.Element) && a.Text==b.Text && a.Range.CompareEndpoints(TextPatternRangeEndpoint.Start,b.Range,TextPatternRangeEndpoint.Start)==0 && a.Range.CompareEndpoints(TextPatternRangeEndpoint.End,b.Range,TextPatternRangeEndpoint.End)==0; }catch{return false;} }
  /// <summary>
  /// Steps: read and verify the selection, mask private words, request the rewrite, restore the
  /// masked details, read the selection again, back up the clipboard, paste, then restore the
  /// clipboard. EnsureRewrite runs after every await, so a cancel, account change, newer rewrite or
  /// quit stops before anything is replaced.
  /// </summary>
  async Task Rewrite(Selection expected=null){
    if(busy || practiceBusy || quitting) return;
    if(!connectionValid){ShowSetup();Notify("Connect your account again. Your selected text is unchanged.");return;}
    HideCoach();
    bool journeyFinished = false;
    // The whole rewrite has 40 seconds. originalWindow is the foreground window at the press, and
    // the selection must belong to it.
    busy=true; int generation=++rewriteGeneration; string account=token; var cancellation=new CancellationTokenSource(TimeSpan.FromSeconds(40)); rewriteCancellation=cancellation; var ct=cancellation.Token; IntPtr originalWindow=GetForegroundWindow();
    try{
      // expected is the coach's target when started from the hint; otherwise any current selection
      // is accepted.
      var selected=await ReadSafeSelection(expected,ct);
      EnsureRewrite(generation,account,ct);
      if(selected==null){Notify("Mio couldn’t confirm this selection. Your text has not changed. Select it again in an editable text box."); return;}
      if(selected.Window!=originalWindow){Notify("The active app changed. Your text is unchanged.");return;}
      // If private words cannot be unlocked, this throws before any request is made.
      var shield = new MioPrivateText(selected.Text,PrivacyWords());
      // The journey is given the masked count and then advanced through stages 1 to 3.
      // journeyFinished stops the finally from cancelling it after stage 3.
      privacyJourney.Begin(shield.Count, originalWindow); privacyJourney.Advance(1);
      tray.Text="Mio · protecting details…";
      var data=await Request(new{action="rewrite",text=shield.Text,count=1},true,ct);
      EnsureRewrite(generation,account,ct);
      // Without privacyVersion 1 in the reply, the output is not used and nothing is pasted.
      if(!data.ContainsKey("privacyVersion") || Convert.ToInt32(data["privacyVersion"])!=1) throw new Exception("Mio couldn’t confirm privacy protection. Your text is unchanged.");
      if(data.ContainsKey("totalRemaining")) usageTip="Mio · "+data["totalRemaining"]+" rewrites available"; string output=shield.Restore(Convert.ToString(data["output"])); if(string.IsNullOrWhiteSpace(output))throw new Exception("Mio returned no text. Your selection is unchanged.");
      privacyJourney.Advance(2);
      // Read again with the first snapshot as expected. Any change in window, element, text or
      // range means nothing is replaced.
      var current=await ReadSafeSelection(selected,ct);
      EnsureRewrite(generation,account,ct);
      if(current==null){Notify("Your selection changed. Nothing was replaced. Try again.");return;}
      // Every clipboard format is copied as stored, without conversion, so the user's clipboard
      // can be put back after pasting.
      var backup=new DataObject(); var original=Clipboard.GetDataObject(); if(original!=null) foreach(var format in original.GetFormats(false)) backup.SetData(format,false,original.GetData(format,false));
      EnsureRewrite(generation,account,ct);
      // Foreground and held keys are checked again just before and after writing the clipboard, so
      // held keys cannot mix with the synthetic keystrokes.
      if(GetForegroundWindow()!=selected.Window || ModifiersDown()) throw new Exception("The active app changed. Your text was left unchanged.");
      // The clipboard sequence number right after our write lets the finally tell whether anything
      // else has written since.
      Clipboard.SetText(output); uint ours=GetClipboardSequenceNumber();
      try{ EnsureRewrite(generation,account,ct); if(GetForegroundWindow()!=selected.Window || ModifiersDown()) throw new Exception("The active app changed. Your text was left unchanged.");
        // The 900 ms wait gives the target app time to read the clipboard. Afterwards, the backup
        // is restored, or the clipboard is cleared when it had no formats, but only if the
        // sequence number shows no later write.
        SendPaste(); await Task.Delay(900); }
      finally { if(GetClipboardSequenceNumber()==ours) { if(backup.GetFormats().Length>0) Clipboard.SetDataObject(backup,true); else Clipboard.Clear(); } }
      EnsureRewrite(generation,account,ct);
      privacyJourney.Advance(3);
      journeyFinished = true;
      CoachCompleted();
      // Not awaited; the invite prompt runs on its own and ignores its own failures.
      OfferInvite(data,account);
    }catch(AllowanceExhaustedException allowance){
      if(generation==rewriteGeneration&&!IsDisposed){Notify(allowance.Message);Open(BaseUrl+"/pricing?reason=limit&from=windows");}
    }catch(Exception e){
      if(generation==rewriteGeneration&&!IsDisposed&&!quitting){Notify(e is OperationCanceledException ? "Mio stopped waiting. Select your text and try again." : e.Message);}
    }
    finally{ cancellation.Dispose(); if(generation==rewriteGeneration){ rewriteCancellation=null; busy=false; if(!journeyFinished) privacyJourney.Cancel(); if(!IsDisposed) tray.Text = usageTip; } }
  }

  /// <summary>
  /// Copies the executable and any .config into the data folder unless already running from there.
  /// It then registers a per-user mio: URL handler that passes the link as "%1", creates desktop
  /// and Programs shortcuts through late-bound WScript.Shell, and sets up removal and startup. Any
  /// failure returns false, possibly after some steps have finished.
  /// </summary>
  bool Install(){
    try{
      Directory.CreateDirectory(dir); string installed=Path.Combine(dir,"Mio.exe");
      if(!string.Equals(Application.ExecutablePath,installed,StringComparison.OrdinalIgnoreCase)){ File.Copy(Application.ExecutablePath,installed,true); if(File.Exists(Application.ExecutablePath+".config"))File.Copy(Application.ExecutablePath+".config",installed+".config",true); }
      using(var command=Registry.CurrentUser.CreateSubKey(@"Software\Classes\mio")){command.SetValue("","URL:Mio");command.SetValue("URL Protocol","");using(var icon=command.CreateSubKey("DefaultIcon")) icon.SetValue("",installed+",0");using(var open=command.CreateSubKey(@"shell\open\command")) open.SetValue("","\""+installed+"\" \"%1\"");}
      var shellType=Type.GetTypeFromProgID("WScript.Shell"); object shell=Activator.CreateInstance(shellType);
      try{
      // Each shortcut COM object is released in a finally even if setting a property fails; the
      // shell object is released after the loop.
      foreach(var folder in new[]{Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Programs)}){ var shortcut=shellType.InvokeMember("CreateShortcut",System.Reflection.BindingFlags.InvokeMethod,null,shell,new object[]{Path.Combine(folder,"Mio.lnk")}); try{ shortcut.GetType().InvokeMember("TargetPath",System.Reflection.BindingFlags.SetProperty,null,shortcut,new object[]{installed}); shortcut.GetType().InvokeMember("IconLocation",System.Reflection.BindingFlags.SetProperty,null,shortcut,new object[]{installed+",0"}); shortcut.GetType().InvokeMember("Save",System.Reflection.BindingFlags.InvokeMethod,null,shortcut,null);} finally{Marshal.FinalReleaseComObject(shortcut);}}
      } finally { Marshal.FinalReleaseComObject(shell); }
      MioRemoval.Register(installed); ConfigureStartup(); installationNotice="Open Mio from your desktop or beside your clock."; return true;
    }catch{installationNotice="Mio is running from this folder. Keep it here; use the connection code if the browser cannot open it.";status.Text=installationNotice;return false;}
  }

  [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
  [DllImport("user32.dll",SetLastError=true)] static extern uint SendInput(uint count, INPUT[] inputs, int size);
  [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr h,int id,uint mods,uint key);
  [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr h,int id);
  [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
  [DllImport("user32.dll")] static extern uint GetClipboardSequenceNumber();
  /// <summary>
  /// Interop layout for SendInput. The mouse member overlaps the keyboard one in the explicit
  /// union, so the struct size matches the native INPUT and Marshal.SizeOf passes the right size.
  /// </summary>
  struct INPUT { public uint type; public INPUTUNION u; }
  [StructLayout(LayoutKind.Explicit)]
  struct INPUTUNION { [FieldOffset(0)] public KEYBDINPUT ki; [FieldOffset(0)] public MOUSEINPUT mi; }
  struct KEYBDINPUT { public ushort vk; public ushort scan; public uint flags; public uint time; public UIntPtr extra; }
  struct MOUSEINPUT { public int x,y; public uint data,flags,time; public UIntPtr extra; }
  /// <summary>
  /// Builds one keyboard entry with the given key, flags and scan code; time and extra stay zero.
  /// </summary>
  INPUT Key(ushort vk,uint flags=0,ushort scan=0){return new INPUT{type=1,u=new INPUTUNION{ki=new KEYBDINPUT{vk=vk,scan=scan,flags=flags}}};}
  /// <summary>
  /// True while any of the checked keys is held.
  /// </summary>
  bool ModifiersDown(){return GetAsyncKeyState(0x10)<0||GetAsyncKeyState(0x11)<0||GetAsyncKeyState(0x12)<0||GetAsyncKeyState(0x5B)<0||GetAsyncKeyState(0x5C)<0;}
  void SendPaste(){
    // Two key presses followed by their releases in reverse order, the releases carrying flag 2.
    // SendInput returns how many inputs it inserted, and fewer than 4 is treated as blocked;
    // Rewrite's finally still restores the clipboard.
    var sequence=new[]{Key(0x11),Key(0x56),Key(0x56,2),Key(0x11,2)};
    if(SendInput(4,sequence,Marshal.SizeOf(typeof(INPUT)))!=4) throw new Exception("Windows blocked pasting. Use Mio in a normal, non-administrator app.");
  }

  /// <summary>
  /// Initial client height, and the scroll height before the first layout.
  /// </summary>
  const int ContentTop = 850;
  string OnboardingPath { get { return Path.Combine(dir, "onboarding-completed"); } }
  /// <summary>
  /// These bounds are only initial; LayoutWritingDesk replaces them. The primary button runs a
  /// click practice first and, once both checks pass, completes onboarding.
  /// </summary>
  void BuildPractice() {
    practicePanel.SetBounds(30, 248, 720, 390); content.Controls.Add(practicePanel);
    practiceKey.SetBounds(0,0,690,44); practiceKey.Font=new Font("Segoe UI",20); practicePanel.Controls.Add(practiceKey);
    practiceText.Multiline=true; practiceText.ReadOnly=true; practiceText.HideSelection=false; practiceText.ScrollBars=ScrollBars.Vertical;
    practiceText.Font=new Font("Segoe UI",19); practiceText.BackColor=Color.White; practiceText.ForeColor=ink; practiceText.AccessibleName="Practice sentence"; practiceText.SetBounds(0,62,690,120); practicePanel.Controls.Add(practiceText);
    practiceHint.SetBounds(0,198,690,62); practicePanel.Controls.Add(practiceHint);
    practiceAction = AddButton(practicePanel, "Try with a click", 0, 273, 220, 46, async () => { if (practicePassed) CompletePractice(); else await RunPractice(false); }, true);
    AddButton(practicePanel, "Change shortcut…", 237, 273, 220, 46, RecordShortcut);
    AddButton(practicePanel, "Skip for now", 474, 273, 216, 46, delegate { if (!practiceBusy && !recording) Hide(); });
    AddText(practicePanel, "After this: select words in your writing app and press the same key.", 0, 340, 690, 45);
    ResetPractice();
  }
  /// <summary>
  /// Bumping practiceGeneration makes any in-flight practice result be ignored; the sentence and
  /// texts return to their start state.
  /// </summary>
  void ResetPractice() {
    practiceCancellation?.Cancel(); practiceCancellation=null; practiceGeneration++; practiceBusy=practicePassed=practiceKeyboard=false;
    practiceText.Text="hey could you send me them notes when you has a moment";
    practiceHint.Text="Your words stay here if anything goes wrong. This uses one rewrite.";
    if (practiceAction != null) { practiceAction.Text="Try with a click"; practiceAction.Enabled=true; }
  }
  /// <summary>
  /// Does nothing when no practice request is running.
  /// </summary>
  void CancelPractice() {
    if (!practiceBusy) return;
    practiceCancellation?.Cancel(); practiceCancellation=null; practiceGeneration++; practiceBusy=false;
    practiceAction.Enabled=true; practiceHint.Text="Practice paused. Your text is unchanged. Try again when you’re ready.";
  }
  /// <summary>
  /// Practice shows when connected, registered, and either forced or not yet completed. The
  /// listener's practice mode follows it, and while it shows, the invite, disconnect and plan
  /// summary are hidden.
  /// </summary>
  void RenderPractice() {
    bool show = connectionValid && registered && (forcePractice || !File.Exists(OnboardingPath));
    bool becameVisible = show && !practicePanel.Visible;
    practicePanel.Visible = show;
    if (keyboardListener != null) keyboardListener.Practice = show && !recording;
    foreach (Control c in content.Controls) if (c.Name=="Invite a friend…" || c.Name=="Disconnect this computer") c.Visible=connectionValid && !show;
    planSummary.Visible = connectionValid && !show;
    if (!show) return;
    readyPanel.Visible=false; practicePanel.BringToFront();
    heading.Text = practicePassed ? (practiceKeyboard ? "You did it. Mio is ready." : "Your words, fixed.") : "Press your key. That’s it.";
    intro.Text="This sentence is already selected. Press the key below to fix it.";
    practiceKey.Text = recording ? "Press a shortcut. Escape cancels." : "Your shortcut: "+ShortcutName;
    // Focus and select-all are deferred until the panel has really appeared; HideSelection is
    // false, so the sentence stays visibly selected.
    if (becameVisible && IsHandleCreated) BeginInvoke((Action)delegate { if (practicePanel.Visible) { practiceText.Focus(); practiceText.SelectAll(); } });
  }
  void OpenPractice() { forcePractice=true; ResetPractice(); ShowSetup(); practiceText.Focus(); practiceText.SelectAll(); }
  /// <summary>
  /// Writes the onboarding marker only after both a rewrite and a key press have passed; a write
  /// error leaves practice available.
  /// </summary>
  void CompletePractice() {
    if (practiceBusy || recording || !practicePassed || !practiceKeyboard) return;
    try { Directory.CreateDirectory(dir); File.WriteAllText(OnboardingPath,"1"); forcePractice=false; StartWriting(); }
    catch { status.Text="Couldn’t save setup. You can still use your shortcut."; }
  }
  /// <summary>
  /// Matches when the key-code bits and modifier set equal the stored shortcut. Example: stored
  /// Ctrl+Alt+M (mods 3) matches Control|Alt|M. Returning true consumes the key.
  /// </summary>
  bool HandlePracticeKey(Keys data) {
    if (!practicePanel.Visible || !ContainsFocus) return false;
    uint mods=(data.HasFlag(Keys.Control)?MOD_CONTROL:0)|(data.HasFlag(Keys.Alt)?1u:0)|(data.HasFlag(Keys.Shift)?MOD_SHIFT:0);
    if (((int)data & 0xFFFF)!=(int)shortcutKey || mods!=shortcutMods) return false;
    RunPractice(true); return true;
  }
  async Task RunPractice(bool keyboard) {
    // Requires a focused, visible practice panel with a connection and shortcut; nothing runs
    // while busy, recording or already practicing.
    if (practiceBusy || busy || recording || !connectionValid || !registered || !practicePanel.Visible || !ContainsFocus) return;
    // After a click pass, a key press only confirms the key and uses no further rewrite.
    if (practicePassed) { if(keyboard){practiceKeyboard=true; heading.Text="You did it. Mio is ready."; practiceHint.Text="✓ Rewrite checked. ✓ Key checked. Select words in your writing app to try it there."; practiceAction.Text="Start writing →"; practiceAction.Enabled=true;} return; }
    int generation=practiceGeneration; string account=token; string text=practiceText.Text;
    var cancellation=new CancellationTokenSource(TimeSpan.FromSeconds(40)); practiceCancellation=cancellation;
    practiceBusy=true; practiceAction.Enabled=false;
    practiceHint.Text="Rewriting your practice sentence…";
    try {
      var shield=new MioPrivateText(text,PrivacyWords());
      var data=await Request(new{action="rewrite",text=shield.Text,count=1},true,cancellation.Token);
      // A result that arrives after a reset, account change or hidden panel is dropped without
      // touching the UI.
      if (IsDisposed || generation!=practiceGeneration || account!=token || !practicePanel.Visible) return;
      if(!data.ContainsKey("privacyVersion") || Convert.ToInt32(data["privacyVersion"])!=1) throw new Exception("Couldn’t confirm privacy protection.");
      string output=shield.Restore(Convert.ToString(data["output"])); if(string.IsNullOrWhiteSpace(output)) throw new Exception("No text came back.");
      practiceText.Text=output; practiceText.Select(0,0); heading.Text= keyboard ? "You did it. Mio is ready." : "Your words, fixed.";
      practicePassed=true; practiceKeyboard=keyboard;
      practiceHint.Text = keyboard ? "✓ Your shortcut worked here. Now try it on selected text in your writing app." : "✓ Your first rewrite worked. Press your shortcut next to check the key too.";
      practiceAction.Text= keyboard ? "Start writing →" : "Now press your shortcut";
      // Not awaited; it refreshes the plan summary after the practice spent a rewrite.
      RefreshPlan();
    }
    catch(AllowanceExhaustedException limit){ if(!IsDisposed && generation==practiceGeneration){ practiceHint.Text=limit.Message; Open(BaseUrl+"/pricing?reason=limit&from=windows"); } }
    catch(Exception e){ if(!IsDisposed && generation==practiceGeneration){practiceHint.Text=(e is TaskCanceledException?"The connection took too long.":e.Message)+" Your text is unchanged. Try again.";} }
    finally { if(practiceCancellation==cancellation) practiceCancellation=null; cancellation.Dispose(); if(!IsDisposed && generation==practiceGeneration){ practiceCancellation=null; practiceBusy=false; practiceAction.Enabled=!practicePassed||practiceKeyboard; } }
  }

  string PrivateWordsPath { get { return Path.Combine(dir, "private-words.dat"); } }
  /// <summary>
  /// A missing file means no private words. An unreadable file throws, so Rewrite, RunPractice and
  /// the AI preview stop before sending or masking anything.
  /// </summary>
  string[] PrivacyWords() {
    if (!File.Exists(PrivateWordsPath)) return new string[0];
    try {
      byte[] data=ProtectedData.Unprotect(File.ReadAllBytes(PrivateWordsPath),null,DataProtectionScope.CurrentUser);
      return json.Deserialize<string[]>(Encoding.UTF8.GetString(data));
    } catch { throw new InvalidOperationException("Mio couldn’t unlock your private words. Nothing was sent. Open Privacy protection and try again."); }
  }
  void ShowPrivacy() {
    string[] current;
    try { current=PrivacyWords(); } catch(Exception error){ Notify(error.Message); return; }
    // Modal editor for private words. It reads them first and refuses to open if they cannot be
    // unlocked, so a save never overwrites words it failed to read.
    using (var form=new Form{Text="Privacy protection · Mio",ClientSize=new Size(700,560),MinimumSize=new Size(600,500),StartPosition=FormStartPosition.CenterScreen,Font=new Font("Segoe UI",11),BackColor=Color.FromArgb(248,247,243),AutoScroll=true,Icon=Icon}) {
      var title = new Label{Text="Keep private details on this PC",Font=new Font("Segoe UI",19,FontStyle.Bold),AutoSize=true,Location=new Point(24,22)}; form.Controls.Add(title);
      var copy = new Label{Text="Mio masks detected emails, links, credentials, numbers and some address formats before sending a rewrite. The remaining text goes to Mio and its AI provider over HTTPS. Detection can miss sensitive details. This is not end-to-end encrypted AI.\n\nAdd names or exact phrases, one per line. They are encrypted for your Windows account on this PC, not synced. Your saved writing instruction is still stored in your Mio account.",Location=new Point(24,68),Size=new Size(650,180),Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right}; form.Controls.Add(copy);
      var editor=new TextBox{Multiline=true,ScrollBars=ScrollBars.Vertical,Text=string.Join(Environment.NewLine,current),AccessibleName="Private words, one per line",Location=new Point(24,250),Size=new Size(650,205),MaxLength=10000,Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right}; form.Controls.Add(editor);
      var save=new Button{Text="Save private words",Location=new Point(24,480),Size=new Size(210,44),Anchor=AnchorStyles.Bottom|AnchorStyles.Left}; form.Controls.Add(save);
      var privacyPage=new LinkLabel{Text="How protection works",AutoSize=true,Location=new Point(260,493),Anchor=AnchorStyles.Bottom|AnchorStyles.Left}; privacyPage.LinkClicked+=delegate{Open(BaseUrl+"/privacy");}; form.Controls.Add(privacyPage);
      save.Click += delegate {
        // Lines are trimmed and blanks dropped; more than 100 phrases, or any over 200 characters,
        // are refused with nothing saved.
        string[] words=editor.Lines.Select(w=>w.Trim()).Where(w=>w.Length>0).ToArray();
        if(words.Length>100 || words.Any(w=>w.Length>200)){MessageBox.Show(form,"Use up to 100 phrases, at most 200 characters each.","Mio");return;}
        try {
          Directory.CreateDirectory(dir);
          byte[] data=ProtectedData.Protect(Encoding.UTF8.GetBytes(json.Serialize(words)),null,DataProtectionScope.CurrentUser);
          // Written to a ".new" file first and then swapped in, so a failed write leaves the
          // previous file in place.
          string replacement=PrivateWordsPath+".new"; File.WriteAllBytes(replacement,data);
          if(File.Exists(PrivateWordsPath)) File.Replace(replacement,PrivateWordsPath,null); else File.Move(replacement,PrivateWordsPath);
          form.Close();
        } catch { MessageBox.Show(form,"Private words were not saved. Please try again.","Mio"); }
      };
      form.ShowDialog();
    }
  }
  /// <summary>
  /// Works entirely on this PC with no request: it masks pasted text, lets the user copy it, and
  /// restores a pasted AI reply through the same MioPrivateText. The mapping lives only in this
  /// window's shield.
  /// </summary>
  void ShowPrepareForAI() {
    using (var form=new Form{Text="Prepare text for AI · Mio",ClientSize=new Size(760,720),MinimumSize=new Size(660,620),StartPosition=FormStartPosition.CenterScreen,Font=new Font("Segoe UI",11),BackColor=Color.FromArgb(248,247,243),Icon=Icon}) {
      MioPrivateText shield=null;
      var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),ColumnCount=1,RowCount=8}; form.Controls.Add(layout);
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute,100));
      // Rows: a 100-unit header, then three percent-sized text rows (34/33/33), each followed by a
      // 48-unit button row, and a 64-unit note. Controls fill the rows in the order they are
      // added.
      for(int i=0;i<3;i++){layout.RowStyles.Add(new RowStyle(SizeType.Percent,i==0?34:33));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,48));}
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute,64));
      layout.Controls.Add(new Label{Text="Share the question. Keep more details private.\nPaste text, then preview. Processing here stays on this PC. Review for names and context that detection can miss. Your AI account and IP can still identify you.",Dock=DockStyle.Fill});
      var source=new TextBox{Multiline=true,ScrollBars=ScrollBars.Vertical,MaxLength=6000,Dock=DockStyle.Fill,AccessibleName="Original text"}; layout.Controls.Add(source);
      var preview=new Button{Text="Preview protected text",Dock=DockStyle.Fill}; layout.Controls.Add(preview);
      var masked=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,AccessibleName="Protected text to review"}; layout.Controls.Add(masked);
      var copy=new Button{Text="Copy protected text",Enabled=false,Dock=DockStyle.Fill}; layout.Controls.Add(copy);
      var reply=new TextBox{Multiline=true,ScrollBars=ScrollBars.Vertical,MaxLength=24000,Dock=DockStyle.Fill,AccessibleName="Paste AI reply to restore locally"}; layout.Controls.Add(reply);
      var restore=new Button{Text="Restore an AI reply locally",Enabled=false,Dock=DockStyle.Fill}; layout.Controls.Add(restore);
      var note=new Label{Text="Paste the AI reply in the bottom box to restore details. Keep this window open: closing it discards the temporary lookup. Clipboard history or sync may retain copied text.",Dock=DockStyle.Fill}; layout.Controls.Add(note);
      // Any edit to the source discards the shield, so a stale mapping can never be used to copy
      // or restore.
      source.TextChanged += delegate { shield=null; masked.Clear(); reply.Clear(); copy.Enabled=restore.Enabled=false; };
      preview.Click += delegate { try {
        if(string.IsNullOrWhiteSpace(source.Text)) return; shield=new MioPrivateText(source.Text,PrivacyWords()); masked.Text=shield.Text; copy.Enabled=restore.Enabled=true; note.Text=shield.Count+" detected details masked. Review every line before sharing. Mio cannot block account profiling or protect text already sent."; }
        catch { shield=null; masked.Clear(); copy.Enabled=restore.Enabled=false; note.Text="Could not protect this text. Nothing was sent. Check private words or remove existing Mio labels."; } };
      copy.Click += delegate { try { if(shield!=null) Clipboard.SetText(shield.Text); } catch { note.Text="Clipboard unavailable. Try again."; } };
      restore.Click += delegate { try {
        // Restore throws when labels in the reply do not line up, and the catch reports that
        // nothing was restored.
        if(shield==null) return; string output=shield.Restore(reply.Text);
        using(var result=new Form{Text="Review restored answer · Mio",ClientSize=new Size(640,400),StartPosition=FormStartPosition.CenterParent,Font=Font,Icon=Icon}) {
        var outputBox=new TextBox{Text=output,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill};
        var outputNote=new Label{Text="Personal details are restored. Review the answer. Do not paste it back into AI if you want these details to stay private. Copying may add it to clipboard history or sync.",Height=90,Dock=DockStyle.Top};
        var copyResult=new Button{Text="Copy restored answer",Height=48,Dock=DockStyle.Bottom};
        copyResult.Click+=delegate{try{Clipboard.SetText(output);result.Close();}catch{MessageBox.Show(result,"Clipboard unavailable. Try again.");}};
        result.Controls.Add(outputBox);result.Controls.Add(outputNote);result.Controls.Add(copyResult);result.ShowDialog(form); }
      } catch { note.Text="The AI changed or omitted a label. Nothing was restored. Ask it to preserve every label exactly once."; } };
      form.ShowDialog();
    }
  }

  string CoachPath { get { return Path.Combine(dir, "selection-hint.json"); } }
  /// <summary>
  /// Seconds since the Unix epoch and the UTC date; MioCoachPolicy takes these for its eligibility
  /// and impression records.
  /// </summary>
  static double CoachNow { get { return (DateTime.UtcNow - new DateTime(1970,1,1)).TotalSeconds; } }
  static string CoachDay { get { return DateTime.UtcNow.ToString("yyyy-MM-dd"); } }
  /// <summary>
  /// Loads saved hint policy, keeping the default on any error, and adds a menu with modes 0 to 2.
  /// A mode change hides the hint and forgets the candidate. The timer polls every 800 ms.
  /// </summary>
  void SetupCoach(ContextMenuStrip menu) {
    try { if(File.Exists(CoachPath)) coachPolicy=json.Deserialize<MioCoachPolicy>(File.ReadAllText(CoachPath)) ?? new MioCoachPolicy(); } catch {}
    var selection=new ToolStripMenuItem("Selection hint");
    string[] names={"Automatic · learn, then disappear","Always show for new selections","Off · don’t show again"};
    coachModes=new ToolStripMenuItem[3];
    for(int i=0;i<3;i++){ int mode=i; var item=new ToolStripMenuItem(names[i]); item.Checked=coachPolicy.Mode==i;
      item.Click+=delegate{ coachPolicy.Mode=mode; HideCoach(); coachCandidate=null; SaveCoach(); }; coachModes[i]=item; selection.DropDownItems.Add(item); }
    menu.Items.Add(selection);
    coachTimer.Interval=800; coachTimer.Tick+=async delegate{ await CoachTick(); }; coachTimer.Start();
  }
  /// <summary>
  /// Write errors are ignored; the menu check marks are synced to the mode either way.
  /// </summary>
  void SaveCoach() {
    try { Directory.CreateDirectory(dir); File.WriteAllText(CoachPath,json.Serialize(coachPolicy)); } catch {}
    if(coachModes!=null) for(int i=0;i<3;i++) coachModes[i].Checked=coachPolicy.Mode==i;
  }
  void HideCoach() { coachWindow?.Dispose(); coachWindow=null; coachVisible=null; }
  void CoachCompleted() { coachPolicy.Successes++; SaveCoach(); HideCoach(); }
  /// <summary>
  /// The hint shows only while connected and registered, with no other flow running and another app
  /// in front.
  /// </summary>
  bool CoachReady() { return !quitting && !busy && !practiceBusy && !recording && !connecting && connectionValid && registered && !OwnWindowIsActive(); }
  /// <summary>
  /// coachPending stops ticks from overlapping while a read is awaited. Hints close after 8
  /// seconds. The read and the three comparisons run on a pool thread so UI Automation does not
  /// block the UI.
  /// </summary>
  async Task CoachTick() {
    if(!CoachReady()){ HideCoach(); coachCandidate=null; coachLastShown=null; return; }
    if(coachWindow!=null && (DateTime.UtcNow-coachShownAt).TotalSeconds>8) HideCoach();
    if(coachWindow==null && !coachPolicy.Eligible(CoachNow,CoachDay)){ coachCandidate=null;coachLastShown=null;return; }
    if(coachPending) return; coachPending=true;
    DateTime start=DateTime.UtcNow; IntPtr foreground=GetForegroundWindow();
    try {
      Selection previous=coachCandidate, visible=coachVisible, last=coachLastShown;
      var state=await Task.Run(()=>{ var reading=ReadSelection(); return Tuple.Create(reading,Same(previous,reading),Same(visible,reading),Same(last,reading)); });
      var candidate=state.Item1;
      if(IsDisposed) return;
      // The read is dropped if the foreground window changed during it or it took over 1.5
      // seconds.
      if(!CoachReady() || foreground!=GetForegroundWindow() || (DateTime.UtcNow-start).TotalSeconds>1.5){ HideCoach(); coachCandidate=null; return; }
      // Missing or very short selections, under 3 characters, hide the hint and reset tracking.
      if(candidate==null || candidate.Text.Length<3){ HideCoach(); coachCandidate=null; coachLastShown=null; return; }
      if(coachVisible!=null && !state.Item3) HideCoach();
      // A popup appears only when the same selection is seen on two consecutive ticks and differs
      // from the last one shown. Example: a selection made at one tick shows about 800 ms later.
      if(coachWindow==null && state.Item2 && !state.Item4 && coachPolicy.Eligible(CoachNow,CoachDay)){
        coachVisible=candidate; coachLastShown=candidate; coachShownAt=DateTime.UtcNow; coachPolicy.Impression(CoachNow,CoachDay); SaveCoach();
        // The rewrite callback passes the shown selection as expected, so Rewrite refuses if it
        // has changed. "Don’t show again" sets mode 2; dismiss sets coachPolicy.Last 1800 seconds
        // ahead.
        coachWindow=new CoachWindow(ShortcutName,async delegate{var target=coachVisible;HideCoach();if(target!=null&&CoachReady()&&GetForegroundWindow()==target.Window)await Rewrite(target);},
          delegate{coachPolicy.Mode=2;SaveCoach();HideCoach();},delegate{coachPolicy.Last=CoachNow+1800;SaveCoach();HideCoach();});
        var area=Screen.FromHandle(candidate.Window).WorkingArea;
        // Placed at the bottom right of the working area of the selection's screen, with 20 and 24
        // unit margins, and clamped to stay inside it.
        coachWindow.Location=new Point(Math.Max(area.Left,area.Right-coachWindow.Width-20),Math.Max(area.Top,area.Bottom-coachWindow.Height-24));
        coachWindow.Show();
      }
      coachCandidate=candidate;
    } catch { HideCoach(); coachCandidate=null; }
    finally { coachPending=false; }
  }
  /// <summary>
  /// updatingStartupChoice stops code-driven Checked changes from writing to the registry.
  /// </summary>
  void BuildStartupChoice() {
    startupChoice.Text="Open Mio when I sign in to Windows";
    startupChoice.SetBounds(0,357,690,28);
    startupChoice.ForeColor=ink;
    readyPanel.Controls.Add(startupChoice);
    startupChoice.CheckedChanged += delegate { if (!updatingStartupChoice) SetStartup(startupChoice.Checked); };
  }
  /// <summary>
  /// With no recorded choice yet, startup is switched on once. The checkbox then reflects whether
  /// the Run value actually exists.
  /// </summary>
  void ConfigureStartup() {
    try {
      string choice=Path.Combine(dir,"startup-choice");
      if(!File.Exists(choice)) SetStartup(true);
      using (var key=Registry.CurrentUser.OpenSubKey(StartupRegistry)) {
        updatingStartupChoice=true; startupChoice.Checked=key?.GetValue("Mio") is string; updatingStartupChoice=false;
      }
    } catch {
      updatingStartupChoice=false; status.Text="Mio couldn’t set up opening at sign-in. You can still open it from Start.";
    }
  }
  /// <summary>
  /// The Run value starts the installed copy with the "background" argument, which opens it
  /// minimised and hidden. The choice file stops ConfigureStartup from turning it on again after
  /// the user turned it off.
  /// </summary>
  void SetStartup(bool enabled) {
    try {
      using (var key=Registry.CurrentUser.CreateSubKey(StartupRegistry)) {
        if (enabled) key.SetValue("Mio","\""+Path.Combine(dir,"Mio.exe")+"\" background");
        else key.DeleteValue("Mio",false);
      }
      File.WriteAllText(Path.Combine(dir,"startup-choice"),enabled?"on":"off");
      status.Text=enabled?"Mio will open quietly when you sign in to Windows. You can turn this off here.":"Opening at sign-in is off. Open Mio from Start when you need it.";
    } catch { status.Text="Windows couldn’t save this setting. Try again."; }
  }
  Label AddText(Control parent,string text,int x,int y,int w,int h,float size=11,bool serif=false){var l=new Label{Text=text,ForeColor=ink,Font=new Font(serif?"Georgia":"Segoe UI",size)};l.SetBounds(x,y,w,h);parent.Controls.Add(l);return l;}
  /// <summary>
  /// action is "open", "background" or a link payload that Shown passes to HandleLaunch. The window
  /// is laid out in 96-DPI units and scaled by AutoScaleMode.Dpi and LayoutWritingDesk.
  /// </summary>
  public Mio(string action, int recoveryAttempts=0){
    launchAction=action; privacyJourney=new MioPrivacyJourney(dir);
    Text="Mio 0.1.27 · Windows"; AutoScaleMode=AutoScaleMode.Dpi; AutoScaleDimensions=new SizeF(96,96);
    ClientSize=new Size(800,ContentTop); MinimumSize=new Size(560,460);
    StartPosition=FormStartPosition.CenterScreen;
    if(action=="background"){WindowState=FormWindowState.Minimized;ShowInTaskbar=false;}
    BackColor=Color.FromArgb(248,247,243); ForeColor=ink; Font=new Font("Segoe UI",11);
    Icon = new Icon(typeof(Mio).Assembly.GetManifestResourceStream("Mio.ico"));
    // With KeyPreview, the practice shortcut and recording keys are handled before the focused
    // control sees them. Recording goes through ProcessCmdKey with an empty Message.
    KeyPreview=true; KeyDown+=delegate(object s, KeyEventArgs e){ if(!recording && HandlePracticeKey(e.KeyData)) { e.Handled=e.SuppressKeyPress=true; return; } if(recording) { var m=default(Message); ProcessCmdKey(ref m, e.KeyData); e.Handled=e.SuppressKeyPress=true; } };

    content.Dock=DockStyle.Fill; content.AutoScroll=true; content.AutoScrollMinSize=new Size(0,ContentTop); Controls.Add(content); var mark=new PictureBox{Image=Icon.ToBitmap(),SizeMode=PictureBoxSizeMode.Zoom}; mark.SetBounds(30,23,46,46); content.Controls.Add(mark); AddText(content,"mio ✳",87,24,260,50,28,true);
    stepLabel.SetBounds(330,38,405,30); stepLabel.TextAlign=ContentAlignment.MiddleRight;
    content.Controls.Add(stepLabel);
    heading.SetBounds(30,108,720,64); heading.Font=new Font("Georgia",30); content.Controls.Add(heading);
    intro.SetBounds(32,185,710,55); content.Controls.Add(intro);
    connectPanel.SetBounds(30,252,720,310); content.Controls.Add(connectPanel);
    AddButton(connectPanel,"Sign in with Google →",0,0,430,50,()=>Open(BaseUrl+"/pair?desktop=windows&from=app"),true);
    AddButton(connectPanel,"Have a connection code?",0,68,310,40,()=>{fallbackVisible=!fallbackVisible;RenderSetup();if(fallbackVisible)code.Focus();});
    // The name lets LayoutWritingDesk find this label.
    AddText(connectPanel,"Your browser will bring you back to Mio.\nYour saved instruction comes with you.",0,124,680,54,11).Name="connectionHelp";
    // The code box is masked, limited to 64 characters, and hidden until fallbackVisible is set.
    code.SetBounds(0,191,500,32); code.MaxLength=64; code.UseSystemPasswordChar=true; code.AccessibleName="One-time connection code"; connectPanel.Controls.Add(code);
    connectButton.Text="Connect"; connectButton.SetBounds(520,188,170,40); connectButton.Click+=async delegate{await Connect();}; connectPanel.Controls.Add(connectButton);
    readyPanel.SetBounds(30,248,720,390); content.Controls.Add(readyPanel);
    shortcutLabel.SetBounds(0,0,690,44); shortcutLabel.Font=new Font("Segoe UI",20); readyPanel.Controls.Add(shortcutLabel);
    AddButton(readyPanel,"Change shortcut…",0,55,250,44,RecordShortcut);
    AddButton(readyPanel,"Use backtick",270,55,180,44,()=>SetShortcut(0xC0,0,true));
    AddText(readyPanel,"Select your words in any supported text box, then press your shortcut.\nKeep the text selected while Mio rewrites.",0,116,690,54);
    AddButton(readyPanel,"Try your shortcut →",0,181,325,48,OpenPractice);
    AddButton(readyPanel,"Start writing",345,181,345,48,StartWriting,true);
    AddButton(readyPanel,"My instruction…",0,246,325,46,ShowInstruction);
    AddButton(readyPanel,"My plan & rewrites…",345,246,345,46,async ()=>await ShowPlan());
    AddButton(readyPanel,"Prepare text for AI…",0,305,325,46,ShowPrepareForAI);
    AddButton(readyPanel,"Privacy protection…",345,305,345,46,ShowPrivacy);
    planSummary.SetBounds(32,642,710,35); content.Controls.Add(planSummary);
    status.SetBounds(32,686,710,50); status.ForeColor=ink; status.AccessibleName="Mio status"; content.Controls.Add(status);
    AddButton(content,"Disconnect this computer",30,744,250,34,async ()=>await Disconnect());
    AddButton(content,"Invite a friend…",300,744,250,34,async ()=>await InviteFriend());
    AddButton(content,"Help & support",30,790,250,40,()=>Open(BaseUrl+"/help"));
    AddButton(content,"Close window",590,744,160,34,CloseWindow).AccessibleDescription="Close this window and keep Mio running beside your clock.";
    AddText(content, "Mio keeps running. Reopen it from the Mio icon beside your clock.", 32,794,710,24,10);
    refreshButton.Text="Check connection"; refreshButton.SetBounds(30,527,210,40); refreshButton.Click+=async delegate{await ValidateSetup(false);}; content.Controls.Add(refreshButton);
    // BuildPractice sets practiceAction, which LayoutWritingDesk needs before it will run.
    BuildPractice();
    BuildStartupChoice();
    LoadShortcut();
    var menu=new ContextMenuStrip();
    shortcutMenu=new ToolStripMenuItem(); shortcutMenu.Enabled=false; menu.Items.Add(shortcutMenu);
    menu.Items.Add("Open Mio",null,delegate{ShowSetup();});
    menu.Items.Add("Change shortcut…",null,delegate{ShowSetup();RecordShortcut();});
    menu.Items.Add("Use backtick",null,delegate{SetShortcut(0xC0,0,true);});
    menu.Items.Add("Invite a friend…",null,async delegate{await InviteFriend();});
    menu.Items.Add("See privacy in motion…",null,delegate{privacyJourney.Replay();});
    menu.Items.Add("Prepare text for AI…",null,delegate{ShowPrepareForAI();});
    menu.Items.Add("Privacy protection…",null,delegate{ShowPrivacy();});
    menu.Items.Add("My instruction…",null,delegate{ShowInstruction();});
    menu.Items.Add("My plan & rewrites…",null,async delegate{await ShowPlan();});
    menu.Items.Add("Try in Notepad",null,delegate{TryWriting();});
    menu.Items.Add("Disconnect this computer",null,async delegate{await Disconnect();});
    // Removal is refused while a rewrite, practice or connection is in progress.
    menu.Items.Add("Remove Mio from this computer…",null,delegate{if(busy||practiceBusy||connecting){Notify("Finish the current rewrite or connection first.");return;}
      MioRemoval.Launch();});
    menu.Items.Add(new ToolStripSeparator());
    menu.Items.Add("Mio 0.1.27",null,delegate{ShowSetup();});
    // quitting must be set before Close, or FormClosing would only hide the window.
    menu.Items.Add("Quit Mio",null,delegate{quitting=true;Close();});
    menu.Items.Add("Help & support",null,delegate{Open(BaseUrl+"/help");});
    SetupCoach(menu);
    tray.Icon=Icon; tray.Text="Mio"; tray.ContextMenuStrip=menu; tray.Visible=true;
    tray.DoubleClick+=delegate{ShowSetup();};
    tray.BalloonTipClicked+=async delegate{if(inviteBalloon){inviteBalloon=false;await InviteFriend();}};
    tray.BalloonTipClosed+=delegate{inviteBalloon=false;};
    // Runs once the window exists: it clamps the size to the screen, installs, listens for later
    // launches, loads the token, registers the shortcut before validation so it works immediately,
    // starts health checks, and then handles the launch action or validates the connection.
    Shown+=async delegate{
      ClientSize=new Size(Math.Min(ClientSize.Width,Screen.FromControl(this).WorkingArea.Width-50),Math.Min(ClientSize.Height,Screen.FromControl(this).WorkingArea.Height-80));
      if(launchAction!="background"){ShowInTaskbar=true;Activate();BringToFront();}
      Install();
      // Payloads from later launches are marshalled to the UI thread and go through HandleLaunch.
      instance=new MioInstance(payload=>{if(!IsDisposed)BeginInvoke((Action)async delegate{await HandleLaunch(payload);});});
      // A token that cannot be decrypted is dropped, and the user is asked to connect again.
      if(File.Exists(TokenPath)){try{token=Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(TokenPath),null,DataProtectionScope.CurrentUser));}catch{token="";status.Text="Connect again to restore your account.";}}
      if(token.Length>0){ connectionValid=true; Register(); }
      StartHealth(recoveryAttempts);
      RenderSetup();
      if(launchAction!="open"&&launchAction!="background")await HandleLaunch(launchAction);
      else if(token.Length>0)await ValidateSetup(false);
      if(launchAction=="background") {
        // A background start stays hidden only when fully set up; otherwise the setup is shown.
        if(connectionValid && registered && File.Exists(OnboardingPath)) Hide();
        else ShowSetup();
      }
    };
    // Each activation refreshes the plan summary when connected and no other request is running.
    Activated+=async delegate{if(connectionValid && !checking && !busy && !connecting)await RefreshPlan();};
    // Shutdown, Task Manager and Application.Exit count as quitting; a user's close only hides the
    // window. Recovery is released before a real close, so the watchdog does not relaunch Mio.
    FormClosing+=delegate(object s,FormClosingEventArgs e){ if(e.CloseReason==CloseReason.WindowsShutDown||e.CloseReason==CloseReason.TaskManagerClosing||e.CloseReason==CloseReason.ApplicationExitCall){quitting=true;recovery?.Dispose();} if(!quitting){e.Cancel=true;CloseWindow();}else recovery?.Dispose(); };
    // Disposes everything the constructor and Shown created, including the listener, the tray icon
    // and the HTTP client.
    FormClosed+=delegate{StopHealth();coachTimer.Stop();coachTimer.Dispose();HideCoach();privacyJourney.Cancel();instance?.Dispose();DisableShortcut();keyboardListener?.Dispose();tray.Dispose();http.Dispose();if(instructionWindow!=null){instructionWindow.Dispose();instructionWindow=null;}};
    // Each resize re-lays out the desk from constants at the current scale.
    Resize+=delegate{LayoutWritingDesk();};
    RenderSetup();
  }
}
