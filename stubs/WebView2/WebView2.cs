/*
 * Stand-in for the WebView2 control and its runtime, which exist only on Windows. It has only the
 * members that Player.cs uses and hands the page to Debian's headless Chromium over the DevTools
 * protocol: every request is paused and answered here, page messages come back through a binding,
 * and events are raised on the UI thread. Headless Chromium shows no window, prompt or sound, so
 * the control itself stays an empty panel.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.WinForms {
  public class WebView2 : Control {
    /// <summary>
    /// This stub only stores the color, unlike the real control, which paints it behind the page
    /// before and where content does not cover it.
    /// </summary>
    public Color DefaultBackgroundColor { get; set; }
    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment env) {
      CoreWebView2 ??= await CoreWebView2.Start(env, this);
    }
  }
}

namespace Microsoft.Web.WebView2.Core {
  public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
  public enum CoreWebView2WebResourceContext { All }
  public enum CoreWebView2PermissionState { Default, Allow, Deny }

  public class CoreWebView2EnvironmentOptions {
    public string? AdditionalBrowserArguments { get; set; }
  }

  public class CoreWebView2Environment {
    internal string Profile = "", Arguments = "";
    public string BrowserVersionString { get; internal set; } = "";

    // The browser is always Debian's chromium on the PATH, so the executable folder is not used.
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder,
        string userDataFolder, CoreWebView2EnvironmentOptions? options) =>
      Task.FromResult(new CoreWebView2Environment {
        Profile = Path.GetFullPath(userDataFolder), Arguments = options?.AdditionalBrowserArguments ?? ""
      });

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode,
        string reasonPhrase, string headers) => new(content, statusCode, reasonPhrase, headers);
  }

  public class CoreWebView2WebResourceResponse {
    internal readonly byte[] Body;
    internal readonly int Status;
    internal readonly string Reason;
    internal readonly object[] Headers;

    internal CoreWebView2WebResourceResponse(Stream? content, int status, string reason, string headers) {
      var copy = new MemoryStream();
      using (content) content?.CopyTo(copy);
      Body = copy.ToArray(); Status = status; Reason = reason;
      // "Name: value" lines, as the real runtime takes them.
      Headers = headers.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
        .Select(line => line.Split(new[] { ':' }, 2)).Where(pair => pair.Length == 2)
        .Select(pair => (object)new { name = pair[0].Trim(), value = pair[1].Trim() }).ToArray();
    }
  }

  /// <summary>
  /// These settings are stored and never read in this stub, so dev tools, context menus, host
  /// objects, the status bar and zoom stay as headless Chromium has them. The real control applies
  /// each of them.
  /// </summary>
  public class CoreWebView2Settings {
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreHostObjectsAllowed { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
  }

  public class CoreWebView2WebResourceRequest {
    public string Uri { get; internal set; } = "";
  }

  public class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
    public CoreWebView2WebResourceRequest Request { get; } = new();
    public CoreWebView2WebResourceResponse? Response { get; set; }
  }

  public class CoreWebView2NavigationStartingEventArgs : EventArgs {
    public string Uri { get; internal set; } = "";
    public bool Cancel { get; set; }
  }

  public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
    public bool IsSuccess { get; internal set; }
  }

  public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
    internal JsonElement Message;
    public string Source { get; internal set; } = "";

    public string TryGetWebMessageAsString() => Message.ValueKind == JsonValueKind.String ?
      Message.GetString()! : throw new ArgumentException("The web message is not a string.");
  }

  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
    public bool Handled { get; set; }
  }

  public class CoreWebView2PermissionRequestedEventArgs : EventArgs {
    public CoreWebView2PermissionState State { get; set; }
  }

  public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

  public class CoreWebView2 {
    /// <summary>
    /// Runs before the page's own script: window.chrome.webview posts through the binding with the
    /// sender's URL, and is an EventTarget for the host's messages.
    /// </summary>
    const string Bridge = "(()=>{const post=window.umbraWebviewPost,w=new EventTarget();" +
      "w.postMessage=m=>post(JSON.stringify({source:location.href,message:m}));" +
      "window.chrome=window.chrome||{};window.chrome.webview=w;})();";
    readonly Process browser;
    readonly ClientWebSocket socket = new();
    readonly SynchronizationContext ui;
    /// <summary>
    /// Only one send may be in flight on a socket at a time.
    /// </summary>
    readonly SemaphoreSlim sending = new(1, 1);
    readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> waiting = new();
    readonly List<Regex> filters = new();
    readonly Dictionary<string, string> folders = new(StringComparer.OrdinalIgnoreCase);
    int next;
    bool closing;

    public CoreWebView2Environment Environment { get; }
    public CoreWebView2Settings Settings { get; } = new();
    /// <summary>
    /// Setting this does nothing in this stub, unlike the real control, where true mutes the page's
    /// audio.
    /// </summary>
    public bool IsMuted { get; set; }
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
#pragma warning disable CS0067 // headless Chromium asks for no permission and opens no window
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
#pragma warning restore CS0067

    CoreWebView2(CoreWebView2Environment env, Process browser) {
      Environment = env; this.browser = browser;
      ui = SynchronizationContext.Current ?? new SynchronizationContext();
    }

    internal static async Task<CoreWebView2> Start(CoreWebView2Environment env, Control view) {
      Directory.CreateDirectory(env.Profile);
      // A stale port file would point at a browser that is gone.
      string portFile = Path.Combine(env.Profile, "DevToolsActivePort");
      File.Delete(portFile);
      var browser = new Process {
        StartInfo = new ProcessStartInfo("chromium", "--headless --no-sandbox --remote-debugging-port=0 " +
          $"--user-data-dir=\"{env.Profile}\" --no-first-run --disable-background-networking " +
          $"--disable-component-update --disable-sync {env.Arguments} about:blank") {
          UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        }
      };
      browser.Start();
      // Its log is read and dropped so that a full pipe never stalls it.
      browser.BeginOutputReadLine(); browser.BeginErrorReadLine();
      var core = new CoreWebView2(env, browser);
      // Disposing the control ends the browser, even while it is still starting.
      view.Disposed += (_, _) => core.Close();
      try {
        string[] port = [];
        for (int wait = 0; port.Length < 2; wait++) {
          // A browser that quits here most often found another one still running on this profile.
          if (browser.HasExited || wait > 300)
            throw new InvalidOperationException($"Chromium did not start on {env.Profile}; is another browser using it?");
          await Task.Delay(100);
          try { port = File.ReadAllLines(portFile); } catch (IOException) { }
        }
        using var client = new WebClient { Proxy = null };
        using var targets = JsonDocument.Parse(await client.DownloadStringTaskAsync($"http://127.0.0.1:{port[0]}/json/list"));
        string page = targets.RootElement.EnumerateArray().First(t => t.GetProperty("type").GetString() == "page")
          .GetProperty("webSocketDebuggerUrl").GetString()!;
        await core.socket.ConnectAsync(new Uri(page), CancellationToken.None);
        _ = Task.Run(core.Receive);
        string product = (await core.Call("Browser.getVersion")).GetProperty("product").GetString()!;
        env.BrowserVersionString = product.Substring(product.IndexOf('/') + 1);
        await core.Call("Page.enable");
        await core.Call("Runtime.enable");
        await core.Call("Runtime.addBinding", new { name = "umbraWebviewPost" });
        await core.Call("Page.addScriptToEvaluateOnNewDocument", new { source = Bridge });
        await core.Call("Fetch.enable", new { patterns = new[] { new { urlPattern = "*" } } });
        return core;
      } catch {
        core.Close();
        throw;
      }
    }

    internal void Close() {
      closing = true;
      // Chromium's helper processes end with the browser process, and the profile is free once
      // it has gone.
      try { if (!browser.HasExited) { browser.Kill(); browser.WaitForExit(5000); } } catch (Exception) { }
      socket.Abort();
    }

    public void Navigate(string uri) => _ = Navigation(uri);

    async Task Navigation(string uri) {
      bool failed;
      try { failed = (await Call("Page.navigate", new { url = uri })).TryGetProperty("errorText", out _); }
      catch (Exception) { failed = true; }
      // Success is told by Page.loadEventFired.
      if (failed) NavigationCompleted?.Invoke(this, new() { IsSuccess = false });
    }

    /// <summary>
    /// The result as JSON text: "null" for undefined, for a value JSON can't hold, or for a script
    /// that throws.
    /// </summary>
    public async Task<string> ExecuteScriptAsync(string script) {
      var answer = await Call("Runtime.evaluate", new { expression = script, returnByValue = true });
      return !answer.TryGetProperty("exceptionDetails", out _) &&
        answer.GetProperty("result").TryGetProperty("value", out JsonElement value) ? value.GetRawText() : "null";
    }

    public async Task<string> CallDevToolsProtocolMethodAsync(string method, string parametersAsJson) =>
      (await Send(method, parametersAsJson)).GetRawText();

    public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script) =>
      (await Call("Page.addScriptToEvaluateOnNewDocument", new { source = script })).GetProperty("identifier").GetString()!;

    /// <summary>
    /// The access kind is ignored here: every paused request for the host is served from the
    /// folder. The real control applies the given kind.
    /// </summary>
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath,
        CoreWebView2HostResourceAccessKind accessKind) => folders[hostName] = folderPath;

    /// <summary>
    /// The URI may hold * wildcards; every request here is a page's, so the context is not told
    /// apart.
    /// </summary>
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) =>
      filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase));

    public async void PostWebMessageAsJson(string webMessageAsJson) {
      try {
        await Call("Runtime.evaluate", new {
          expression = $"window.chrome.webview.dispatchEvent(new MessageEvent('message',{{data:{webMessageAsJson}}}))"
        });
      } catch (Exception) { }
    }

    Task<JsonElement> Call(string method, object? parameters = null) =>
      Send(method, JsonSerializer.Serialize(parameters ?? new { }));

    async Task<JsonElement> Send(string method, string parameters) {
      int id = Interlocked.Increment(ref next);
      var answer = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
      waiting[id] = answer;
      byte[] text = Encoding.UTF8.GetBytes($"{{\"id\":{id},\"method\":{JsonSerializer.Serialize(method)},\"params\":{parameters}}}");
      await sending.WaitAsync();
      try { await socket.SendAsync(new ArraySegment<byte>(text), WebSocketMessageType.Text, true, CancellationToken.None); }
      catch { waiting.TryRemove(id, out _); throw; }
      finally { sending.Release(); }
      JsonElement reply = await answer.Task;
      if (reply.TryGetProperty("error", out JsonElement error))
        throw new InvalidOperationException(method + ": " + error.GetProperty("message").GetString());
      return reply.GetProperty("result");
    }

    async Task Receive() {
      var buffer = new byte[65536];
      var message = new MemoryStream();
      try {
        while (true) {
          var part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
          if (part.MessageType == WebSocketMessageType.Close) break;
          message.Write(buffer, 0, part.Count);
          // A message can span several frames.
          if (!part.EndOfMessage) continue;
          JsonElement item;
          using (var doc = JsonDocument.Parse(message.ToArray())) item = doc.RootElement.Clone();
          message.SetLength(0);
          if (!item.TryGetProperty("id", out JsonElement id)) ui.Post(_ => Dispatch(item), null);
          else if (waiting.TryRemove(id.GetInt32(), out var answer)) answer.TrySetResult(item);
        }
      } catch (Exception) { }
      foreach (int id in waiting.Keys)
        if (waiting.TryRemove(id, out var answer)) answer.TrySetException(new InvalidOperationException("The browser has gone."));
      if (!closing) ui.Post(_ => ProcessFailed?.Invoke(this, new()), null);
    }

    async void Dispatch(JsonElement item) {
      try {
        JsonElement args = item.GetProperty("params");
        switch (item.GetProperty("method").GetString()) {
          case "Page.loadEventFired":
            NavigationCompleted?.Invoke(this, new() { IsSuccess = true });
            break;
          case "Runtime.bindingCalled" when args.GetProperty("name").GetString() == "umbraWebviewPost":
            using (var doc = JsonDocument.Parse(args.GetProperty("payload").GetString()!)) {
              var root = doc.RootElement;
              WebMessageReceived?.Invoke(this, new() {
                Source = root.GetProperty("source").GetString()!,
                Message = root.TryGetProperty("message", out JsonElement m) ? m.Clone() : default
              });
            }
            break;
          case "Fetch.requestPaused":
            await Answer(args);
            break;
        }
      } catch (Exception) { }
    }

    /// <summary>
    /// A paused request becomes NavigationStarting when it loads a document, then
    /// WebResourceRequested when a filter matches; with no response set, a mapped host's file is
    /// served and anything else goes on to the network.
    /// </summary>
    async Task Answer(JsonElement args) {
      string id = args.GetProperty("requestId").GetString()!;
      string url = args.GetProperty("request").GetProperty("url").GetString()!;
      if (args.GetProperty("resourceType").GetString() == "Document") {
        var start = new CoreWebView2NavigationStartingEventArgs { Uri = url };
        NavigationStarting?.Invoke(this, start);
        if (start.Cancel) {
          await Call("Fetch.failRequest", new { requestId = id, errorReason = "Aborted" });
          return;
        }
      }
      CoreWebView2WebResourceResponse? response = null;
      if (filters.Any(f => f.IsMatch(url))) {
        var requested = new CoreWebView2WebResourceRequestedEventArgs();
        requested.Request.Uri = url;
        WebResourceRequested?.Invoke(this, requested);
        response = requested.Response;
      }
      var u = new Uri(url);
      if (response is null && folders.TryGetValue(u.Host, out string? folder)) {
        string file = Path.Combine(folder, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/'));
        // Only a name ending in ".html" gets a text type here, and everything else goes out as
        // application/octet-stream. The real control picks the content type from the file's
        // extension.
        response = File.Exists(file) ? new(File.OpenRead(file), 200, "OK", "Content-Type: " +
          (file.EndsWith(".html") ? "text/html; charset=utf-8" : "application/octet-stream"))
          : new(null, 404, "Not Found", "");
      }
      if (response is null) await Call("Fetch.continueRequest", new { requestId = id });
      else await Call("Fetch.fulfillRequest", new {
        requestId = id, responseCode = response.Status, responsePhrase = response.Reason,
        responseHeaders = response.Headers, body = Convert.ToBase64String(response.Body)
      });
    }
  }
}
