/*
 * End-to-end tests of the player: each test starts a Session with one music track per number in
 * its list and optional command-line flags, then drives it through toolbar buttons, window keys,
 * keys sent to the page or chosen files. Results are checked by polling with Session.Until against
 * the status text, page script results and files under Session.Data. Page results come back as
 * JSON text, so strings carry their quotes and booleans read "true" or "false". Test
 * parallelization is switched off for the whole assembly because the tests share the files under
 * Session.Data, the capture WAV in the temp folder and the process-wide CAPTURE_WAV variable.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PlayerTests {
  /// <summary>
  /// The checkpoint file and its history, which both the checkpoint test and the cue-trace test
  /// read back.
  /// </summary>
  static readonly string Latest = Path.Combine(Session.Data, "latest.json");
  static readonly string History = Path.Combine(Session.Data, "history.jsonl");

  static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

  /// <summary>
  /// Fullscreen counts only when the window and the page agree: no border, the Open files button
  /// hidden, and the page's body carrying the native-full class. A half-finished switch reads as
  /// not fullscreen.
  /// </summary>
  static bool Full(Session s) => s.On(() => s.Form.FormBorderStyle == FormBorderStyle.None && !s.Button("Open files").Visible) &&
    s.Page("document.body.classList.contains('native-full')") == "true";

  [Fact]
  public void StartOpensTheWindowAndLoadsThePage() {
    using var s = new Session([2]);
    s.Ready();
    // The toolbar is the form's single FlowLayoutPanel, and its buttons must appear in exactly
    // this order.
    Assert.Equal(["Play Windows Music", "Open files", "Play / pause", "Fullscreen (F11)", "Pacing test (F8)"],
      s.On(() => s.Form.Controls.OfType<FlowLayoutPanel>().Single().Controls.Cast<Control>().Select(c => c.Text).ToArray()));
    Assert.Equal("Local only  •  F9 Windows Music   F11 fullscreen   Esc exit fullscreen", s.Status);
    // The title comes back as JSON text, quotes included.
    Assert.Equal("\"UMBRA Stage\"", s.Page("document.title"));
  }

  [Fact]
  public void PlayWindowsMusicLoopsTheFolderAndResumesWhenPressedAgain() {
    using var s = new Session([1, 1]);
    s.Ready();
    s.Click("Play Windows Music");
    // Two tracks give "2 local tracks selected", and Repeat all is what lets the loop wrap.
    Session.Until(() => s.Status == "2 local tracks selected  •  Repeat all  •  No streaming account");
    // wraps>=1 with starts>=3 means both tracks played and the list started over; skipped===0
    // means neither track failed to load.
    Session.Until(() => s.Page("libraryRun.wraps>=1&&libraryRun.starts>=3&&libraryRun.skipped===0") == "true");
    // Pausing from the page side, so the next press of the button has to resume the paused track
    // rather than load the folder again.
    s.Page("toggle(false)");
    s.Click("Play Windows Music");
    Session.Until(() => s.Page("!media.paused") == "true");
    // Resumed, not reloaded: the loop's counts go on.
    Assert.Equal("true", s.Page("libraryRun.wraps>=1"));
  }

  [Fact]
  public void MusicKeysInTheWindowAndInThePageReachTheLibrary() {
    using var s = new Session([2]);
    s.Ready();
    // F9 in the window starts the library just as the button does.
    s.Key(Keys.F9);
    Session.Until(() => s.Page("!media.paused") == "true");
    Assert.StartsWith("1 local tracks selected", s.Status);
    s.Page("toggle(false)");
    // The same key sent inside the page must reach the library as well.
    s.PageKey("F9");
    Session.Until(() => s.Page("!media.paused") == "true");
  }

  [Fact]
  public void EmptyMusicFolderSaysSo() {
    using var s = new Session([]);
    s.Ready();
    s.Click("Play Windows Music");
    Session.Until(() => s.Status == "No audio files found in Windows Music. Use Open files.");
    // libraryRun stays null, so no run was created for an empty folder.
    Assert.Equal("null", s.Page("libraryRun"));
  }

  [Fact]
  public void OpenFilesReplacesTheListWithTheChosenAudioAndSkipsWhatFailsToLoad() {
    using var s = new Session([1]);
    s.Ready();
    s.Click("Play Windows Music");
    // Waiting for the first start makes the choice below replace a list that is already playing.
    Session.Until(() => s.Page("libraryRun?.starts") == "1");
    string chosen = Path.Combine(Session.Home, "chosen");
    Directory.CreateDirectory(chosen);
    // The upper-case LOUD.WAV checks that the audio extension is matched regardless of case.
    string bad = Path.Combine(chosen, "broken.wav"), good = Path.Combine(chosen, "LOUD.WAV"), text = Path.Combine(chosen, "notes.txt");
    File.WriteAllText(bad, "not audio");
    Session.Tone(good, 1);
    File.WriteAllText(text, "");
    s.Choose(bad, good, text);
    // The text file is not audio; the broken file is passed over and the loop goes on.
    Session.Until(() => s.Page("libraryRun.files.map(f=>f.name).join()") == "\"broken.wav,LOUD.WAV\"");
    // skipped>=1 shows broken.wav was passed over; starts>=2 and wraps>=1 show that the loop still
    // reached LOUD.WAV and came round again.
    Session.Until(() => s.Page("libraryRun.skipped>=1&&libraryRun.starts>=2&&libraryRun.wraps>=1") == "true");
    Assert.StartsWith("2 local tracks selected", s.Status);
  }

  [Fact]
  public void PlayPauseTogglesPlayback() {
    using var s = new Session([3]);
    s.Ready();
    s.Click("Play Windows Music");
    Session.Until(() => s.Page("!media.paused") == "true");
    s.Click("Play / pause");
    Session.Until(() => s.Page("media.paused") == "true");
    s.Click("Play / pause");
    Session.Until(() => s.Page("media.paused") == "false");
  }

  [Fact]
  public void FullscreenComesFromButtonAndKeysAndEscapeLeavesIt() {
    using var s = new Session([1]);
    s.Ready();
    // The bounds are kept so the test can check that leaving fullscreen restores the window
    // exactly.
    var bounds = s.On(() => s.Form.Bounds);
    s.Click("Fullscreen (F11)");
    Session.Until(() => Full(s));
    // Fullscreen fills the whole screen the form is on.
    Assert.Equal(s.On(() => Screen.FromControl(s.Form).Bounds), s.On(() => s.Form.Bounds));
    s.Key(Keys.Escape);
    Session.Until(() => !Full(s));
    Assert.Equal(bounds, s.On(() => s.Form.Bounds));
    s.Key(Keys.F11);
    Session.Until(() => Full(s));
    s.PageKey("Escape");
    Session.Until(() => !Full(s));
    // Outside fullscreen Escape does nothing.
    s.PageKey("Escape");
    // After the ignored Escape, F11 from inside the page must still enter fullscreen.
    s.PageKey("F11");
    Session.Until(() => Full(s));
  }

  [Fact]
  public void PacingMeasuresWhatPlaysAndHoldsOffLoadsAndSecondRuns() {
    using var s = new Session([30]);
    s.Ready();
    s.Click("Pacing test (F8)");
    // A pacing run is refused while nothing is playing.
    Session.Until(() => s.Status == "Play some music before measuring frame pacing.");
    s.Click("Play Windows Music");
    Session.Until(() => s.Page("!media.paused") == "true");
    s.Key(Keys.F8);
    // The run lasts 15 seconds, and the checks below happen inside that window.
    Session.Until(() => s.Status == "Measuring this passage for 15 seconds…");
    string other = Path.Combine(Session.Home, "other.wav");
    Session.Tone(other, 1);
    // A load during the run is refused, and a second run does not start.
    s.Choose(other);
    s.PageKey("F8");
    // The pause gives the refused load and the refused second run time to show, if either were
    // wrongly taken.
    System.Threading.Thread.Sleep(1000);
    Assert.Equal("Measuring this passage for 15 seconds…", s.Status);
    // The list still holds only the track that was playing, so the load during the run was
    // refused.
    Assert.Equal("1", s.Page("libraryRun.files.length"));
    Session.Until(() => s.Status.StartsWith("Pacing: "));
    // The run saves its numbers to pacing.json; more than 10 draws a second counts as a working
    // render loop.
    var pacing = Json(File.ReadAllText(Path.Combine(Session.Data, "pacing.json")));
    Assert.True(pacing.GetProperty("drawFps").GetDouble() > 10);
    // For example "Pacing: 58.7 draws/s; p95 gap 21.4 ms; 0 budget skips. Saved locally." matches;
    // the message is passed along so a failure shows the real status.
    Assert.True(Regex.IsMatch(s.Status, @"^Pacing: \d+\.\d draws/s; p95 gap \d+\.\d ms; \d+ budget skips\. Saved locally\.$"), s.Status);
    // Once the run is over, the same file is accepted and replaces the list.
    s.Choose(other);
    Session.Until(() => s.Page("libraryRun.files.length") == "1" && s.Page("libraryRun.files[0].name") == "\"other.wav\"");
  }

  [Fact]
  public void VerifyRunsHiddenWritesItsReportAndCloses() {
    using (var s = new Session([2], "--verify")) {
      // With --verify there is no window to drive; the session only waits for the player to close
      // by itself.
      Session.Until(() => s.Closed, 30);
      var report = Json(File.ReadAllText(Path.Combine(Session.Data, "verify.json")));
      Assert.True(report.GetProperty("ok").GetBoolean(), report.GetRawText());
      // The report names the browser runtime version, so it must not be empty.
      Assert.NotEqual("", report.GetProperty("runtime").GetString());
    }
    // With no music the second stage has nothing to play, so the check fails.
    using (var s = new Session([], "--verify")) {
      Session.Until(() => s.Closed, 30);
      Assert.False(Json(File.ReadAllText(Path.Combine(Session.Data, "verify.json"))).GetProperty("ok").GetBoolean());
    }
  }

  [Fact]
  public void LibraryLaunchResumesTheMusicFolderThenGoesFullscreen() {
    // The resume arguments are a track index and a position: the test expects track 1 (the second,
    // zero-based) to start at 2.5 s or later.
    using var s = new Session([1, 4], "--library", "--resume", "1", "2.5");
    Session.Until(() => Full(s));
    Assert.StartsWith("2 local tracks selected", s.Status);
    Session.Until(() => s.Page("libraryRun.starts") == "1");
    // window.umbraLibraryResume must be cleared after use, so the position is applied only once.
    Assert.Equal("true", s.Page("libraryRun.index===1&&media.currentTime>=2.5&&window.umbraLibraryResume===undefined"));
  }

  [Fact]
  public void CheckpointsReplaceLatestAndRotateTheHistory() {
    // --cue-trace is given without --spotify, so the last assertion can check that it alone saves
    // no cues.
    using var s = new Session([20], "--cue-trace");
    // Stale files are seeded first, so the test can tell they were replaced rather than left
    // alone.
    File.WriteAllText(Latest, "old");
    File.WriteAllText(History + ".previous", "old");
    // The history starts one byte over 2 MiB (2,097,153 bytes), which is enough to make the next
    // checkpoint rotate it.
    File.WriteAllText(History, new string('x', 2 * 1024 * 1024 + 1));
    s.Ready();
    s.Click("Play Windows Music");
    // The checkpoint arrives on the player's own schedule, hence the longer wait.
    Session.Until(() => File.ReadAllText(Latest) != "old", 25);
    var latest = Json(File.ReadAllText(Latest));
    var report = latest.GetProperty("report");
    // The saved report belongs to the running page's session, not to an earlier one.
    Assert.Equal(Json(s.Page("window.umbraLocalCheckpoint()")).GetProperty("session").GetString(), report.GetProperty("session").GetString());
    Assert.Equal("local", report.GetProperty("mode").GetString());
    Assert.Equal(1, report.GetProperty("tracks").GetInt32());
    // After rotation the history holds exactly one line, and that line is the new latest
    // checkpoint.
    Assert.Equal([File.ReadAllText(Latest)], File.ReadAllLines(History));
    // The oversized history became .previous, replacing the old one, at its full 2,097,153 bytes.
    Assert.Equal(2 * 1024 * 1024 + 1, new FileInfo(History + ".previous").Length);
    // No temporary file may remain once latest.json has been written.
    Assert.False(File.Exists(Latest + ".tmp"));
    // Cue traces are saved only with --spotify as well.
    Assert.False(File.Exists(Path.Combine(Session.Data, "cue-history.jsonl")));
  }

  [Fact]
  public void PageGetsNothingButItselfAndCannotNavigateAway() {
    using var s = new Session([1]);
    s.Ready();
    // The session id is kept so the test can later tell whether the page was reloaded.
    string session = s.Page("session");
    s.Page("window.codes=[];for(const u of ['/other.txt','/player.html','/player.html?renderer=gpu'])" +
      "fetch(u).then(r=>codes.push(r.status))");
    Session.Until(() => s.Page("codes.length") == "3");
    // Only the player page itself is served, with or without a query; any other path gets 403.
    Assert.Equal("[403,200,200]", s.Page("codes"));
    s.Page("location.href='https://umbra.invalid/elsewhere.html'");
    System.Threading.Thread.Sleep(1500);
    // An unchanged session id shows the page neither navigated away nor reloaded.
    Assert.Equal(session, s.Page("session"));
  }

  /// <summary>
  /// The capture WAV sits in the shared temp folder, which is one more reason the tests cannot run
  /// in parallel.
  /// </summary>
  static readonly string Capture = Path.Combine(Path.GetTempPath(), "umbra-capture.wav");

  /// <summary>
  /// Points the capture helper at a pulsing tone, each pulse an onset.
  /// </summary>
  static void Capturing() {
    // A 3-unit tone with pulses, so the feed rises sharply at each pulse.
    Session.Tone(Capture, 3, pulses: true);
    // The variable is set for the whole test process, so the helper started by the player inherits
    // it.
    Environment.SetEnvironmentVariable("CAPTURE_WAV", Capture);
  }

  /// <summary>
  /// The helper counts as running when any /proc entry's command line names UmbraSpotify.exe.
  /// Entries with no readable cmdline, such as processes that have already ended or non-process
  /// folders, throw IOException and count as no match.
  /// </summary>
  static bool HelperRuns() => Directory.GetDirectories("/proc").Any(p => {
    try { return File.ReadAllText(Path.Combine(p, "cmdline")).Contains("UmbraSpotify.exe"); } catch (IOException) { return false; }
  });

  [Fact]
  public void SpotifyFeedDrivesTheOrbitFullscreen() {
    Capturing();
    using var s = new Session([], "--spotify");
    // --spotify sets this status, then goes fullscreen by itself.
    Session.Until(() => s.Status == "Spotify desktop only | local diagnostics | F11 fullscreen");
    Session.Until(() => Full(s));
    // The feed holds the helper's nine values, and a first value (the level) above 0.1 shows real
    // sound arriving.
    Session.Until(() => s.Page("feed?.length===9&&feed[0]>0.1") == "true");
    Assert.Equal("\"spotify\"", s.Page("umbraLocalCheckpoint().mode"));
  }

  [Fact]
  public void SpotifyWithoutTheFileWaitsAndAFileThatIsNotWavFails() {
    Environment.SetEnvironmentVariable("CAPTURE_WAV", Capture);
    // A file that exists but is not WAV makes the helper report a capture error.
    File.WriteAllText(Capture, "not a wav");
    using (var s = new Session([], "--spotify"))
      Session.Until(() => s.Page("note.textContent") == "\"Spotify capture failed.\"");
    // With the file gone, the helper reports that it is waiting instead.
    File.Delete(Capture);
    using (var s = new Session([], "--spotify"))
      Session.Until(() => s.Page("note.textContent==='Waiting for the Spotify desktop app\u2026'") == "true");
  }

  [Fact]
  public void CueTraceIsSavedWithEachCheckpoint() {
    Capturing();
    using var s = new Session([], "--spotify", "--cue-trace");
    string cues = Path.Combine(Session.Data, "cue-history.jsonl");
    // The cue file first appears with a checkpoint, hence the longer wait.
    Session.Until(() => File.Exists(cues), 25);
    // Single() requires exactly one cue line, one for the first checkpoint.
    var line = Json(File.ReadAllLines(cues).Single());
    var report = Json(File.ReadAllText(Latest)).GetProperty("report");
    Assert.Equal(report.GetProperty("session").GetString(), line.GetProperty("session").GetString());
    Assert.Equal("spotify", report.GetProperty("mode").GetString());
    // Throws, and so fails the test, unless checkedAt parses as a date and time.
    line.GetProperty("checkedAt").GetDateTimeOffset();
    var cue = line.GetProperty("trace").GetProperty("cues")[0];
    // The pulsing tone makes an onset the first cue, and each cue carries all nine feed values.
    Assert.Equal("onset", cue.GetProperty("kind").GetString());
    Assert.Equal(9, cue.GetProperty("values").GetArrayLength());
  }

  [Fact]
  public void PlayingMusicDuringACaptureEndsTheHelperAndPlaysLocally() {
    Capturing();
    using var s = new Session([2], "--spotify");
    Session.Until(() => s.Page("feed?.length") == "9");
    // The helper must be running during capture, or the check that it ends below would prove
    // nothing.
    Assert.True(HelperRuns());
    s.Key(Keys.F9);
    // F9 leaves Spotify mode and plays the one local track.
    Session.Until(() => s.Page("!nativeMode&&!media.paused&&libraryRun.files.length===1") == "true");
    // Switching to local playback ends the capture helper.
    Session.Until(() => !HelperRuns());
  }
}
