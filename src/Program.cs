/*
 * Starts the shop program once per Windows user: a named mutex detects a running copy, which is
 * instead asked to show itself through a registered window message. The first instance applies a
 * pending, verified update by launching its installer and exiting, checks that the WebView2
 * runtime is present, and then runs the shop window. BootDiagnostics.Stage is advanced at each
 * step so a failure is reported with the step it occurred in. The class also exposes helpers for
 * embedded text resources, policy-checked external links and the login Run entry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace Elreza.ShopPC {
    static class Program {
        public const string Version = BuildInfo.Version;
        public static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorviRen");
        public static readonly string UpdateDirectory = Path.Combine(Data, "Update");
        /// <summary>
        /// Including the user SID in the name gives each Windows user a separate message id; the
        /// same string yields the same id in every process.
        /// </summary>
        public static readonly uint ShowMessage = RegisterWindowMessage("Elreza.ShopPC.Show." + WindowsIdentity.GetCurrent().User.Value);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint RegisterWindowMessage(string name);
        [DllImport("user32.dll")] static extern bool PostMessage(IntPtr window, uint message, IntPtr wparam, IntPtr lparam);
        public static string Resource(string name) {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
        }
        /// <summary>
        /// Links that Policy.ExternalLink rejects are silently ignored; accepted ones open in the
        /// shell's default handler.
        /// </summary>
        public static void External(string url) { if (Policy.ExternalLink(url)) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        public static bool Startup {
            // Reports only whether the Run value exists, not whether its command still points at
            // this executable.
            get { using (var key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run")) return key != null && key.GetValue("NorviRen") != null; }
            // Enabling writes the quoted executable path with --background; disabling ignores an
            // already missing value.
            set { using (var key = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run")) { if (value) key.SetValue("NorviRen", "\"" + Application.ExecutablePath + "\" --background"); else key.DeleteValue("NorviRen", false); } }
        }
        /// <summary>
        /// Returns true only after the installer has been started, so the caller can exit and let
        /// it replace the program. A release that is not newer, for example 1.2.0 against a running
        /// 1.2.0, or whose installer fails verification, has its manifest deleted so it is not
        /// tried again. System.Version compares numerically, so 1.10 counts as newer than 1.9.
        /// </summary>
        static bool ApplyPending() {
            var manifestFile = Path.Combine(UpdateDirectory, "release.json");
            var installer = Path.Combine(UpdateDirectory, "setup.exe");
            if (!File.Exists(manifestFile)) return false;
            try {
                var release = Policy.ReadRelease(File.ReadAllText(manifestFile), Resource("UpdatePublicKey"));
                if (new Version(release.Version) <= new Version(Version) || !Policy.VerifyFile(installer, release)) { File.Delete(manifestFile); return false; }
                Process.Start(new ProcessStartInfo(installer, "/S /UPDATEPID=" + Process.GetCurrentProcess().Id) { UseShellExecute = false });
                return true;
            } catch (Exception error) {
                // A release that cannot be read, verified or started is failed too; the log keeps why.
                BootDiagnostics.Write("UPDATE", error);
                // Failing to delete the manifest is ignored; the error above is already logged.
                try { File.Delete(manifestFile); } catch { }
                return false;
            }
        }
        public static void Run(string[] args) {
            BootDiagnostics.Stage = "INSTANCE";
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            bool creator;
            // The Local mutex name is per session and per user SID, and the mutex is held until
            // the shop window closes.
            using (var instance = new Mutex(true, "Local\\Elreza.ShopPC." + WindowsIdentity.GetCurrent().User.Value, out creator)) {
                // Window handle 0xFFFF is HWND_BROADCAST, so the running instance receives the
                // show message wherever its window is.
                if (!creator) { PostMessage((IntPtr)65535, ShowMessage, IntPtr.Zero, IntPtr.Zero); return; }
                try {
                    Directory.CreateDirectory(Data);
                    // The pending-update check is skipped when launched with --after-install.
                    if (!args.Contains("--after-install") && ApplyPending()) return;
                    BootDiagnostics.Stage = "WEBVIEW";
                    // GetAvailableBrowserVersionString throws WebView2RuntimeNotFoundException
                    // when no runtime is installed, which sends the user to the download page
                    // instead of starting.
                    try { CoreWebView2Environment.SetLoaderDllFolderPath(AppDomain.CurrentDomain.BaseDirectory); CoreWebView2Environment.GetAvailableBrowserVersionString(); }
                    catch (WebView2RuntimeNotFoundException missing) {
                        BootDiagnostics.Write("WEBVIEW", missing);
                        if (MessageBox.Show("Microsoft WebView2 실행 구성요소가 필요합니다. 공식 다운로드 페이지를 열까요?", "우리꺼로 상점용", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) External("https://developer.microsoft.com/microsoft-edge/webview2/");
                        return;
                    }
                    BootDiagnostics.Stage = "SHOP";
                    Application.Run(new ShopWindow(args.Contains("--background")));
                } catch (Exception error) { BootDiagnostics.ShowProblem(null, BootDiagnostics.Stage, error); }
            }
        }
    }
}
