// Stand-in for the 32feet.NET 3.5 Bluetooth library and the Bluetooth stack behind it, with only the
// members that norsaBex calls. RFCOMM is carried over TCP: BluetoothClient.Connect reaches the device
// (or its stand-in, stubs/bt-device.js) at 127.0.0.1 on the port named by BT_DEVICE_PORT.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace InTheHand.Net
{
    public sealed record BluetoothAddress(ulong Value)
    {
        // Twelve hex digits, with or without ':' between the pairs.
        public static bool TryParse(string s, out BluetoothAddress result)
        {
            result = null;
            if (s == null || !Regex.IsMatch(s, "^([0-9A-Fa-f]{2}:){5}[0-9A-Fa-f]{2}$|^[0-9A-Fa-f]{12}$"))
            {
                return false;
            }
            result = new BluetoothAddress(ulong.Parse(s.Replace(":", ""), NumberStyles.HexNumber));
            return true;
        }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }

    public class BluetoothWin32AuthenticationEventArgs : EventArgs
    {
        public BluetoothWin32AuthenticationEventArgs(Sockets.BluetoothDeviceInfo device)
        {
            this.Device = device;
        }

        public Sockets.BluetoothDeviceInfo Device { get; }

        public bool Confirm { get; set; }
    }

    public class BluetoothWin32Authentication
    {
        internal static readonly List<EventHandler<BluetoothWin32AuthenticationEventArgs>> Handlers = new List<EventHandler<BluetoothWin32AuthenticationEventArgs>>();

        // Registers the handler for the pairing requests of every device that connects from now on.
        public BluetoothWin32Authentication(EventHandler<BluetoothWin32AuthenticationEventArgs> handler)
        {
            lock (Handlers)
            {
                Handlers.Add(handler);
            }
        }
    }
}

namespace InTheHand.Net.Sockets
{
    using InTheHand.Net.Bluetooth;

    public class BluetoothDeviceInfo
    {
        public BluetoothDeviceInfo(BluetoothAddress address)
        {
            this.DeviceAddress = address;
        }

        public BluetoothAddress DeviceAddress { get; }
    }

    public class BluetoothClient : IDisposable
    {
        private TcpClient _tcp;

        public bool Authenticate { get; set; }

        public bool Connected => this._tcp != null && this._tcp.Connected;

        // Throws when the device is out of reach or its pairing request is refused.
        public void Connect(BluetoothAddress address, Guid service)
        {
            var tcp = new TcpClient();
            try
            {
                tcp.Connect(IPAddress.Loopback, int.Parse(Environment.GetEnvironmentVariable("BT_DEVICE_PORT") ?? ""));
                // The device's pairing request: its own address as one line.
                var stream = tcp.GetStream();
                var line = new StringBuilder();
                int b;
                while ((b = stream.ReadByte()) >= 0 && b != '\n')
                {
                    line.Append((char)b);
                }
                BluetoothAddress.TryParse(line.ToString().Trim(), out var deviceAddress);
                var device = deviceAddress == null ? null : new BluetoothDeviceInfo(deviceAddress);

                var confirmed = false;
                lock (BluetoothWin32Authentication.Handlers)
                {
                    foreach (var handler in BluetoothWin32Authentication.Handlers)
                    {
                        var e = new BluetoothWin32AuthenticationEventArgs(device);
                        handler(this, e);
                        confirmed |= e.Confirm;
                    }
                }
                if (!confirmed)
                {
                    throw new SocketException((int)SocketError.ConnectionRefused);
                }
                this._tcp = tcp;
            }
            catch
            {
                tcp.Close();
                throw;
            }
        }

        public NetworkStream GetStream()
        {
            return this._tcp.GetStream();
        }

        public void Close()
        {
            this._tcp?.Close();
        }

        public void Dispose()
        {
            this.Close();
        }
    }
}
