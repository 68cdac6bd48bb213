using System;
using System.IO.Ports;
using System.Linq;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Elreza.ShopPC {
    static partial class SerialPrinterPorts {
        /// <summary>
        /// The ports .NET knows, the COM device names and the present devices of the Ports class,
        /// merged.
        /// </summary>
        internal static string[] Discover() => Merge(SerialPort.GetPortNames().Concat(DeviceNames()), PresentPortNames());

        /// <summary>
        /// Reads "PortName" from the device's registry key; null when the key can't be opened,
        /// which Merge drops. Disposing the key closes it.
        /// </summary>
        static string DevicePortName(IntPtr devices, ref DeviceInfo device) {
            var handle = SetupDiOpenDevRegKey(devices, ref device, GlobalSettings, 0, DeviceKey, QueryValue);
            if (handle == InvalidHandle) return null;
            using (var key = RegistryKey.FromHandle(new SafeRegistryHandle(handle, true))) return key.GetValue("PortName") as string;
        }
    }
}
