// Stand-in for the Edge WebView2 runtime's Microsoft.Web.WebView2.Core, which can't run here.
// Only the types and members that src/ calls, under the real names and signatures. No browser:
// the page is played on standard input, one line each, and the control's answers go to standard
// output:
//   stdin  {...}           the page posts that JSON (WebMessageReceived from the current address)
//   stdin  navigate URL    the user clicks a link (NavigationStarting, IsUserInitiated), then loads it
//   stdin  open URL        window.open after a click (NewWindowRequested, IsUserInitiated)
//   stdin  download URL    a download starts (DownloadStarting)
//   stdout post JSON       PostWebMessageAsJson
//   stdout navigated URL | cancelled URL | download URL allowed|cancelled | new-window URL unhandled
// As with the real control, an exception from one of the program's handlers is written to
// stderr and does not reach the message loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Plays a WebView2 page from scripted lines. The control raises its events synchronously
    /// through the synchronization context captured when it was created. From the first completed
    /// navigation on, a background thread feeds standard input lines back onto that context.
    /// </summary>
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException() { }
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        public static void SetLoaderDllFolderPath(string folderPath)
        {
            if (!File.Exists(Path.Combine(folderPath, "WebView2Loader.dll"))) throw new DllNotFoundException("WebView2Loader.dll");
        }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null) { return "0.0.0.0 stand-in"; }

        /// <summary>
        /// The browser folder and options are ignored here, whereas the real environment uses them
        /// to find and start the browser.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// These flags start false and nothing in this stub reads them, whereas the real control
        /// starts with them true and changes what the page may do when they are set.
        /// </summary>
        public bool IsWebMessageEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public string UserAgent { get; set; } = "Mozilla/5.0 (stand-in WebView2)";
    }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2ServerCertificateErrorAction { AlwaysAllow, Cancel, Default }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, bool user) { Uri = uri; IsUserInitiated = user; }
        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool success) { IsSuccess = success; }
        public bool IsSuccess { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri, bool user) { Uri = uri; IsUserInitiated = user; }
        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public class CoreWebView2DownloadOperation
    {
        internal CoreWebView2DownloadOperation(string uri) { Uri = uri; }
        public string Uri { get; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2DownloadStartingEventArgs(string uri) { DownloadOperation = new CoreWebView2DownloadOperation(uri); }
        public CoreWebView2DownloadOperation DownloadOperation { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs
    {
        public CoreWebView2ServerCertificateErrorAction Action { get; set; }
    }

    public class CoreWebView2
    {
        readonly SynchronizationContext ui;
        readonly List<string> scripts = new List<string>();
        bool playing;

        internal CoreWebView2() { ui = SynchronizationContext.Current ?? new SynchronizationContext(); }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        /// <summary>Raised after every navigation that completed, for the control to repaint.</summary>
        internal event EventHandler SourceChanged;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        /// <summary>
        /// This stub never raises ProcessFailed, PermissionRequested or
        /// ServerCertificateErrorDetected, so handlers attached to them never run here.
        /// </summary>
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs> ServerCertificateErrorDetected;

        /// <summary>
        /// The script is only stored and never runs, unlike the real control, which injects it into
        /// every new document; the returned id is just the running count.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            scripts.Add(javaScript);
            return Task.FromResult(scripts.Count.ToString());
        }

        public void Navigate(string uri) { Load(uri, false); }

        public void PostWebMessageAsJson(string webMessageAsJson) { Console.Out.WriteLine("post " + webMessageAsJson); Console.Out.Flush(); }

        void Load(string uri, bool user)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri, user);
            Raise(NavigationStarting, starting);
            if (starting.Cancel) { Say("cancelled " + uri); return; }
            Source = uri;
            Say("navigated " + uri);
            Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs(true));
            SourceChanged?.Invoke(this, EventArgs.Empty);
            // The page starts talking once there is a page: read its lines from now on.
            if (!playing)
            {
                playing = true;
                TextReader input = Console.In;
                new Thread(delegate ()
                {
                    string line;
                    while ((line = input.ReadLine()) != null) { string played = line.Trim(); ui.Post(delegate { Play(played); }, null); }
                }) { IsBackground = true, Name = "WebView2 stand-in page" }.Start();
            }
        }

        void Play(string line)
        {
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space), uri = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
            if (line.StartsWith("{")) Raise(WebMessageReceived, new CoreWebView2WebMessageReceivedEventArgs(Source, line));
            else if (verb == "navigate") Load(uri, true);
            else if (verb == "open")
            {
                var request = new CoreWebView2NewWindowRequestedEventArgs(uri, true);
                Raise(NewWindowRequested, request);
                if (!request.Handled) Say("new-window " + uri + " unhandled");
            }
            else if (verb == "download")
            {
                var download = new CoreWebView2DownloadStartingEventArgs(uri);
                Raise(DownloadStarting, download);
                Say("download " + uri + (download.Cancel ? " cancelled" : " allowed"));
            }
            else if (line.Length > 0) Console.Error.WriteLine("stand-in page: unknown line: " + line);
        }

        void Raise<T>(EventHandler<T> handler, T args)
        {
            if (handler == null) return;
            foreach (EventHandler<T> each in handler.GetInvocationList())
            {
                try { each(this, args); }
                catch (Exception error) { Console.Error.WriteLine("stand-in WebView2: handler failed: " + error); }
            }
        }

        static void Say(string line) { Console.Out.WriteLine(line); Console.Out.Flush(); }
    }
}
