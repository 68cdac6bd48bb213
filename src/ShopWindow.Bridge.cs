using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Elreza.ShopPC
{
    internal sealed partial class ShopWindow
    {
        private string updateVersion;
        /// <summary>
        /// Busy while printing or while any form owned by this window, such as the settings
        /// dialog, is open.
        /// </summary>
        private bool busy { get { return printBusy || OwnedForms.Length > 0; } }

        /// <summary>
        /// Only messages of protocol 1 from the main page, with an id of at most 64 and a type of
        /// at most 32 characters, are answered; others are dropped without a reply.
        /// </summary>
        private async Task Receive(CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (!Trusted() || !Policy.MainPage(e.Source)) return;
            Dictionary<string, object> message;
            string id, type;
            try
            {
                message = Policy.Object(e.WebMessageAsJson);
                object protocol;
                message.TryGetValue("protocol", out protocol);
                if (!Equals(protocol, 1)) return;
                id = Policy.Text(message, "id", 64);
                type = Policy.Text(message, "type", 32);
            }
            catch { return; }
            try
            {
                switch (type)
                {
                    case "state":
                        Reply(id, true, new { version = Program.Version, printer, paper, autoPrint, busy });
                        break;
                    case "print":
                        string order = Policy.Text(message, "order", 100);
                        object rawAutomatic;
                        bool automatic = message.TryGetValue("automatic", out rawAutomatic) && rawAutomatic is bool && (bool)rawAutomatic;
                        // An automatic print runs once per order, and only while auto print is on.
                        if (automatic && (!autoPrint || printed.Contains(order))) { Reply(id, true, new { printed = false }); break; }
                        object html;
                        message.TryGetValue("html", out html);
                        await Print(Policy.Receipt(html as string, paper), SelectedPrinter);
                        printed.Add(order);
                        SaveSettings();
                        Reply(id, true, new { printed = true });
                        break;
                    case "notify":
                        string notified = Policy.Text(message, "order", 100), title = Policy.Text(message, "title", 100), text = Policy.Text(message, "message", 500);
                        // The balloon shows once per order; clicking it opens the orders.
                        bool shown = notifications.Add(notified);
                        if (shown) tray.ShowBalloonTip(10000, title, text, ToolTipIcon.Info);
                        Reply(id, true, new { shown });
                        break;
                    case "settings":
                        ShowSettings();
                        Reply(id, true, null);
                        break;
                    default:
                        Reply(id, false, null, "unsupported");
                        break;
                }
            }
            catch (Exception error) { Reply(id, false, null, error.Message); }
        }

        /// <summary>
        /// One print at a time; the page is told it is busy while the receipt is submitted on a
        /// worker thread.
        /// </summary>
        private async Task Print(string receipt, PrinterProfile profile)
        {
            await printLock.WaitAsync();
            try
            {
                printBusy = true;
                SendEvent("work-state", new { busy = true });
                await Task.Run(delegate { ReceiptPrinting.Submit(receipt, profile); });
            }
            finally
            {
                printBusy = false;
                SendEvent("work-state", new { busy });
                printLock.Release();
            }
        }

        /// <summary>
        /// Prints a short test receipt on the given profile; printed is left alone.
        /// </summary>
        private Task TestPrinter(PrinterProfile profile)
        {
            string html = "<body><h1>" + WebUtility.HtmlEncode(Text) + "</h1><p>테스트 출력</p><p>" + WebUtility.HtmlEncode(profile.Name) + "</p><p>"
                + WebUtility.HtmlEncode(profile.Connection + " · " + profile.Address) + "</p><p>" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "</p></body>";
            return Print(Policy.Receipt(html, profile.Paper), profile);
        }

        /// <summary>
        /// The program never opens a second browser window: shop management, and off-site
        /// addresses the user clicked, open in the user's browser; anything else is dropped.
        /// </summary>
        private Task Popup(CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
            // A failure to launch the browser is ignored, so it cannot escape the event handler.
            try { if (Policy.BrowserShopManagement(e.Uri) || (e.IsUserInitiated && !Policy.SameOrigin(e.Uri))) Program.External(e.Uri); }
            catch { }
            return Task.FromResult(0);
        }

        /// <summary>
        /// Downloads and verifies a newer signed release into Program.UpdateDirectory, where
        /// Program.ApplyPending installs it at the next start. Manual checks answer with a message;
        /// automatic ones only change the status label.
        /// </summary>
        private async Task CheckUpdate(bool manual)
        {
            if (checkingUpdate) return;
            if (updateReady) { UpdateReady(manual); return; }
            checkingUpdate = true;
            updateChecked = DateTime.UtcNow;
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    string envelope = await client.GetStringAsync(Policy.ReleaseUrl);
                    Release release = Policy.ReadRelease(envelope, Program.Resource("UpdatePublicKey"));
                    if (new Version(release.Version) <= new Version(Program.Version))
                    {
                        if (manual) MessageBox.Show(this, "최신 버전을 사용하고 있습니다. (v" + Program.Version + ")", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    Directory.CreateDirectory(Program.UpdateDirectory);
                    string installer = Path.Combine(Program.UpdateDirectory, "setup.exe");
                    try
                    {
                        await Download(client, release.Url, installer);
                        if (!Policy.VerifyFile(installer, release)) throw new InvalidDataException("Update file");
                    }
                    catch { File.Delete(installer); throw; }
                    File.WriteAllText(Path.Combine(Program.UpdateDirectory, "release.json"), envelope, new System.Text.UTF8Encoding(false));
                    updateReady = true;
                    updateVersion = release.Version;
                }
            }
            catch (Exception error)
            {
                if (manual) MessageBox.Show(this, "업데이트를 확인하지 못했습니다.\n" + error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // The label's text keeps the connection state; the reason shows when pointed at.
                else status.ToolTipText = "업데이트 확인 실패 · " + error.Message;
                return;
            }
            finally { checkingUpdate = false; }
            UpdateReady(manual);
        }

        private void UpdateReady(bool manual)
        {
            status.Text = "업데이트 준비됨 · 다음 실행 때 v" + updateVersion + " 설치";
            SendEvent("update-ready", new { version = updateVersion });
            if (manual) MessageBox.Show(this, "새 버전 v" + updateVersion + "을(를) 받았습니다. 프로그램을 다시 시작하면 설치됩니다.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Refuses an installer larger than Policy.MaximumInstaller while it arrives.
        /// </summary>
        private static async Task Download(HttpClient client, string url, string file)
        {
            using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                using (Stream source = await response.Content.ReadAsStreamAsync())
                using (FileStream target = File.Create(file))
                {
                    byte[] buffer = new byte[81920];
                    long total = 0;
                    for (int read; (read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0; )
                    {
                        total += read;
                        if (total > Policy.MaximumInstaller) throw new InvalidDataException("Update size");
                        await target.WriteAsync(buffer, 0, read);
                    }
                }
            }
        }
    }
}
