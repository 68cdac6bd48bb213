/*
 * Checks receipt printing end to end. Policy.Receipt reduces order HTML to a few bare tags inside
 * a width-limited page. ReceiptPrinting turns that markup into plain text lines with a bold flag
 * and places them on the printed page, and SerialReceiptPrinting encodes the lines as bytes for a
 * serial printer. Printer profiles and serial port names are read from settings and from the
 * system.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Elreza.ShopPC.Tests
{
    public class PrintingTests
    {
        [Fact]
        public void ReceiptKeepsOnlyBareAllowedTagsAndItsLinesFollowTheMarkup()
        {
            string receipt = Policy.Receipt("<html><body class=\"x\"><h1 onclick=\"steal()\">Order A-1</h1><p><b>Total</b></p><script>alert(1)</script><img src=\"x\"><hr>"
                + "<table><tr><td>Coffee</td><td>2</td></tr></table><p>Tea &amp; <b>cake</b> &lt;3</p></body><body><p>second</p></body></html>", "58");
            // Attributes are stripped, script tags are dropped but their text is kept, img is
            // removed, and only the first body is kept, so "second" never appears.
            Assert.Contains("<h1>Order A-1</h1><p><b>Total</b></p>alert(1)<hr><table><tr><td>Coffee</td><td>2</td></tr></table><p>Tea &amp; <b>cake</b> &lt;3</p></body>", receipt);
            Assert.DoesNotContain("onclick", receipt);
            Assert.DoesNotContain("<script", receipt);
            Assert.DoesNotContain("<img", receipt);
            Assert.DoesNotContain("second", receipt);
            // Paper 58 gives a 48 mm content width, and paper 80 gives 72 mm.
            Assert.Contains("max-width:48mm", receipt);
            Assert.Contains("max-width:72mm", Policy.Receipt("<body></body>", "80"));
            // Markup without a body, a body of 131072 characters and null all throw.
            Assert.Throws<InvalidDataException>(() => Policy.Receipt("<p>no body</p>", "80"));
            Assert.Throws<InvalidDataException>(() => Policy.Receipt("<body>" + new string('a', 131072) + "</body>", "80"));
            Assert.Throws<InvalidDataException>(() => Policy.Receipt(null, "80"));

            ReceiptPrinting.Line[] lines = ReceiptPrinting.Lines(receipt);
            // Entities are decoded, hr becomes twenty dashes and table cells are joined on one
            // line; only text inside b is bold, and h1 is not.
            Assert.Equal(new[] { "Order A-1", "Total", "alert(1)", "--------------------", "Coffee   2", "Tea & cake <3" }, lines.Select(line => line.Text));
            Assert.Equal(new[] { false, true, false, false, false, false }, lines.Select(line => line.Bold));
        }

        [Fact]
        public void ContentAreaCentresTheReceiptAndShrinksToThePrintableWidth()
        {
            // Inside a 4-point margin the printable box is 292 by 492, and the narrower receipt is
            // centred in it: 4 + (292 - 283.46) / 2 ≈ 8.27.
            RectangleF area = ReceiptPrinting.ContentArea(new RectangleF(0, 0, 300, 500), 283.46f);
            Assert.Equal(8.27f, area.X, 2);
            Assert.Equal(new SizeF(283.46f, 492), area.Size);
            Assert.Equal(4, area.Y);
            Assert.Equal(new RectangleF(4, 4, 292, 492), ReceiptPrinting.ContentArea(new RectangleF(0, 0, 300, 500), 400));
        }

        [Fact]
        public void SerialPayloadWrapsByEncodedWidthAndMarksBoldLines()
        {
            Encoding korean = Encoding.GetEncoding(949);
            // The tab in the bold line is dropped from the bytes, and the 17 two-byte characters
            // decide where the row wraps.
            ReceiptPrinting.Line[] lines = { new ReceiptPrinting.Line("주문", false), new ReceiptPrinting.Line("a\tb", true), new ReceiptPrinting.Line(new string('가', 17), false) };
            Func<int, byte[]> expected = delegate (int firstRow)
            {
                List<byte> bytes = new List<byte> { 27, 64, 28, 38, 27, 69, 1 };
                bytes.AddRange(korean.GetBytes("주문")); bytes.AddRange(new byte[] { 10, 27, 69, 0, 27, 69, 1, (byte)'a', (byte)'b', 10, 27, 69, 0 });
                bytes.AddRange(korean.GetBytes(new string('가', firstRow)));
                if (firstRow < 17) { bytes.Add(10); bytes.AddRange(korean.GetBytes(new string('가', 17 - firstRow))); }
                bytes.AddRange(new byte[] { 10, 28, 46, 27, 100, 3, 29, 86, 1 });
                return bytes.ToArray();
            };
            // 58 mm paper holds 32 bytes a row, so 16 two-byte characters; 80 mm holds 42.
            Assert.Equal(expected(16), SerialReceiptPrinting.Payload(lines, "58"));
            Assert.Equal(expected(17), SerialReceiptPrinting.Payload(lines, "80"));
        }

        [Fact]
        public void PrinterProfilesAreReadFromSettingsAndSelectedOnlyWhenEnabled()
        {
            string windows = Guid.NewGuid().ToString("N"), serial = Guid.NewGuid().ToString("N");
            // Of these six entries only Counter and Kitchen survive. The second repeats an id, the
            // third has no GUID id, the fourth uses a usb connection, and the fifth is a serial
            // printer without a baud rate.
            List<PrinterProfile> profiles = PrinterProfile.Read(Policy.Object("{\"selectedPrinter\":\"" + windows + "\",\"printers\":["
                + "{\"id\":\"" + windows + "\",\"name\":\"Counter\",\"target\":\"PDF\",\"paper\":\"58\",\"connection\":\"windows\",\"enabled\":true},"
                + "{\"id\":\"" + windows + "\",\"name\":\"Again\",\"target\":\"PDF2\",\"paper\":\"80\",\"connection\":\"windows\",\"enabled\":true},"
                + "{\"id\":\"not-a-guid\",\"name\":\"Bad\",\"target\":\"PDF\",\"paper\":\"80\",\"connection\":\"windows\",\"enabled\":true},"
                + "{\"id\":\"" + Guid.NewGuid().ToString("N") + "\",\"name\":\"Usb\",\"target\":\"PDF\",\"paper\":\"80\",\"connection\":\"usb\",\"enabled\":true},"
                + "{\"id\":\"" + Guid.NewGuid().ToString("N") + "\",\"name\":\"No rate\",\"target\":\"COM4\",\"paper\":\"80\",\"connection\":\"serial\",\"enabled\":true},"
                + "{\"id\":\"" + serial + "\",\"name\":\"Kitchen\",\"target\":\"com3\",\"paper\":\"80\",\"connection\":\"serial\",\"baudRate\":9600}]}"), out string selected);
            Assert.Equal(windows, selected);
            Assert.Equal(new[] { "Counter", "Kitchen" }, profiles.Select(profile => profile.Name));
            // The serial port name is upper-cased and shown with its rate; with no enabled field,
            // the profile is disabled.
            Assert.Equal("COM3 · 9600", profiles[1].Address);
            Assert.False(profiles[1].Enabled);
            Assert.Same(profiles[0], PrinterProfile.Selected(profiles, windows));
            // Selected gives null for a disabled profile, even when its id is the selected one.
            Assert.Null(PrinterProfile.Selected(profiles, serial));

            // A printers value that is not an array gives no profiles, even with a legacy printer
            // field, and so does a blank legacy printer.
            Assert.Empty(PrinterProfile.Read(Policy.Object("{\"printers\":\"none\",\"printer\":\"PDF\"}"), out selected));
            Assert.Empty(PrinterProfile.Read(Policy.Object("{\"printer\":\" \"}"), out selected));
            // A legacy printer field alone becomes one enabled, non-serial profile whose id is
            // reported as the selected one.
            PrinterProfile legacy = PrinterProfile.Read(Policy.Object("{\"printer\":\"PDF\",\"paper\":\"58\"}"), out selected).Single();
            Assert.Equal(new object[] { selected, "PDF", "58", false, true }, new object[] { legacy.Id, legacy.Target, legacy.Paper, legacy.Serial, legacy.Enabled });
        }

        [Fact]
        public void SavedProfilesReadBackWithTheChosenPrinter()
        {
            List<PrinterProfile> saved = new List<PrinterProfile>
            {
                new PrinterProfile(Guid.NewGuid().ToString("N"), "Counter", "PDF", "58", false, 0, true),
                new PrinterProfile(Guid.NewGuid().ToString("N"), "Kitchen", "COM3", "80", true, 19200, false),
            };
            // Record gives the form that Read expects, so serializing the records and reading them
            // back must restore every field.
            string json = Policy.Json.Serialize(new { printers = saved.Select(profile => profile.Record()).ToArray(), selectedPrinter = saved[0].Id });
            List<PrinterProfile> read = PrinterProfile.Read(Policy.Object(json), out string selected);
            Assert.Equal(saved[0].Id, selected);
            Func<PrinterProfile, string> describe = profile => string.Join("|", profile.Id, profile.Name, profile.Target, profile.Paper, profile.Serial, profile.BaudRate, profile.Enabled);
            Assert.Equal(saved.Select(describe), read.Select(describe));
        }

        [Fact]
        public void DiscoveredPortsAreComNamesInNumericOrder()
        {
            // Only COM names with a number above zero remain, upper-cased and merged without
            // duplicates, and they are sorted by number so that COM10 follows COM3.
            Assert.Equal(new[] { "COM2", "COM3", "COM10" }, SerialPrinterPorts.Merge(new[] { "COM10", "com2", "LPT1", null, "/dev/ttyS0" }, new[] { "COM2", "", "COM3", "COM0" }));
        }
    }
}
