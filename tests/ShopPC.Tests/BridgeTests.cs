using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Elreza.ShopPC.Tests
{
    public class BridgeTests
    {
        /// <summary>The page's side of the WebView2 stand-in: lines the test hands in.</summary>
        private sealed class Page : TextReader
        {
            public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
            public override string ReadLine() { string line; return Lines.TryTake(out line, Timeout.Infinite) ? line : null; }
        }

        [Fact]
        public void ShopWindowAnswersThePageAndKeepsItOnTheShop()
        {
            Page page = new Page();
            StringWriter output = new StringWriter();
            TextReader input = Console.In; TextWriter written = Console.Out;
            Console.SetIn(page); Console.SetOut(TextWriter.Synchronized(output));
            Exception failure = null;
            bool hidden = false;
            Thread ui = new Thread(delegate ()
            {
                try
                {
                    // As Program.Run opens it, without --background.
                    using (ShopWindow window = new ShopWindow(false))
                    using (System.Windows.Forms.Timer wait = new System.Windows.Forms.Timer { Interval = 100 })
                    {
                        DateTime end = DateTime.UtcNow.AddSeconds(30);
                        wait.Tick += delegate
                        {
                            // Each 100 ms tick returns early until the print reply is in the
                            // buffer or the 30-second deadline has passed.
                            if (!output.ToString().Contains("\"reply\":\"print\"") && DateTime.UtcNow < end) return;
                            // Closing the window only hides it in the tray.
                            window.Close();
                            // Closing must leave the window neither visible nor disposed, which is
                            // how it stays in the tray.
                            hidden = !window.Visible && !window.IsDisposed;
                            Application.ExitThread();
                        };
                        wait.Start();
                        Application.Run(window);
                    }
                }
                catch (Exception error) { failure = error; }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            page.Lines.Add("navigate https://example.org/");
            page.Lines.Add("open https://shop.example/orders");
            page.Lines.Add("download https://example.org/a.pdf");
            page.Lines.Add("{\"protocol\":2,\"id\":\"old\",\"type\":\"state\"}");
            page.Lines.Add("{\"protocol\":1,\"id\":\"state\",\"type\":\"state\"}");
            page.Lines.Add("{\"protocol\":1,\"id\":\"n1\",\"type\":\"notify\",\"order\":\"A-1\",\"title\":\"새 주문\",\"message\":\"1건\"}");
            page.Lines.Add("{\"protocol\":1,\"id\":\"n2\",\"type\":\"notify\",\"order\":\"A-1\",\"title\":\"새 주문\",\"message\":\"1건\"}");
            page.Lines.Add("{\"protocol\":1,\"id\":\"print\",\"type\":\"print\",\"order\":\"A-1\",\"html\":\"<body><h1>주문</h1></body>\"}");
            bool ended = ui.Join(60000);
            // Makes the background reader's ReadLine return null once the window is gone.
            page.Lines.CompleteAdding();
            Console.SetIn(input); Console.SetOut(written);
            Assert.True(ended);
            Assert.Null(failure);
            Assert.True(hidden);
            // Splitting on line feeds and then trimming removes the carriage return that WriteLine
            // adds on Windows.
            string[] lines = output.ToString().Split('\n').Select(delegate (string line) { return line.Trim(); }).ToArray();
            // The window's own first load of Policy.Home is written before any played line.
            Assert.Equal("navigated " + Policy.Home, lines[0]);
            Assert.Contains("cancelled https://example.org/", lines);
            Assert.Contains("download https://example.org/a.pdf cancelled", lines);
            // No unhandled new-window line means the window handled the open request itself, and
            // the protocol 2 message got no reply at all.
            Assert.DoesNotContain(lines, delegate (string line) { return line.StartsWith("new-window") || line.Contains("\"reply\":\"old\""); });
            Assert.Contains("post {\"protocol\":1,\"reply\":\"state\",\"ok\":true,\"data\":{\"version\":\"1.0.15\",\"printer\":\"\",\"paper\":\"80\",\"autoPrint\":false,\"busy\":false},\"error\":null}", lines);
            Assert.Contains("post {\"protocol\":1,\"reply\":\"n1\",\"ok\":true,\"data\":{\"shown\":true},\"error\":null}", lines);
            // A second notification for the same order A-1 is answered, but it is not shown again.
            Assert.Contains("post {\"protocol\":1,\"reply\":\"n2\",\"ok\":true,\"data\":{\"shown\":false},\"error\":null}", lines);
            // The print is refused because no printer has been set, and the error comes back as
            // text.
            Assert.Contains("post {\"protocol\":1,\"reply\":\"print\",\"ok\":false,\"data\":null,\"error\":\"프린터·실행 설정에서 사용할 주문 출력 프린터를 지정해 주세요.\"}", lines);
        }
    }
}
