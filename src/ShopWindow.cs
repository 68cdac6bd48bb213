/*
 * Runs the shop's main window: a WebView2 page under a toolbar, a tray icon with its own menu, and
 * a floating launcher that stands in for the window while it is hidden or minimized. The
 * constructor builds the controls and wires every event. The Shown handler starts launcher
 * tracking and then awaits Initialize, which prepares the browser and loads Policy.Home. Messages
 * to the page go out through Reply and SendEvent, and both drop the message unless Trusted holds.
 * Printer profiles, the auto-print flag and the printed ids are read from settings.json at
 * construction and written back through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Elreza.ShopPC
{
    internal sealed partial class ShopWindow : Form
    {
        private readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };
        private readonly ToolStrip strip = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(8, 4, 8, 4) };
        private readonly ToolStripLabel status = new ToolStripLabel("연결 중");
        private readonly NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// Polls SyncLauncher every 500 ms once the window has been shown, alongside the
        /// event-driven requests made through launcherSync.
        /// </summary>
        private readonly System.Windows.Forms.Timer launcherWatch = new System.Windows.Forms.Timer { Interval = 500 };
        /// <summary>
        /// Every 10 seconds it sends a "tick" event to the page and runs a silent update check once
        /// more than 6 hours have passed since updateChecked.
        /// </summary>
        private readonly System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer { Interval = 10000 };
        private readonly OptionalDesktopFeature<FloatingLauncher> launcher;
        private readonly LauncherSyncQueue launcherSync;
        /// <summary>
        /// Holds the printed ids loaded from settings: at most 500 on load, each no longer than 100
        /// characters.
        /// </summary>
        private readonly HashSet<string> notifications = new HashSet<string>();
        private readonly HashSet<string> printed = new HashSet<string>();
        private readonly SemaphoreSlim printLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// SyncLauncher checks this together with WindowState to decide whether the native window
        /// is minimized.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr window);
        private CoreWebView2Environment environment;
        private readonly bool background;
        /// <summary>
        /// Only the tray's quit item sets this flag; it lets FormClosing proceed and makes
        /// SyncLauncher hide the launcher.
        /// </summary>
        private bool quitting;
        private bool checkingUpdate;
        private bool printBusy;
        private bool updateReady;
        /// <summary>
        /// Stays true from the start of a navigation until one completes successfully, and is set
        /// again after a browser process failure; while it is true, Trusted refuses to post
        /// messages.
        /// </summary>
        private bool loading = true;
        /// <summary>
        /// Set in Shown and cleared in FormClosed, so SyncLauncher and WndProc do nothing before
        /// the first show or after teardown.
        /// </summary>
        private bool windowReady;
        private List<PrinterProfile> printers = new List<PrinterProfile>();
        private string selectedPrinterId = string.Empty;
        /// <summary>
        /// With MinValue, the first tick sees more than 6 hours elapsed unless CheckUpdate has
        /// already moved this value.
        /// </summary>
        private DateTime updateChecked = DateTime.MinValue;
        /// <summary>
        /// Last state the window had while not minimized; ShowWindow restores this state.
        /// </summary>
        private FormWindowState restoreState;
        private bool autoPrint;
        public ShopWindow(bool startBackground)
        {
            background = startBackground;
            Text = "lanvovio 상점용";
            Width = 1280; Height = 880;
            MinimumSize = new Size(900, 650);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("맑은 고딕", 10F);
            Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("AppIcon"));
            // The factory copies the resource image into a separate Bitmap, so the image no longer
            // depends on the stream, which is closed when the using block ends. If the
            // FloatingLauncher constructor throws, the copy is disposed here.
            launcher = new OptionalDesktopFeature<FloatingLauncher>(
                delegate
                {
                    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FloatingSymbol"))
                    using (Image decorative = Image.FromStream(stream))
                    {
                        Bitmap image = new Bitmap(decorative);
                        try
                        {
                            return new FloatingLauncher(delegate { ShowWindow(); }, Path.Combine(Program.Data, "floating-icon.txt"), image);
                        }
                        catch
                        {
                            image.Dispose();
                            throw;
                        }
                    }
                },
                delegate(Exception error)
                {
                    BootDiagnostics.Write("ICON", error);
                    status.Text = "아이콘 준비 실패 · 아이콘 표시로 재시도";
                });
            // Requests are marshalled to the UI thread with BeginInvoke before SyncLauncher runs.
            launcherSync = new LauncherSyncQueue(
                delegate(Action action) { BeginInvoke(action); },
                delegate { SyncLauncher(); });
            ToolStripButton orders = new ToolStripButton("주문 화면");
            orders.Click += delegate { ShowWindow(); SendEvent("open-orders", null); };
            strip.Items.Add(orders);
            ToolStripButton refresh = new ToolStripButton("화면 새로고침");
            // On a loaded main page, the page handles the refresh itself. Otherwise, for example
            // after a failed load or a crashed process, the browser navigates back to the home
            // page.
            refresh.Click += delegate { if (Trusted()) SendEvent("refresh", null); else if (web.CoreWebView2 != null) web.CoreWebView2.Navigate(Policy.Home); };
            strip.Items.Add(refresh);
            ToolStripButton settings = new ToolStripButton("프린터·실행 설정");
            settings.Click += delegate { ShowSettings(); };
            strip.Items.Add(settings);
            ToolStripButton floating = new ToolStripButton("아이콘 표시");
            floating.Click += delegate { ShowFloatingIcon(); };
            strip.Items.Add(floating);
            ToolStripButton update = new ToolStripButton("업데이트 확인");
            update.Click += async delegate { await CheckUpdate(true); };
            strip.Items.Add(update);
            strip.Items.Add(new ToolStripSeparator());
            strip.Items.Add(status);
            strip.Items.Add(new ToolStripLabel("v" + Program.Version));
            Controls.Add(web); Controls.Add(strip);
            tray.Icon = Icon; tray.Text = "lanvovio 상점용"; tray.Visible = true;
            tray.DoubleClick += delegate { ShowWindow(); };
            tray.BalloonTipClicked += delegate { ShowWindow(); SendEvent("open-orders", null); };
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("상점관리 열기", null, delegate { ShowWindow(); });
            menu.Items.Add("아이콘 표시", null, delegate { ShowFloatingIcon(); });
            menu.Items.Add("프린터·실행 설정", null, delegate { ShowSettings(); });
            menu.Items.Add("업데이트 확인", null, async delegate { await CheckUpdate(true); });
            menu.Items.Add(new ToolStripSeparator());
            // quitting must be set before Close, or the FormClosing handler would cancel the close
            // and only hide the window.
            menu.Items.Add("프로그램 종료", null, delegate { quitting = true; Close(); });
            tray.ContextMenuStrip = menu;
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // Only a user close is turned into hiding to the tray; other close reasons, such
                // as a system shutdown, proceed.
                if (!quitting && e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    Hide();
                }
            };
            FormClosed += delegate
            {
                // windowReady is cleared first so that any SyncLauncher already queued returns
                // early. The queue and timers are stopped before the launcher is disposed.
                windowReady = false;
                launcherSync.Stop();
                launcherWatch.Stop();
                launcherWatch.Dispose();
                launcher.Dispose();
                tick.Stop();
                tray.Visible = false;
                tray.Dispose();
                web.Dispose();
            };
            VisibleChanged += delegate { launcherSync.Request(); };
            Resize += delegate { launcherSync.Request(); };
            launcherWatch.Tick += delegate { SyncLauncher(); };
            LoadSettings();
            Shown += async delegate
            {
                // windowReady is set before the optional Hide, so the resulting visibility change
                // already shows the launcher when the app starts in the background.
                windowReady = true;
                launcherWatch.Start();
                if (background) Hide();
                launcherSync.Request();
                await Initialize();
            };
            tick.Tick += async delegate
            {
                SendEvent("tick", new { busy });
                if (DateTime.UtcNow - updateChecked > TimeSpan.FromHours(6)) await CheckUpdate(false);
            };
        }

        /// <summary>
        /// With no selected profile, the printer name is empty and the paper falls back to "80".
        /// </summary>
        private PrinterProfile SelectedPrinter { get { return PrinterProfile.Selected(printers, selectedPrinterId); } }
        private string printer { get { PrinterProfile profile = SelectedPrinter; return profile == null ? string.Empty : profile.Name; } }
        private string paper { get { PrinterProfile profile = SelectedPrinter; return profile == null ? "80" : profile.Paper; } }

        protected override void WndProc(ref Message m)
        {
            // Program.ShowMessage brings the window back and skips base processing.
            if (m.Msg == Program.ShowMessage) { ShowWindow(); return; }
            base.WndProc(ref m);
            // 0x05 is WM_SIZE and 0x18 is WM_SHOWWINDOW; they are handled after base processing so
            // the launcher sees the new state.
            if (windowReady && launcherSync != null && (m.Msg == 0x05 || m.Msg == 0x18)) launcherSync.Request();
        }

        private void SyncLauncher()
        {
            if (!windowReady || IsDisposed || launcher == null) return;
            // Either check counts as minimized. IsIconic is asked only once the handle exists.
            bool minimized = WindowState == FormWindowState.Minimized || (IsHandleCreated && IsIconic(Handle));
            if (!minimized) restoreState = WindowState;
            // While the window is visible and not minimized, or the app is quitting, an existing
            // launcher is hidden and none is created.
            if (quitting || (Visible && !minimized))
            {
                if (launcher.Current != null) launcher.Current.Hide();
                return;
            }
            // Get may build the launcher on first use, for example when the app starts in the
            // background. If Reveal throws, the whole feature is disabled.
            FloatingLauncher shown = launcher.Get();
            if (shown != null)
            {
                try { shown.Reveal(false); }
                catch (Exception error) { launcher.Disable(error); }
            }
        }

        private void ShowFloatingIcon()
        {
            if (IsDisposed || quitting) return;
            // Retry clears an earlier failure so that Get tries construction again. A null result
            // means it failed again, and LastError is shown.
            launcher.Retry();
            FloatingLauncher shown = launcher.Get();
            if (shown == null) { BootDiagnostics.ShowProblem(this, "ICON", launcher.LastError); return; }
            try
            {
                if (WindowState != FormWindowState.Minimized) restoreState = WindowState;
                WindowState = FormWindowState.Minimized;
                // The window is minimized and the launcher is placed on the working area of the
                // screen under the cursor. The queued sync then reveals it.
                shown.ResetToScreen(Screen.FromPoint(Cursor.Position).WorkingArea);
                launcherSync.Request();
            }
            catch (Exception error)
            {
                launcher.Disable(error);
                // If the icon cannot be shown, the main window is restored so the user is not left
                // with neither.
                ShowWindow();
                BootDiagnostics.ShowProblem(this, "ICON", error);
            }
        }

        private void ShowWindow()
        {
            // The launcher is hidden first, and the window returns to its remembered non-minimized
            // state rather than Normal.
            if (launcher.Current != null) launcher.Current.Hide();
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = restoreState;
            Activate();
            SyncLauncher();
        }

        private async Task Initialize()
        {
            try
            {
                CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions();
                // Lets the page play sound without a user gesture, for example to signal an order.
                options.AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required";
                environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.Data, "Browser"), options);
                await web.EnsureCoreWebView2Async(environment);
                // Secure runs before messaging is enabled and before the bridge script is added,
                // so no page gets host objects, dev tools or permissions.
                Secure(web.CoreWebView2);
                web.CoreWebView2.Settings.IsWebMessageEnabled = true;
                web.CoreWebView2.Settings.UserAgent += " NorviRen/" + Program.Version;
                // The bridge script runs in every new document before that document's own scripts.
                await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(Program.Resource("DesktopBridge"));
                web.CoreWebView2.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e)
                {
                    loading = true;
                    // Navigations away from a main page are cancelled. Only those the user started
                    // are opened externally.
                    if (!Policy.MainPage(e.Uri)) { e.Cancel = true; loading = false; if (e.IsUserInitiated) Program.External(e.Uri); }
                };
                web.CoreWebView2.NavigationCompleted += delegate(object sender, CoreWebView2NavigationCompletedEventArgs e)
                {
                    loading = !e.IsSuccess;
                    status.Text = e.IsSuccess ? "연결됨 · 상점 계정으로 로그인" : "연결 실패 · 인터넷 연결을 확인해 주세요";
                };
                web.CoreWebView2.WebMessageReceived += async delegate(object sender, CoreWebView2WebMessageReceivedEventArgs e) { await Receive(e); };
                web.CoreWebView2.NewWindowRequested += async delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { await Popup(e); };
                web.CoreWebView2.ProcessFailed += delegate { loading = true; status.Text = "연결을 다시 시작해 주세요"; };
                web.CoreWebView2.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs e)
                {
                    string uri = e.DownloadOperation.Uri;
                    // Only blob URLs created by Policy.Origin, or same-origin URLs, may download;
                    // every other download is cancelled.
                    if (!uri.StartsWith("blob:" + Policy.Origin + "/", StringComparison.Ordinal) && !Policy.SameOrigin(uri)) e.Cancel = true;
                };
                web.Source = new Uri(Policy.Home);
                // The tick timer starts only after the source is set, so early ticks are dropped
                // by Trusted until the page has loaded.
                tick.Start();
                await CheckUpdate(false);
            }
            catch (Exception error)
            {
                // Any step that fails here leaves the browser unloaded and reports the WEBINIT
                // code in the status label and in a dialog.
                status.Text = "시작 실패 · " + BootDiagnostics.Code("WEBINIT", error);
                BootDiagnostics.ShowProblem(this, "WEBINIT", error);
            }
        }
        /// <summary>
        /// Trusted requires all three: a finished successful load, an existing core, and a current
        /// source that Policy accepts as a main page.
        /// </summary>
        private bool Trusted() { return !loading && web.CoreWebView2 != null && Policy.MainPage(web.Source == null ? string.Empty : web.Source.AbsoluteUri); }
        private static void Secure(CoreWebView2 core)
        {
            core.Settings.AreHostObjectsAllowed = false; core.Settings.AreDevToolsEnabled = false; core.Settings.AreDefaultContextMenusEnabled = false; core.Settings.IsStatusBarEnabled = false;
            // Every permission request is denied, and certificate errors cancel the request
            // instead of continuing.
            core.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
            core.ServerCertificateErrorDetected += delegate(object s, CoreWebView2ServerCertificateErrorDetectedEventArgs e) { e.Action = CoreWebView2ServerCertificateErrorAction.Cancel; };
        }
        /// <summary>
        /// Replies carry protocol 1 and the request id. While the page is untrusted they are
        /// dropped without notice.
        /// </summary>
        private void Reply(string id, bool ok, object data, string error = null) { if (Trusted()) web.CoreWebView2.PostWebMessageAsJson(Policy.Json.Serialize(new { protocol = 1, reply = id, ok, data, error })); }
        private void SendEvent(string name, object data) { if (Trusted()) web.CoreWebView2.PostWebMessageAsJson(Policy.Json.Serialize(new { protocol = 1, @event = name, data })); }
        private void LoadSettings()
        {
            try
            {
                // A missing or unreadable file, or malformed JSON, lands in the empty catch and
                // leaves the defaults in place.
                Dictionary<string, object> source = Policy.Object(File.ReadAllText(Path.Combine(Program.Data, "settings.json")));
                printers = PrinterProfile.Read(source, out selectedPrinterId);
                object savedAutomatic;
                // Auto-print turns on only when a printer profile is selected and the stored value
                // is the boolean true.
                autoPrint = SelectedPrinter != null && source.TryGetValue("autoPrint", out savedAutomatic) && savedAutomatic is bool && (bool)savedAutomatic;
                object rawPrinted;
                if (source.TryGetValue("printed", out rawPrinted) && rawPrinted is object[])
                    foreach (string item in ((object[])rawPrinted).OfType<string>().Where(delegate(string value) { return value.Length <= 100; }).Take(500)) printed.Add(item);
            }
            catch { }
        }
        private void SaveSettings() { WriteSettings(printers, selectedPrinterId, autoPrint); }
        private void WriteSettings(List<PrinterProfile> profiles, string selectedId, bool automatic)
        {
            // Writing to a temporary file first and then replacing or moving it keeps
            // settings.json from being left half-written.
            string file = Path.Combine(Program.Data, "settings.json"); string temp = file + ".tmp";
            PrinterProfile output = PrinterProfile.Selected(profiles, selectedId);
            object[] savedPrinters = profiles.Select(delegate(PrinterProfile profile) { return profile.Record(); }).ToArray();
            // Keeps the last 500 entries in the set's enumeration order; with 620 entries, the
            // first 120 are skipped.
            string[] savedPrinted = printed.Skip(Math.Max(0, printed.Count - 500)).ToArray();
            // The top-level printer field is filled only for a non-serial selected output. Paper
            // defaults to "80" when nothing is selected.
            File.WriteAllText(temp, Policy.Json.Serialize(new { printer = output != null && !output.Serial ? output.Target : string.Empty, paper = output == null ? "80" : output.Paper, autoPrint = automatic, printers = savedPrinters, selectedPrinter = selectedId, printed = savedPrinted }), new System.Text.UTF8Encoding(false));
            if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
        }
        private void ShowSettings()
        {
            // The page is told it is busy while the modal dialog is open. The finally block then
            // sends the current busy value.
            ShowWindow(); SendEvent("work-state", new { busy = true });
            try
            {
                using (PrinterSettingsDialog dialog = new PrinterSettingsDialog(printers, selectedPrinterId, autoPrint, Program.Startup, TestPrinter,
                    delegate(List<PrinterProfile> profiles, string selectedId, bool automatic, bool startup)
                    {
                        bool previousStartup = Program.Startup;
                        // Startup registration changes before the write. If the write throws, it
                        // is reverted and the error is rethrown to the dialog.
                        if (previousStartup != startup) Program.Startup = startup;
                        try
                        {
                            WriteSettings(profiles, selectedId, automatic);
                        }
                        catch
                        {
                            if (previousStartup != startup) Program.Startup = previousStartup;
                            throw;
                        }
                        // The fields change only after a successful write, and the profile list is
                        // copied rather than shared with the dialog.
                        printers = new List<PrinterProfile>(profiles); selectedPrinterId = selectedId; autoPrint = automatic;
                    }) { Font = Font })
                    dialog.ShowDialog(this);
                // Sent after every close of the dialog, including a cancel, so the page always
                // receives the current values.
                SendEvent("settings-changed", new { paper, autoPrint, printer });
            }
            finally { SendEvent("work-state", new { busy }); }
        }
    }
}
