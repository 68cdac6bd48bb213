/*
 * Turns receipt HTML into plain text lines and prints them, either through a Windows print queue
 * or, for serial profiles, through SerialReceiptPrinting. Lines flattens the body markup into
 * non-empty lines, each with a bold flag. The Windows path lays the lines out page by page inside
 * ContentArea and rethrows printer failures as InvalidOperationException with user messages.
 * PrinterProfile holds one configured printer and checks it; Record serializes it, and Read
 * rebuilds the list, also converting an older single-printer setting into a profile.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Elreza.ShopPC {
    static class ReceiptPrinting {
        internal sealed class Line {
            internal readonly string Text;
            internal readonly bool Bold;
            internal Line(string text, bool bold) { Text = text; Bold = bold; }
        }

        /// <summary>
        /// Returns an empty array when there is no body element or no text, and both Submit paths
        /// reject that. For example, &lt;p&gt;&lt;b&gt;Total&lt;/b&gt;&lt;/p&gt;&lt;hr&gt; becomes
        /// a bold "Total" line followed by a dash rule line.
        /// </summary>
        internal static Line[] Lines(string html) {
            string body = Regex.Match(html, @"<body>([\s\S]*?)</body>").Groups[1].Value;
            // This runs before the tag-stripping step below, which would otherwise remove hr
            // without leaving a rule.
            body = body.Replace("<hr>", "\n--------------------\n");
            body = Regex.Replace(body, "<div>|<br>|</(?:h1|h2|p|li|div|tr)>", "\n");
            // Cell ends become three spaces, so table cells stay on one line but apart.
            body = Regex.Replace(body, "</(?:td|th)>", "   ");
            // Removes every tag except b and strong, which are still needed to work out the bold
            // flag.
            body = Regex.Replace(body, "<(?!/?(?:b|strong)>)[^>]*>", string.Empty);
            return body.Split('\n').Select(markup => {
                // A line is bold only when one matching b or strong pair wraps the entire line
                // with no other tag inside. Lines that are only partly bold print in normal
                // weight.
                bool bold = Regex.IsMatch(markup.Trim(), @"^<(b|strong)>[^<]*</\1>$");
                // Entities are decoded after the remaining tags are removed, so decoded angle
                // brackets survive as text.
                string line = WebUtility.HtmlDecode(Regex.Replace(markup, "<[^>]*>", string.Empty)).Trim();
                return new Line(line, bold);
            }).Where(line => line.Text.Length > 0).ToArray();
        }

        /// <summary>
        /// Centers a column at most width hundredths of an inch wide, leaving at least 4 units at
        /// each side and at the top. For example, printable width 300 with width 283.46 gives left
        /// (300 - 283.46) / 2 = 8.27.
        /// </summary>
        internal static RectangleF ContentArea(RectangleF printable, float width) {
            float actual = Math.Min(printable.Width - 8f, width);
            return new RectangleF((printable.Width - actual) / 2f, 4f, actual, printable.Height - 8f);
        }

        /// <summary>
        /// A missing, invalid or disabled profile throws. Serial profiles use
        /// SerialReceiptPrinting, and all others print to the named Windows printer.
        /// </summary>
        internal static void Submit(string html, PrinterProfile printer) {
            if (printer == null || !printer.Valid || !printer.Enabled)
                throw new InvalidOperationException("프린터·실행 설정에서 사용할 주문 출력 프린터를 지정해 주세요.");
            if (printer.Serial) {
                SerialReceiptPrinting.Submit(html, printer);
                return;
            }
            Submit(html, printer.Target, printer.Paper);
        }

        /// <summary>
        /// Empty content is reported before a missing printer name. Both print-system exceptions
        /// are rethrown as InvalidOperationException, so callers handle a single type.
        /// </summary>
        internal static void Submit(string html, string printer, string paper) {
            Line[] lines = Lines(html);
            if (lines.Length == 0) throw new InvalidOperationException("주문서에 출력할 내용이 없습니다.");
            if (string.IsNullOrWhiteSpace(printer)) throw new InvalidOperationException("프린터·실행 설정에서 프린터를 선택하고 저장해 주세요.");
            try {
                using (var document = new PrintDocument()) {
                    using (var heading = new Font("맑은 고딕", 14f, FontStyle.Bold))
                    using (var body = new Font("맑은 고딕", 10f))
                    using (var bold = new Font(body, FontStyle.Bold))
                    using (var format = new StringFormat() { Trimming = StringTrimming.None, FormatFlags = StringFormatFlags.LineLimit }) {
                        document.PrintController = new StandardPrintController();
                        document.DocumentName = "예시마켓 주문서";
                        document.PrinterSettings.PrinterName = printer;
                        // IsValid is false when no installed printer has the stored name.
                        if (!document.PrinterSettings.IsValid)
                            throw new InvalidOperationException("저장된 프린터를 Windows에서 찾을 수 없습니다. 프린터·실행 설정에서 다시 선택해 주세요.");
                        document.DefaultPageSettings.Landscape = false;
                        // Paper widths are in hundredths of an inch: 80 mm gives about 315 and 58
                        // mm about 228. Any paper value other than "58" is treated as 80.
                        float preferredWidth = (paper == "58" ? 58 : 80) * 100f / 25.4f;
                        var settings = document.DefaultPageSettings;
                        // The current paper is kept when it is within 12 units of the target.
                        // Otherwise the closest supported size within that tolerance is chosen,
                        // and if none qualifies the current paper stays.
                        if (Math.Abs(settings.PaperSize.Width - preferredWidth) > 12f) {
                            var supported = from size in document.PrinterSettings.PaperSizes.Cast<PaperSize>()
                                            let difference = Math.Abs(size.Width - preferredWidth)
                                            where difference <= 12f
                                            orderby difference
                                            select size;
                            PaperSize selected = supported.FirstOrDefault();
                            if (selected != null) settings.PaperSize = selected;
                        }
                        // The printed column is narrower than the paper: 72 mm (about 283) on 80
                        // mm paper and 48 mm (about 189) on 58 mm paper.
                        float contentWidth = (paper == "58" ? 48 : 72) * 100f / 25.4f;
                        // index and offset live outside the handler, so a page that ends mid-line
                        // resumes on the next page from the first unprinted character.
                        int index = 0, offset = 0;
                        document.PrintPage += (s, e) => {
                            RectangleF area = ContentArea(e.PageSettings.PrintableArea, contentWidth);
                            if (area.Width < 35 || area.Height < 35) throw new InvalidOperationException("프린터 용지 폭과 인쇄 가능 영역을 확인해 주세요.");
                            float y = area.Top;
                            while (index < lines.Length) {
                                Line line = lines[index];
                                string text = line.Text.Substring(offset);
                                // The first line always uses the heading font, whatever its bold
                                // flag.
                                Font font = index == 0 ? heading : line.Bold ? bold : body;
                                float height = area.Bottom - y;
                                // Ends the page when not even one line of this font fits in the
                                // remaining height.
                                if (height < font.GetHeight(e.Graphics)) break;
                                int measuredCharacters, measuredLines;
                                // With LineLimit, measuredCharacters counts only characters on
                                // fully visible lines, so only that prefix is drawn.
                                SizeF measured = e.Graphics.MeasureString(text, font, new SizeF(area.Width, height), format, out measuredCharacters, out measuredLines);
                                if (measuredCharacters == 0) break;
                                e.Graphics.DrawString(text.Substring(0, measuredCharacters), font, Brushes.Black, new RectangleF(area.Left, y, area.Width, height), format);
                                y += measured.Height + 3f;
                                offset += measuredCharacters;
                                // A partly printed line ends the page, and its remainder starts at
                                // the top of the next page.
                                if (offset < line.Text.Length) break;
                                index++;
                                offset = 0;
                            }
                            // If nothing fits on a fresh page, the handler would otherwise keep
                            // requesting new pages forever.
                            if (index < lines.Length && y == area.Top)
                                throw new InvalidOperationException("프린터 용지에 주문서를 배치할 수 없습니다.");
                            e.HasMorePages = index < lines.Length;
                        };
                        document.Print();
                    }
                }
            } catch (InvalidPrinterException) {
                throw new InvalidOperationException("Windows에서 프린터를 열지 못했습니다. 프린터·실행 설정과 드라이버를 확인해 주세요.");
            } catch (Win32Exception error) {
                throw new InvalidOperationException("Windows 인쇄 요청에 실패했습니다. 인쇄 대기열을 확인해 주세요. (오류 " + error.NativeErrorCode.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")", error);
            }
        }
    }

    /// <summary>
    /// Holds one printer configuration; its fields are read-only after construction.
    /// </summary>
    internal sealed class PrinterProfile {
        internal static readonly int[] BaudRates = { 2400, 4800, 9600, 19200, 38400, 57600, 115200 };
        internal readonly string Id, Name, Target, Paper;
        internal readonly bool Serial, Enabled;
        internal readonly int BaudRate;
        internal PrinterProfile(string id, string name, string target, string paper, bool serial, int baudRate, bool enabled) {
            // Serial targets are uppercased so they match the uppercase names from Merge. Paper is
            // normalized to "58" or "80".
            Id = id; Name = name; Target = serial ? target.ToUpperInvariant() : target; Paper = paper == "58" ? "58" : "80";
            Serial = serial; BaudRate = baudRate; Enabled = enabled;
        }
        /// <summary>
        /// Needs a name plus, for serial, a COM port name and a listed baud rate, or, for Windows,
        /// any non-empty target.
        /// </summary>
        internal bool Valid => Name.Length > 0 && (Serial ? IsSerialPort(Target) && BaudRates.Contains(BaudRate) : Target.Length > 0);
        internal string Connection => Serial ? "시리얼 (ESC/POS)" : "Windows 프린터";
        internal string Address => Serial ? Target + " · " + BaudRate.ToString(System.Globalization.CultureInfo.InvariantCulture) : Target;
        /// <summary>
        /// Accepts COM followed by 1 to 4 digits with no leading zero, ignoring case: COM1 and
        /// com12 pass, while COM0 and COM01 fail.
        /// </summary>
        internal static bool IsSerialPort(string name) => Regex.IsMatch(name, @"\ACOM[1-9][0-9]{0,3}\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// The field names and connection values match what Read accepts, so a saved list reads
        /// back.
        /// </summary>
        internal object Record() => new {
            id = Id, name = Name, target = Target, paper = Paper,
            connection = Serial ? "serial" : "windows", baudRate = BaudRate, enabled = Enabled
        };
        /// <summary>
        /// When printers is present, an entry is dropped if its id is not a 32-digit N-format Guid,
        /// repeats an earlier id, names an unknown connection or fails Valid. baudRate counts only
        /// as a boxed int and enabled only as a boxed true. selectedId is not checked against the
        /// list.
        /// </summary>
        internal static List<PrinterProfile> Read(Dictionary<string, object> data, out string selectedId) {
            var profiles = new List<PrinterProfile>();
            selectedId = string.Empty;
            object value;
            if (data.TryGetValue("printers", out value)) {
                if (data.ContainsKey("selectedPrinter")) selectedId = Policy.Text(data, "selectedPrinter", 36);
                var profileValues = value as object[];
                if (profileValues == null) return profiles;
                foreach (var profile in profileValues.OfType<Dictionary<string, object>>()) {
                    string id = Policy.Text(profile, "id", 36), connection = Policy.Text(profile, "connection", 8);
                    Guid guid;
                    if (!Guid.TryParseExact(id, "N", out guid) || profiles.Any(printer => printer.Id == id) ||
                        (connection != "windows" && connection != "serial")) continue;
                    object rate, enabled;
                    int baudRate = profile.TryGetValue("baudRate", out rate) && rate is int ? (int)rate : 0;
                    var parsed = new PrinterProfile(id, Policy.Text(profile, "name", 250), Policy.Text(profile, "target", 250),
                        Policy.Text(profile, "paper", 2), connection == "serial", baudRate, profile.TryGetValue("enabled", out enabled) && enabled is bool && (bool)enabled);
                    if (parsed.Valid) profiles.Add(parsed);
                }
                return profiles;
            }
            // Without printers, an older printer key becomes one enabled Windows profile. Its name
            // and target are both the stored name, and it gets a fresh id that also becomes the
            // selection.
            if (!data.ContainsKey("printer")) return profiles;
            string legacy = Policy.Text(data, "printer", 250);
            if (string.IsNullOrWhiteSpace(legacy)) return profiles; // A blank selection means stop printing, not the OS default.
            string paper = data.ContainsKey("paper") ? Policy.Text(data, "paper", 2) : "80";
            selectedId = Guid.NewGuid().ToString("N");
            profiles.Add(new PrinterProfile(selectedId, legacy, legacy, paper, false, 0, true));
            return profiles;
        }
        /// <summary>
        /// Returns null when the id is unknown or its profile is disabled, and Submit then throws.
        /// </summary>
        internal static PrinterProfile Selected(IEnumerable<PrinterProfile> profiles, string id) => profiles.FirstOrDefault(profile => profile.Id == id && profile.Enabled);
    }
}
