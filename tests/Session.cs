/*
 * Runs the program as Program.Main joins it, on a thread of its own, with HOME pointed at the
 * tests' folder by test.runsettings, and reaches its window, buttons, keys and page as a user
 * would.
 */
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed class Session : IDisposable {
  public static readonly string Home = Environment.GetEnvironmentVariable("HOME")!;
  public static readonly string Music = Path.Combine(Home, "Music");
  public static readonly string Data = Path.Combine(Home, ".local", "share", "UMBRA Fullscreen Player");
  // Mono binds its Windows Forms synchronization context to the first thread that runs a message
  // loop, so every run takes its turn on one thread.
  static readonly BlockingCollection<(string[] args, ManualResetEventSlim done)> runs = new();
  static readonly Thread ui = UiThread();
  readonly ManualResetEventSlim done = new();
  public readonly Player Form;

  // Starts on a fresh Music folder holding a tone of each length given, and no data.
  public Session(double[] tones, params string[] args) {
    // The last run's browser helpers may still be writing there as they end.
    for (int tries = 0; Directory.Exists(Home); tries++)
      try { Directory.Delete(Home, true); } catch (IOException) when (tries < 50) { Thread.Sleep(100); }
    Directory.CreateDirectory(Music);
    for (int i = 0; i < tones.Length; i++) Tone(Path.Combine(Music, $"track{i + 1}.wav"), tones[i]);
    Directory.CreateDirectory(Data);
    runs.Add((args, done));
    Player? form = null;
    Until(() => (form = Application.OpenForms.OfType<Player>().FirstOrDefault()) is not null);
    Form = form!;
  }

  static Thread UiThread() {
    var thread = new Thread(() => {
      foreach (var (args, done) in runs.GetConsumingEnumerable()) {
        try { typeof(Player).Assembly.EntryPoint.Invoke(null, [args]); } finally { done.Set(); }
      }
    }) { IsBackground = true };
    thread.SetApartmentState(ApartmentState.STA);
    thread.Start();
    return thread;
  }

  // With pulses the tone sounds and rests by turns, a quarter second each, so each pulse is an onset.
  public static void Tone(string file, double seconds, bool pulses = false) {
    int count = (int)(16000 * seconds);
    using var w = new BinaryWriter(File.Create(file));
    w.Write("RIFF".ToCharArray()); w.Write(36 + count * 2); w.Write("WAVEfmt ".ToCharArray());
    w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
    w.Write("data".ToCharArray()); w.Write(count * 2);
    for (int i = 0; i < count; i++) w.Write((short)(pulses && i / 4000 % 2 == 1 ? 0 : 8000 * Math.Sin(i * 0.06)));
  }

  public static void Until(Func<bool> done, int seconds = 20) {
    for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); Thread.Sleep(100))
      if (DateTime.UtcNow > end) throw new TimeoutException("Timed out waiting.");
  }

  public T On<T>(Func<T> run) => (T)Form.Invoke(run);

  public void On(Action run) => Form.Invoke(run);

  public bool Closed => done.IsSet;

  public string Status => On(() => Form.Controls.OfType<StatusStrip>().Single().Items[0].Text);

  // The script's result as JSON text, "null" before the browser is up.
  public string Page(string script) => On(() => Form.Controls.OfType<WebView2>().Single().CoreWebView2?.ExecuteScriptAsync(script) ?? Task.FromResult("null")).Result;

  public void Ready() => Until(() => Status.StartsWith("Local only"));

  public void Click(string label) => On(() => Button(label).PerformClick());

  public Button Button(string label) =>
    Form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == label);

  // A key pressed in the window reaches the form's command keys.
  public void Key(Keys key) => On(() => {
    typeof(Form).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)!
      .Invoke(Form, [new Message(), key]);
  });

  public void PageKey(string key) => Page($"dispatchEvent(new KeyboardEvent('keydown',{{key:'{key}'}}))");

  // Types the paths into the Open files dialog and opens them.
  public void Choose(params string[] files) {
    Form.BeginInvoke(new Action(() => Button("Open files").PerformClick()));
    Form? dialog = null;
    Until(() => (dialog = On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is not Player))) is not null);
    On(() => {
      var controls = dialog!.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>().Prepend(c)).ToList();
      controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text =
        string.Join(" ", files.Select(f => $"\"{f}\""));
      controls.OfType<Button>().Single(b => b.Text.Replace("&", "") == "Open").PerformClick();
    });
  }

  public void Dispose() {
    if (!Closed) On(() => Form.Close());
    done.Wait(10_000);
  }
}
