// Stand-in for the Zennorio.Utils library (not available here): own code written from its callers.
using System;
using System.IO.Ports;
using System.Linq;

namespace Zennorio.Utils
{
    public readonly struct SerialPortInfo
    {
        public SerialPortInfo(string portName, string displayName, bool isBluetoothPort, bool? isBluetoothOutgoing)
        {
            this.PortName = portName;
            this.DisplayName = displayName;
            this.IsBluetoothPort = isBluetoothPort;
            this.IsBluetoothOutgoing = isBluetoothOutgoing;
        }

        public string PortName { get; }

        public string DisplayName { get; }

        public bool IsBluetoothPort { get; }

        /// <summary>Null unless <see cref="IsBluetoothPort"/>.</summary>
        public bool? IsBluetoothOutgoing { get; }

        /// <summary>The system's serial ports by name, without device details.</summary>
        public static SerialPortInfo[] FindQuick()
        {
            return SerialPort.GetPortNames()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Select(n => new SerialPortInfo(n, n, false, null))
                .ToArray();
        }

        /// <summary>Marks the ports that are Bluetooth ports and names their device; bluetoothPorts may be null.</summary>
        public static SerialPortInfo[] Merge(SerialPortInfo[] ports, BluetoothSerialPortInfo[] bluetoothPorts)
        {
            return (ports ?? new SerialPortInfo[0])
                .Select(p =>
                {
                    var bt = bluetoothPorts?.FirstOrDefault(b => string.Equals(b.PortName, p.PortName, StringComparison.OrdinalIgnoreCase));
                    return bt == null ? p : new SerialPortInfo(p.PortName, $"{p.PortName} ({bt.DeviceName})", true, bt.IsOutgoing);
                })
                .ToArray();
        }
    }

    public sealed class BluetoothSerialPortInfo
    {
        public BluetoothSerialPortInfo(string portName, string deviceName, bool isOutgoing)
        {
            this.PortName = portName;
            this.DeviceName = deviceName;
            this.IsOutgoing = isOutgoing;
        }

        public string PortName { get; }

        public string DeviceName { get; }

        public bool IsOutgoing { get; }

        /// <summary>
        /// Stand-in: Windows Bluetooth enumeration is a host that can't be reached here, so this
        /// finds no Bluetooth serial ports.
        /// </summary>
        public static BluetoothSerialPortInfo[] FindPorts()
        {
            return new BluetoothSerialPortInfo[0];
        }
    }
}
