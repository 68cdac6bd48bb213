/*
 * Finds serial port names and prints receipts over a serial port as raw byte commands.
 * SerialPrinterPorts gathers names from the DOS device list and from present devices of the ports
 * setup class, and Merge cleans and orders them. SerialReceiptPrinting flattens the HTML with
 * ReceiptPrinting.Lines and encodes it into one payload wrapped to the paper's column count. It
 * writes the payload, waits for the output buffer to drain, and turns port failures into
 * InvalidOperationException messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Elreza.ShopPC {
    static partial class SerialPrinterPorts {
        const int InsufficientBuffer = 122;
        const uint PresentDevices = 2;
        const uint GlobalSettings = 1;
        const uint DeviceKey = 1, QueryValue = 1;
        static readonly IntPtr InvalidHandle = new IntPtr(-1);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int QueryDosDeviceW(string deviceName, [Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U2)] char[] targetPath, int capacity);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SetupDiGetClassDevsW(ref Guid classGuid, string enumerator, IntPtr parent, uint flags);
        [DllImport("setupapi.dll")]
        static extern bool SetupDiEnumDeviceInfo(IntPtr devices, uint index, ref DeviceInfo device);
        [DllImport("setupapi.dll")]
        static extern IntPtr SetupDiOpenDevRegKey(IntPtr devices, ref DeviceInfo device, uint scope, uint profile, uint keyType, uint access);
        [DllImport("setupapi.dll")]
        static extern bool SetupDiDestroyDeviceInfoList(IntPtr devices);

        struct DeviceInfo {
            internal uint Size;
            internal Guid ClassGuid;
            internal uint DeviceInstance;
            internal IntPtr Reserved;
        }

        /// <summary>
        /// Passing null asks QueryDosDeviceW for all device names as a null-separated list. The
        /// buffer doubles from 2048 up to 65536 characters only while the call reports an
        /// insufficient buffer, and any other failure yields an empty array.
        /// </summary>
        static string[] DeviceNames() {
            for (int capacity = 2048; capacity <= 65536; capacity *= 2) {
                var buffer = new char[capacity];
                int count = QueryDosDeviceW(null, buffer, capacity);
                if (count > 0) return new string(buffer, 0, count).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                if (Marshal.GetLastWin32Error() != InsufficientBuffer) break;
            }
            return new string[0];
        }

        /// <summary>
        /// The device list is opened only when enumeration starts and is freed in finally when
        /// enumeration ends or the enumerator is disposed. Yields DevicePortName's result for each
        /// present device until SetupDiEnumDeviceInfo returns false.
        /// </summary>
        static IEnumerable<string> PresentPortNames() {
            var portsClass = new Guid("4d36e978-e325-11ce-bfc1-08002be10318");
            var devices = SetupDiGetClassDevsW(ref portsClass, null, IntPtr.Zero, PresentDevices);
            if (devices == InvalidHandle) yield break;
            try {
                // Size must hold the structure size before SetupDiEnumDeviceInfo accepts the
                // structure.
                var device = new DeviceInfo { Size = (uint)Marshal.SizeOf(typeof(DeviceInfo)) };
                for (uint index = 0; SetupDiEnumDeviceInfo(devices, index, ref device); index++)
                    yield return DevicePortName(devices, ref device);
            } finally { SetupDiDestroyDeviceInfoList(devices); }
        }

        /// <summary>
        /// Keeps only names that pass IsSerialPort, uppercases them, drops duplicates and sorts
        /// them by port number. For example, com10, COM2 and COM2 become COM2, COM10.
        /// </summary>
        internal static string[] Merge(IEnumerable<string> registered, IEnumerable<string> devices) {
            return registered.Concat(devices).Where(name => !string.IsNullOrEmpty(name) && PrinterProfile.IsSerialPort(name))
                .Select(name => name.ToUpperInvariant()).Distinct(StringComparer.Ordinal)
                .OrderBy(name => int.Parse(name.Substring(3), System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        }
    }

    static class SerialReceiptPrinting {
        /// <summary>
        /// Code page 949 encoder; characters it cannot encode become "?" instead of throwing.
        /// </summary>
        static readonly Encoding Korean = Encoding.GetEncoding(949, new EncoderReplacementFallback("?"), new DecoderReplacementFallback("?"));

        /// <summary>
        /// Column width is counted in bytes: 32 per line on 58 mm paper and 42 otherwise. The first
        /// line and bold lines sit between a pair of commands that differ only in their last byte.
        /// </summary>
        internal static byte[] Payload(ReceiptPrinting.Line[] lines, string paper) {
            int width = paper == "58" ? 32 : 42;
            using (var stream = new MemoryStream()) {
                Command(stream, 27, 64, 28, 38);
                for (int index = 0; index < lines.Length; index++) {
                    var line = lines[index]; bool bold = index == 0 || line.Bold;
                    if (bold) Command(stream, 27, 69, 1);
                    int column = 0;
                    for (int position = 0; position < line.Text.Length; ) {
                        // A surrogate pair is encoded as one unit, so it is never split.
                        int units = char.IsSurrogatePair(line.Text, position) ? 2 : 1;
                        char character = line.Text[position];
                        // Control characters are dropped rather than sent as bytes.
                        if (!char.IsControl(character)) {
                            byte[] bytes = Korean.GetBytes(line.Text.Substring(position, units));
                            // Wraps before a character that would overflow: with width 32, column
                            // 31 and a two-byte character, a line feed is written and column
                            // becomes 2. Multibyte characters therefore never straddle lines.
                            if (column + bytes.Length > width) { stream.WriteByte(10); column = 0; }
                            stream.Write(bytes, 0, bytes.Length);
                            column += bytes.Length;
                        }
                        position += units;
                    }
                    stream.WriteByte(10);
                    if (bold) Command(stream, 27, 69, 0);
                }
                Command(stream, 28, 46, 27, 100, 3, 29, 86, 1);
                return stream.ToArray();
            }
        }

        static void Command(Stream stream, params byte[] bytes) => stream.Write(bytes, 0, bytes.Length);

        internal static void Submit(string html, PrinterProfile printer) {
            ReceiptPrinting.Line[] lines = ReceiptPrinting.Lines(html);
            if (lines.Length == 0) throw new InvalidOperationException("주문서에 출력할 내용이 없습니다.");
            byte[] payload = Payload(lines, printer.Paper);
            using (var port = new SerialPort(printer.Target, printer.BaudRate, Parity.None, 8, StopBits.One)) {
                // Allows one second plus 11 bit-times per payload byte. For example, 4200 bytes at
                // 9600 baud gives 1000 + ceil(4812.5) = 5813 ms, which is used both as
                // WriteTimeout and as the drain limit.
                int timeout = 1000 + (int)Math.Ceiling(11000.0 * payload.Length / printer.BaudRate);
                port.WriteTimeout = timeout;
                try { port.Open(); }
                catch (UnauthorizedAccessException error) { throw new InvalidOperationException(printer.Target + " 포트를 열 수 없습니다. 다른 포스 프로그램이 사용 중인지 확인해 주세요.", error); }
                catch (IOException error) { throw new InvalidOperationException(printer.Target + "에 연결할 수 없습니다. 프린터 전원과 연결 포트를 확인해 주세요.", error); }
                try {
                    port.Write(payload, 0, payload.Length);
                    var watch = Stopwatch.StartNew();
                    // Write can return while bytes remain in the output buffer. Polling every 20
                    // ms until BytesToWrite reaches zero keeps the port open until the bytes are
                    // sent, or throws once the timeout passes.
                    while (port.BytesToWrite > 0) { if (watch.ElapsedMilliseconds > timeout) throw new TimeoutException(); Thread.Sleep(20); }
                } catch (TimeoutException error) {
                    // Timeouts from either Write or the drain loop land here, and the message
                    // advises reprinting only the receipts that are needed.
                    throw new InvalidOperationException("시리얼 전송 시간이 초과됐습니다. 종이와 통신 속도를 확인한 뒤 필요한 주문서만 다시 출력해 주세요.", error);
                } catch (IOException error) {
                    throw new InvalidOperationException("시리얼 전송 중 연결이 끊겼습니다. 출력된 주문서를 먼저 확인해 주세요.", error);
                }
            }
        }
    }
}
