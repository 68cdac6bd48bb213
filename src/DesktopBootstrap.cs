/*
 * Starts the desktop program behind a diagnostic guard. Main configures Windows Forms, checks that
 * the three WebView2 files sit next to the executable, then hands off to Program.Run through a
 * non-inlined wrapper. BootDiagnostics holds the shared Version and Stage strings. Any exception
 * that escapes startup is reduced to a stage-plus-HResult code, written to a log under the local
 * application data folder, and shown in a Yes/No box that can open the login page in the browser.
 * OptionalDesktopFeature lazily creates a disposable helper; if creation fails, it switches the
 * helper off and reports the error instead of letting it escape.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;

namespace Elreza.ShopPC
{
    internal static class DesktopBootstrap
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Version is set before the try so the log and the message box carry it even when a
            // later step throws.
            BootDiagnostics.Version = Program.Version;
            try
            {
                // With ThrowException, an exception escaping the message loop on this thread
                // propagates out of Program.Run into the catch below instead of going to a default
                // dialog. Windows Forms requires this call before any window is created.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Exceptions on other threads are only logged, under stage THREAD; no message box
                // is shown from here.
                AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e)
                {
                    BootDiagnostics.Write("THREAD", e.ExceptionObject as Exception);
                };
                // Stage names the step in progress and becomes the prefix of the error code, so a
                // missing file reports as FILES/0x followed by hex digits.
                BootDiagnostics.Stage = "FILES";
                BootDiagnostics.CheckFiles(AppDomain.CurrentDomain.BaseDirectory);
                StartHost(args);
            }
            catch (Exception error)
            {
                // The owner is null because no form is guaranteed to exist at this point.
                BootDiagnostics.ShowProblem(null, BootDiagnostics.Stage, error);
            }
        }

        // The host must not be JIT-compiled before the WebView2 lookup check.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StartHost(string[] args)
        {
            Program.Run(args);
        }
    }

    internal static class BootDiagnostics
    {
        public static string Version = String.Empty;
        public static string Stage = "BOOT";
        /// <summary>
        /// %LOCALAPPDATA%\NorviRen; created on first write.
        /// </summary>
        public static readonly string DirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorviRen");

        /// <summary>
        /// Only existence in the given folder is checked. The first missing name throws
        /// FileNotFoundException, carrying the name in both the message and FileName.
        /// </summary>
        public static void CheckFiles(string directory)
        {
            foreach (string required in new[] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll" })
            {
                if (!File.Exists(Path.Combine(directory, required)))
                    throw new FileNotFoundException("설치 파일이 없습니다: " + required, required);
            }
        }

        public static Exception Root(Exception error)
        {
            if (error == null) return new Exception("오류 정보를 확인할 수 없습니다.");
            // Unwraps static-constructor and reflection wrappers, at most 12 levels, so the code
            // and message describe the underlying failure rather than the wrapper.
            for (int i = 0; i < 12 && (error is TypeInitializationException || error is TargetInvocationException) && error.InnerException != null; i++) error = error.InnerException;
            return error;
        }

        public static string Code(string stage, Exception error)
        {
            // For example, stage "FILES" with a FileNotFoundException gives "FILES/0x" followed by
            // that exception's HResult as eight uppercase hex digits.
            return stage + "/0x" + Root(error).HResult.ToString("X8", CultureInfo.InvariantCulture);
        }

        public static string Summary(string stage, Exception error)
        {
            Exception root = Root(error);
            string detail = root.Message ?? String.Empty;
            // The message is capped at 500 characters so the dialog stays readable.
            if (detail.Length > 500) detail = detail.Substring(0, 500);
            return "상점 프로그램을 준비하지 못했습니다. (v" + Version + ")\n\n오류 코드: " + Code(stage, error)
                + "\n원인: " + root.GetType().Name + " · " + detail;
        }

        public static string Write(string stage, Exception error)
        {
            return WriteTo(DirectoryPath, stage, error);
        }

        /// <summary>
        /// Overwrites the single file startup-error.log on every call, so only the latest failure
        /// is kept. The first line holds the UTC timestamp, version and code, followed by the full
        /// exception text. Returns the path, or null when the folder or file can't be written.
        /// </summary>
        internal static string WriteTo(string directory, string stage, Exception error)
        {
            try
            {
                Directory.CreateDirectory(directory);
                string destination = Path.Combine(directory, "startup-error.log");
                string text = DateTime.UtcNow.ToString("o") + " v" + Version + " " + Code(stage, error) + "\n" + (error == null ? String.Empty : error.ToString());
                // Truncating to 16000 characters bounds the log size.
                if (text.Length > 16000) text = text.Substring(0, 16000);
                File.WriteAllText(destination, text, new UTF8Encoding(false));
                return destination;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        public static void ShowProblem(IWin32Window owner, string stage, Exception error)
        {
            // The log is written before the dialog opens, so the file already exists while the
            // user reads the code.
            Write(stage, error);
            string text = Summary(stage, error) + "\n\n안내창의 오류 코드와 원인 문구를 전달해 주세요.\n브라우저에서 상점관리 화면을 열까요?";
            if (MessageBox.Show(owner, text, "다온샵 상점용 실행 안내", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
            {
                // Any failure launching the browser is swallowed, since nothing follows this step.
                try { Process.Start(new ProcessStartInfo("https://shop.example/login") { UseShellExecute = true }); }
                catch { }
            }
        }
    }

    /// <summary>
    /// Lazily creates one disposable instance from a factory. If creation fails, or a caller calls
    /// Disable, the instance is disposed, the error is recorded and reported, and Get returns null
    /// until Retry. After Dispose, Get always returns null.
    /// </summary>
    internal sealed class OptionalDesktopFeature<T> : IDisposable where T : class, IDisposable
    {
        private readonly Func<T> create;
        private readonly Action<Exception> report;
        private T current;
        private bool disabled;
        private bool disposed;

        public OptionalDesktopFeature(Func<T> factory, Action<Exception> onError) { create = factory; report = onError; }
        public T Current { get { return current; } }
        public Exception LastError { get; private set; }
        public T Get()
        {
            if (disabled || disposed) return null;
            if (current == null)
            {
                // If the factory returns null without throwing, Get returns null and calls the
                // factory again on the next call.
                try { current = create(); }
                catch (Exception error) { Disable(error); }
            }
            return current;
        }
        public void Disable(Exception error)
        {
            T old = current; current = null; disabled = true; LastError = error;
            // Current is cleared before the old instance is disposed. Exceptions from Dispose and
            // from the report callback are swallowed, so Disable itself does not throw.
            if (old != null) { try { old.Dispose(); } catch { } }
            try { report(error); } catch { }
        }
        /// <summary>
        /// Retry only clears the disabled state; the next Get creates a new instance. It has no
        /// effect after Dispose.
        /// </summary>
        public void Retry() { if (!disposed) { disabled = false; LastError = null; } }
        public void Dispose()
        {
            // The disposed flag is set first so later Get calls return null and Retry can't revive
            // the feature.
            disposed = true;
            T old = current; current = null;
            if (old != null) { try { old.Dispose(); } catch { } }
        }
    }
}
