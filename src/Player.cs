/*
 * A Windows Forms window hosts a WebView2 page served from a local folder, and the host drives
 * that page by running script, calling DevTools methods and posting JSON messages. Buttons, keys
 * and page messages all lead to one of four actions: toggling fullscreen, loading a playlist,
 * running a frame-pacing test or toggling playback. Script only runs once navigation has completed
 * and the ready flag is set. A busy flag keeps playlist loads and pacing tests from overlapping. A
 * 15-second timer saves page checkpoints, and in verify mode the window stays hidden, plays two
 * generated tones and writes a pass or fail report before closing.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class Player : Form {
  /// <summary>
  /// Extensions accepted from both the picker and the Music-folder scan, matched
  /// case-insensitively, so ".MP3" passes.
  /// </summary>
  static readonly HashSet<string> Types = new(StringComparer.OrdinalIgnoreCase) {
    ".mp3", ".m4a", ".aac", ".wav", ".ogg", ".flac", ".opus"
  };
  /// <summary>
  /// The .invalid top-level domain never resolves on a network, so this host exists only through
  /// the virtual folder mapping set up in Init.
  /// </summary>
  const string Origin = "https://umbra.invalid";
  /// <summary>
  /// Navigation and incoming web messages are accepted only from this exact URL, compared
  /// case-insensitively.
  /// </summary>
  const string Page = "https://umbra.invalid/player.html?renderer=gpu";
  /// <summary>
  /// Per-user data folder holding the browser profiles, checkpoint logs, pacing results and verify
  /// output.
  /// </summary>
  readonly string root;
  readonly WebView2 view;
  readonly FlowLayoutPanel bar;
  readonly ToolStripStatusLabel status;
  readonly StatusStrip footer;
  readonly bool verify;
  readonly bool launchLibrary;
  readonly bool launchSpotify;
  readonly bool cueTrace;
  /// <summary>
  /// The running capture helper; cleared before it is killed, so its output pump sees the mismatch
  /// and stops.
  /// </summary>
  Process? spotifyCapture;
  int startIndex;
  double startSeconds;
  /// <summary>
  /// Set once the page has loaded; until then Eval returns "null" without running anything.
  /// </summary>
  bool ready;
  /// <summary>
  /// Shared guard between PlayLibrary and Pacing so that only one of them runs at a time.
  /// </summary>
  bool busy;
  // Set on the first completed navigation, so a reload does not launch again.
  bool launched;
  bool full;
  readonly System.Windows.Forms.Timer reportTimer;
  /// <summary>
  /// Keeps timer ticks from overlapping when a checkpoint save takes longer than the interval.
  /// </summary>
  bool reporting;
  Rectangle previousBounds;
  FormWindowState previousState;
  CoreWebView2? core;

  public Player(string[] args) {
    root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      "UMBRA Fullscreen Player");
    view = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(3, 4, 8) };
    bar = new FlowLayoutPanel {
      Dock = DockStyle.Top, Height = 46, BackColor = Color.FromArgb(15, 19, 28),
      WrapContents = false, Padding = new Padding(8, 5, 0, 0)
    };
    status = new ToolStripStatusLabel("Opening local stage…");
    footer = new StatusStrip { BackColor = Color.FromArgb(15, 19, 28), ForeColor = Color.Gainsboro };
    reportTimer = new System.Windows.Forms.Timer { Interval = 15000 };
    cueTrace = args.Contains("--cue-trace");
    verify = args.Contains("--verify");
    // Verify mode overrides both launch flags, so a self-check never starts the library or the
    // capture feed.
    launchLibrary = args.Contains("--library") && !verify;
    launchSpotify = args.Contains("--spotify") && !verify;
    // Expects "--resume <index> <seconds>"; for example "--resume 3 42.5" gives index 3 and 42.5
    // seconds, and a value that fails to parse stays 0.
    var spot = Array.IndexOf(args, "--resume");
    if (spot >= 0 && spot + 2 < args.Length) {
      int.TryParse(args[spot + 1], out startIndex);
      double.TryParse(args[spot + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out startSeconds);
      // Seconds outside 0 to 86,400 (one day), or NaN or infinity, fall back to the start of the
      // track.
      if (!double.IsFinite(startSeconds) || startSeconds is < 0 or > 86_400) startSeconds = 0;
    }
    Text = "UMBRA Fullscreen Player  •  Local only";
    BackColor = Color.FromArgb(3, 4, 8);
    Width = 1280; Height = 780; MinimumSize = new Size(740, 480); KeyPreview = true;
    // The self-check window is invisible and kept out of the taskbar; ShowWithoutActivation below
    // also keeps it from taking focus.
    if (verify) { Opacity = 0; ShowInTaskbar = false; }
    footer.Items.Add(status);
    Add("Play Windows Music", async () => await PlayLibrary());
    Add("Open files", OpenFiles);
    Add("Play / pause", async () => await Eval("toggle()"));
    Add("Fullscreen (F11)", () => { Flip(); return Task.CompletedTask; });
    Add("Pacing test (F8)", Pacing);
    Controls.Add(view);
    Controls.Add(bar);
    Controls.Add(footer);
    Shown += async (_, _) => await Init();
    FormClosed += (_, _) => {
      StopSpotify();
      reportTimer.Stop();
      reportTimer.Dispose();
      view.Dispose();
    };
  }

  void Add(string label, Func<Task> run) {
    Button b = new() { Text = label, AutoSize = true, Height = 32, ForeColor = Color.Gainsboro,
      BackColor = Color.FromArgb(30, 38, 56), FlatStyle = FlatStyle.Flat };
    b.FlatAppearance.BorderSize = 0;
    // Exceptions from a button action end up in the status bar rather than escaping the async void
    // click handler.
    b.Click += async (_, _) => { try { await run(); } catch (Exception ex) { Set("Could not complete action: " + ex.Message); } };
    bar.Controls.Add(b);
  }

  void Set(string text) { if (!IsDisposed) status.Text = text; }

  /// <summary>
  /// ExecuteScriptAsync returns the result as JSON text, so callers compare against literals such
  /// as "true", "null" or "0".
  /// </summary>
  async Task<string> Eval(string script) =>
    core is not null && ready ? await core.ExecuteScriptAsync(script) : "null";

  bool IsPage(string? value) => string.Equals(value, Page, StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Saves the window bounds and state before going borderless so that the second call can restore
  /// them exactly.
  /// </summary>
  void Flip() {
    if (verify) return;
    if (!full) {
      previousBounds = Bounds; previousState = WindowState;
      Screen screen = Screen.FromControl(this);
      // Switching to Normal first makes the screen-sized bounds apply to a plain window rather
      // than a maximized one.
      WindowState = FormWindowState.Normal;
      FormBorderStyle = FormBorderStyle.None;
      Bounds = screen.Bounds;
      bar.Hide(); footer.Hide();
      full = true;
      // The page is told about the mode through a body class so its layout can follow the host.
      _ = Eval("document.body.classList.add('native-full')");
    } else {
      FormBorderStyle = FormBorderStyle.Sizable;
      Bounds = previousBounds;
      WindowState = previousState;
      bar.Show(); footer.Show();
      full = false;
      _ = Eval("document.body.classList.remove('native-full')");
    }
  }

  protected override bool ShowWithoutActivation => verify;

  protected override bool ProcessCmdKey(ref Message msg, Keys keys) {
    // Escape only leaves fullscreen; outside fullscreen it falls through to normal handling.
    if (keys == Keys.F11 || (full && keys == Keys.Escape)) { Flip(); return true; }
    if (keys == Keys.F9) { _ = PlayLibrary(); return true; }
    if (keys == Keys.F8) { _ = Pacing(); return true; }
    return base.ProcessCmdKey(ref msg, keys);
  }

  async Task Init() {
    try {
      string assets = Path.Combine(AppContext.BaseDirectory, "assets");
      if (!File.Exists(Path.Combine(assets, "player.html")))
        throw new FileNotFoundException("The local renderer is missing.");
      Directory.CreateDirectory(root);
      var options = new CoreWebView2EnvironmentOptions {
        AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required"
      };
      string profile = Path.Combine(root, verify ? "Verify Profile" : "Profile");
      // Verify runs use a separate profile folder, so a self-check leaves the normal browsing
      // state untouched.
      var env = await CoreWebView2Environment.CreateAsync(null, profile, options);
      await view.EnsureCoreWebView2Async(env);
      core = view.CoreWebView2;
      // The self-check plays real audio, so it is muted.
      core.IsMuted = verify;
      CoreWebView2Settings settings = core.Settings;
      settings.AreDevToolsEnabled = false;
      settings.AreDefaultContextMenusEnabled = false;
      settings.AreHostObjectsAllowed = false;
      settings.IsStatusBarEnabled = false;
      settings.IsZoomControlEnabled = false;
      // Maps the assets folder to the virtual host; Deny blocks other origins from reaching these
      // files.
      core.SetVirtualHostNameToFolderMapping("umbra.invalid", assets,
        CoreWebView2HostResourceAccessKind.Deny);
      core.NavigationStarting += (_, e) => { if (!IsPage(e.Uri)) e.Cancel = true; };
      core.NewWindowRequested += (_, e) => { e.Handled = true; };
      core.PermissionRequested += (_, e) => {
        e.State = CoreWebView2PermissionState.Deny;
      };
      // Every request passes through the filter, and anything other than https on the default port
      // for /player.html on this host receives a local 403.
      core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
      core.WebResourceRequested += (_, e) => {
        if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out Uri? u) ||
            u.Scheme != "https" || u.Host != Origin[8..] ||
            !u.IsDefaultPort || u.AbsolutePath != "/player.html")
          e.Response = env.CreateWebResourceResponse(null, 403, "Offline player",
            "Content-Type: text/plain");
      };
      core.WebMessageReceived += (_, e) => {
        if (!IsPage(e.Source)) return;
        string? message;
        // Messages that are not strings are ignored.
        try { message = e.TryGetWebMessageAsString(); } catch { return; }
        if (message == "full" || (message == "exit-full" && full)) Flip();
        else if (message == "music") _ = PlayLibrary();
        else if (message == "pace") _ = Pacing();
      };
      // Key presses inside the focused page do not reach ProcessCmdKey, so this capture-phase
      // listener turns the same keys into messages for the handler above.
      await core.AddScriptToExecuteOnDocumentCreatedAsync(
        "if(location.href==='" + Page + "')addEventListener('keydown',e=>{\n" +
        " const k=e.key==='F11'?'full':e.key==='F9'?'music':e.key==='F8'?'pace':e.key==='Escape'?'exit-full':null;\n" +
        " if(k){e.preventDefault();e.stopImmediatePropagation();chrome.webview.postMessage(k);}\n" +
        "},true);");
      core.ProcessFailed += (_, _) => Set("Renderer stopped. Close and reopen the player.");
      core.NavigationCompleted += async (_, e) => {
        if (!e.IsSuccess) {
          Set("Renderer could not load.");
          if (verify) Proof(new { ok = false, reason = "navigation" });
          return;
        }
        ready = true;
        Set("Local only  •  F9 Windows Music   F11 fullscreen   Esc exit fullscreen");
        // In verify mode the self-check replaces the launch options, and no checkpoint timer is
        // started.
        if (verify) await Verify();
        else if (!launched) {
          launched = true;
          if (launchSpotify) {
            await StartSpotify();
            Flip();
            Activate(); view.Focus();
          } else if (launchLibrary) {
            // When a process by that name shows a window titled "UMBRA Stage", the player opens on
            // that window's screen, offset 30 pixels from its corner.
            Process? chrome = Process.GetProcessesByName("chrome")
              .FirstOrDefault(process => process.MainWindowTitle.StartsWith("UMBRA Stage"));
            if (chrome is not null && chrome.MainWindowHandle != IntPtr.Zero) {
              Screen screen = Screen.FromHandle(chrome.MainWindowHandle);
              Location = new Point(screen.Bounds.Left + 30, screen.Bounds.Top + 30);
            }
            // The resume point is passed to the page before the playlist loads, and only when it
            // is not the start of the first track.
            if (startIndex > 0 || startSeconds > 0)
              await Eval("window.umbraLibraryResume=" + JsonSerializer.Serialize(new { index = startIndex, seconds = startSeconds }));
            await PlayLibrary();
            if (!IsDisposed) { Flip(); Activate(); view.Focus(); }
          }
          // Cue tracing needs both flags, which is also the condition Record uses before saving
          // cue snapshots.
          if (cueTrace && launchSpotify) await Eval("window.umbraCueTrace?.enable()");
          reportTimer.Tick += async (_, _) => await Record();
          reportTimer.Start();
        }
      };
      core.Navigate(Page);
    } catch (Exception ex) {
      Set(ex.Message);
      if (verify) Proof(new { ok = false, reason = ex.Message });
    }
  }

  void StopSpotify() {
    // The field is cleared before the kill, which ends PumpSpotify's loop on its next check.
    Process? process = spotifyCapture;
    spotifyCapture = null;
    if (process is null) return;
    try { if (!process.HasExited) process.Kill(); } catch { }
    finally { process.Dispose(); }
  }

  async Task StartSpotify() {
    // The helper is looked up two folders above the app folder, under native.
    string helper = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "native", "UmbraSpotify.exe"));
    if (!File.Exists(helper))
      throw new InvalidOperationException("Spotify capture helper is missing.");
    // The page must confirm it can take the feed before the helper process starts.
    if (await Eval("window.umbraHostSpotify()") != "true")
      throw new InvalidOperationException("Spotify renderer unavailable.");
    var process = new Process {
      StartInfo = new ProcessStartInfo(helper) {
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true
      }
    };
    if (!process.Start()) {
      process.Dispose();
      throw new InvalidOperationException("Spotify capture did not start.");
    }
    StopSpotify();
    spotifyCapture = process;
    // The pump runs unawaited and stops by itself once this process is no longer the current
    // helper.
    _ = PumpSpotify(process);
    Set("Spotify desktop only | local diagnostics | F11 fullscreen");
  }

  async Task PumpSpotify(Process process) {
    try {
      // The loop stops when the form is disposed, when the helper is replaced or stopped, or when
      // its output ends.
      for (string? line; !IsDisposed && process == spotifyCapture && (line = await process.StandardOutput.ReadLineAsync()) is not null;) {
        // Lines longer than 4,500 characters are skipped without being parsed.
        if (line.Length > 4_500) continue;
        using JsonDocument report = JsonDocument.Parse(line);
        var root = report.RootElement;
        if (!root.TryGetProperty("state", out JsonElement stateElement)) continue;
        string? state = stateElement.GetString();
        // Only "features" reports with 9 to 12 values go to the page, wrapped with kind
        // "umbra-spotify".
        if (state == "features" && root.TryGetProperty("v", out JsonElement values) &&
            values.ValueKind == JsonValueKind.Array && values.GetArrayLength() is >= 9 and <= 12) {
          core?.PostWebMessageAsJson(JsonSerializer.Serialize(new {
            kind = "umbra-spotify",
            state,
            v = values.Clone()
          }));
        } else if (state is "capture-error" or "waiting-for-spotify") {
          core?.PostWebMessageAsJson(JsonSerializer.Serialize(new {
            kind = "umbra-spotify",
            state
          }));
        }
      }
    } catch (Exception) {
    }
  }

  async Task Record() {
    // Skips a tick if a save is still running, the page is not ready or the window is closing.
    if (reporting || !ready || IsDisposed) return;
    reporting = true;
    try {
      string checkpoint = await Eval("window.umbraLocalCheckpoint?.()??null");
      // Checkpoints over 64 KiB, absent ones and those that are not JSON objects are dropped.
      if (checkpoint == "null" || checkpoint.Length > 65_536 || IsDisposed) return;
      using var doc = JsonDocument.Parse(checkpoint);
      if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
      string latest = Path.Combine(root, "latest.json");
      // Each record is the page's checkpoint plus a UTC timestamp, and the same text goes to both
      // files.
      string wrapped = JsonSerializer.Serialize(new { checkedAt = DateTimeOffset.UtcNow, report = doc.RootElement.Clone() });
      // Writing to a .tmp file and then moving it means a reader never sees a partly written
      // latest.json.
      File.WriteAllText(latest + ".tmp", wrapped);
      if (File.Exists(latest)) File.Replace(latest + ".tmp", latest, null); else File.Move(latest + ".tmp", latest);
      string history = Path.Combine(root, "history.jsonl");
      // Once the history passes 2 MiB it becomes history.jsonl.previous, replacing the older copy,
      // and a new file is started.
      if (File.Exists(history) && new FileInfo(history).Length > 2L * 1024 * 1024)
        { File.Delete(history + ".previous"); File.Move(history, history + ".previous"); }
      File.AppendAllText(history, wrapped + Environment.NewLine);
      if (cueTrace && launchSpotify)
        await RecordCues(doc.RootElement.GetProperty("session").GetString());
    } catch (Exception) {
    } finally {
      reporting = false;
    }
  }

  async Task RecordCues(string? session) {
    if (string.IsNullOrEmpty(session) || IsDisposed) return;
    string snapshot = await Eval("window.umbraCueTrace?.snapshot()??null");
    // Snapshots over 125,000 characters are skipped; the cue log rotates the same way as the
    // history, but at 4 MiB.
    if (snapshot == "null" || snapshot.Length > 125_000 || IsDisposed) return;
    using JsonDocument cue = JsonDocument.Parse(snapshot);
    string path = Path.Combine(root, "cue-history.jsonl");
    if (File.Exists(path) && new FileInfo(path).Length > 4L * 1024 * 1024)
      { File.Delete(path + ".previous"); File.Move(path, path + ".previous"); }
    string wrapped = JsonSerializer.Serialize(new {
      checkedAt = DateTimeOffset.UtcNow, session, trace = cue.RootElement
    });
    File.AppendAllText(path, wrapped + Environment.NewLine);
  }

  async Task Pacing() {
    if (!ready || busy) return;
    busy = true;
    try {
      // The page answers true only when it can measure, so for example a stopped player gets the
      // hint below.
      string started = await Eval("localPace.start(15000)");
      if (started != "true") {
        Set("Play some music before measuring frame pacing.");
        return;
      }
      Set("Measuring this passage for 15 seconds…");
      // Polls every 500 ms for up to 38 tries, about 19 seconds, which leaves headroom after the
      // 15-second measurement.
      for (int attempt = 0; attempt < 38 && !IsDisposed; attempt++) {
        await Task.Delay(500);
        string result = await Eval("localPace.result");
        if (result == "null") continue;
        using var doc = JsonDocument.Parse(result);
        var value = doc.RootElement;
        // The raw result is saved as pacing.json before its fields are read, so a missing field
        // still leaves the file written and is reported by the catch.
        File.WriteAllText(Path.Combine(root, "pacing.json"), value.GetRawText());
        double draw = value.GetProperty("drawFps").GetDouble();
        double p95Draw = value.GetProperty("drawP95").GetDouble();
        int skips = value.GetProperty("budgetSkips").GetInt32();
        Set(string.Format(CultureInfo.CurrentCulture,
          "Pacing: {0:0.0} draws/s; p95 gap {1:0.0} ms; {2} budget skips. Saved locally.",
          draw, p95Draw, skips));
        return;
      }
      Set("No complete pacing sample. Keep the player visible during the next test.");
    } catch (Exception ex) {
      Set("Pacing test failed: " + ex.Message);
    } finally { busy = false; }
  }

  async Task OpenFiles() {
    using OpenFileDialog dialog = new() {
      Title = "Choose local audio to loop", Multiselect = true, CheckFileExists = true,
      RestoreDirectory = true, InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
      Filter = "Audio files|*.mp3;*.m4a;*.aac;*.wav;*.ogg;*.flac;*.opus"
    };
    if (dialog.ShowDialog(this) == DialogResult.OK)
      await PlayLibrary(dialog.FileNames.Where(p => Types.Contains(Path.GetExtension(p))).Take(500).ToArray());
  }

  static string[] SelectMusic() {
    string music = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
    if (string.IsNullOrEmpty(music) || !Directory.Exists(music)) return [];
    // Reparse points are skipped, so links cannot lead the scan into loops.
    var options = new EnumerationOptions {
      RecurseSubdirectories = true, IgnoreInaccessible = true,
      AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint
    };
    // Sorted case-insensitively before the cap, so the same folder always yields the same first
    // 500 files.
    return Directory.EnumerateFiles(music, "*", options)
      .Where(p => Types.Contains(Path.GetExtension(p))).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).Take(500).ToArray();
  }

  async Task<int> PlayLibrary(string[]? selected = null) {
    // Any live capture feed stops first, even when the load below is refused.
    StopSpotify();
    if (!ready || busy || core is null) return 0;
    busy = true;
    try {
      string[] files = selected ?? SelectMusic();
      if (files.Length == 0) { Set("No audio files found in Windows Music. Use Open files."); return 0; }
      string existing = await Eval("typeof libraryRun==='object'?libraryRun.files.length:0");
      // With no explicit selection and a playlist already loaded, playback resumes instead of
      // reloading, and the existing track count is returned.
      if (selected is null && existing != "0") {
        await Eval("if(media.paused)toggle(true)");
        return int.TryParse(existing, out int remembered) ? remembered : 0;
      }
      // Page script cannot put local paths into a file input, so the DevTools DOM methods find
      // #libraryFiles and set its files directly.
      string rootJson = await core.CallDevToolsProtocolMethodAsync("DOM.getDocument", "{\"depth\":0}");
      using var rootDoc = JsonDocument.Parse(rootJson);
      int documentId = rootDoc.RootElement.GetProperty("root").GetProperty("nodeId").GetInt32();
      string query = await core.CallDevToolsProtocolMethodAsync("DOM.querySelector",
        JsonSerializer.Serialize(new { nodeId = documentId, selector = "#libraryFiles" }));
      using var queryDoc = JsonDocument.Parse(query);
      int inputId = queryDoc.RootElement.GetProperty("nodeId").GetInt32();
      // DOM.querySelector reports node id 0 when nothing matches.
      if (inputId == 0) throw new InvalidOperationException("The local music control is missing.");
      await core.CallDevToolsProtocolMethodAsync("DOM.setFileInputFiles",
        JsonSerializer.Serialize(new { nodeId = inputId, files }));
      Set($"{files.Length} local tracks selected  •  Repeat all  •  No streaming account");
      return files.Length;
    } catch (Exception ex) {
      Set("Cannot start the library: " + ex.Message);
      // In verify mode the error is rethrown so that Verify's catch writes it into the failure
      // report.
      if (verify) throw;
      return 0;
    } finally { busy = false; }
  }

  /// <summary>
  /// Writes the verify report to verify.json and then closes the window, which ends the self-check
  /// run.
  /// </summary>
  void Proof<T>(T result) {
    File.WriteAllText(Path.Combine(root, "verify.json"), JsonSerializer.Serialize(result));
    Close();
  }

  /// <summary>
  /// Writes a short sine tone to a wav file.
  /// </summary>
  static void Wav(string file) {
    using var w = new BinaryWriter(File.Create(file));
    void Tag(string s) => w.Write(System.Text.Encoding.ASCII.GetBytes(s));
    // The RIFF size is 32,036, which is the 32,000 data bytes plus 36 header bytes, and the header
    // declares mono 16-bit PCM at 16,000 samples per second.
    Tag("RIFF"); w.Write(32036); Tag("WAVE");
    Tag("fmt "); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000);
    w.Write(32000); w.Write((short)2); w.Write((short)16);
    Tag("data"); w.Write(32000);
    // 16,000 samples at 16,000 per second give one second of audio per file.
    for (int i = 0; i < 16000; i++) w.Write((short)(4900 * Math.Sin(i * 0.031)));
  }

  async Task Verify() {
    try {
      string first = Path.Combine(root, "verify-a.wav");
      string second = Path.Combine(root, "verify-b.wav");
      Wav(first); Wav(second);
      // Two one-second tones give a quick loop: at least three starts with at least one wrap means
      // both tracks played and the list began again.
      int selected = await PlayLibrary([first, second]);
      // Polls every 250 ms for up to 32 tries, about 8 seconds, before reporting a timeout.
      for (int attempt = 0; attempt < 32; attempt++) {
        await Task.Delay(250);
        // The script returns a JSON string that ExecuteScriptAsync encodes once more, so it is
        // decoded to a string first and parsed afterwards.
        string? stats = JsonSerializer.Deserialize<string>(await Eval("JSON.stringify({starts:libraryRun.starts,wraps:libraryRun.wraps,skips:libraryRun.skipped,tracks:libraryRun.files.length,source:media.src.split(':')[0],audio:ctx?.state??null})"));
        if (stats != null) {
          using var statsDoc = JsonDocument.Parse(stats);
          var doc = statsDoc.RootElement;
          if (selected == 2 && doc.GetProperty("starts").GetInt32() >= 3 &&
              doc.GetProperty("wraps").GetInt32() >= 1 && doc.GetProperty("skips").GetInt32() == 0) {
            var loop = doc.Clone();
            // The second stage plays the real Music folder; an empty folder returns 0, which makes
            // the result fail.
            selected = await PlayLibrary(SelectMusic());
            await Task.Delay(850);
            // A short 1.6-second pacing run, checked after a 2.3-second wait, confirms that the
            // GPU renderer is drawing frames.
            string started = await Eval("localPace.start(1600)");
            await Task.Delay(2300);
            using var finalDoc = JsonDocument.Parse(await Eval("({tracks:libraryRun.files.length,starts:libraryRun.starts,local:!nativeMode,progress:media.currentTime,running:ctx?.state,gpuFrames:directOrbit?.stats.frames??0,gpu:glOrbitEnabled,pace:localPace.result!==null})"));
            var final = finalDoc.RootElement;
            bool ok = selected > 0 && final.GetProperty("tracks").GetInt32() == selected &&
              final.GetProperty("starts").GetInt32() > 0 && final.GetProperty("progress").GetDouble() > 0.1 &&
              final.GetProperty("local").GetBoolean() && started == "true" && final.GetProperty("pace").GetBoolean() &&
              final.GetProperty("gpu").GetBoolean() && final.GetProperty("gpuFrames").GetInt32() > 0;
            // The report keeps both the loop stats and the library stats along with the WebView2
            // runtime version.
            Proof(new { ok, playback = loop, library = final.Clone(), runtime = core!.Environment.BrowserVersionString });
            return;
          }
        }
      }
      string current = await Eval("JSON.stringify({tracks:libraryRun.files.length,starts:libraryRun.starts,wraps:libraryRun.wraps,skips:libraryRun.skipped,ready:media.readyState,paused:media.paused,audio:ctx?.state})");
      Proof(new { ok = false, reason = "Local loop did not advance and wrap before timeout.", state = current });
    } catch (Exception ex) { Proof(new { ok = false, reason = ex.Message }); }
  }
}
