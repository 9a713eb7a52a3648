/*
 * Runs the built program as a separate `dotnet` process and plays both of its peers on loopback
 * TCP: the `_node` listener, whose port goes on the command line, and the `_device` listener,
 * whose port goes in `BT_DEVICE_PORT`. `StartWith` sets up both accepts and the output capture
 * around `Process.Start`. `Node` and `Device` then block for the accepted sockets. `ReadFrame` and
 * `Frame` decode and build length-prefixed frames for the node side. `Dispose` kills the process,
 * stops both listeners and closes whichever sockets were accepted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace norsaBex.Tests
{
    // Plays the Node.js parent and the device around the built program, started as its own process.
    sealed class Bridge : IDisposable
    {
        /// <summary>
        /// Milliseconds, shared by the process exit wait, every socket receive and every accept
        /// wait.
        /// </summary>
        public const int Timeout = 10000;

        /// <summary>
        /// Port 0 lets the system pick a free port at construction; `Port` reads the chosen number
        /// back.
        /// </summary>
        private readonly TcpListener _node = Listen();
        private readonly TcpListener _device = Listen();
        /// <summary>
        /// Filled from `OutputDataReceived` on another thread while `WaitForExit` reads it, hence
        /// the locks.
        /// </summary>
        private readonly StringBuilder _output = new StringBuilder();
        private Process _process;
        private Task<Socket> _nodeAccept;
        private Task<Socket> _deviceAccept;

        /// <summary>
        /// Fails the test if the program has not connected within `Timeout`; repeated calls return
        /// the same accepted socket.
        /// </summary>
        public Socket Node => Wait(this._nodeAccept);

        public Socket Device => Wait(this._deviceAccept);

        // Starts `dotnet norsaBex.dll ARGS`; a device that announces ANNOUNCE listens on BT_DEVICE_PORT,
        // or nothing does when ANNOUNCE is null.
        public void StartWith(string announce, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "norsaBex.dll"));
            args.ToList().ForEach(info.ArgumentList.Add);
            // Set even when `announce` is null; the listener is then stopped, so the program's
            // connect to this port finds nothing there.
            info.Environment["BT_DEVICE_PORT"] = Port(this._device).ToString();
            if (announce == null)
            {
                this._device.Stop();
            }
            else
            {
                this._deviceAccept = Announce(this._device, announce);
            }
            this._nodeAccept = this._node.AcceptSocketAsync();
            this._process = Process.Start(info);
            // The handler is attached before `BeginOutputReadLine`, and reading starts only then,
            // so no line is missed.
            this._process.OutputDataReceived += (sender, e) =>
            {
                lock (this._output)
                {
                    this._output.AppendLine(e.Data);
                }
            };
            this._process.BeginOutputReadLine();
        }

        public void Start(string address, string announce)
        {
            // The program takes the device address first, then the node port.
            this.StartWith(announce, address, Port(this._node).ToString());
        }

        // A running program whose device at ADDRESS is linked and reported as such.
        public static Bridge Connected(string address)
        {
            var bridge = new Bridge();
            try
            {
                // The device announces the very address the program was given, which is the case
                // where the status flag is 1.
                bridge.Start(address, address);
                // The first frame must be the action 0 status with flag byte 1.
                Assert.Equal(0, bridge.ReadFrame(out var body));
                Assert.Equal(1, body[0]);
                return bridge;
            }
            catch
            {
                bridge.Dispose();
                throw;
            }
        }

        public string WaitForExit()
        {
            // The parameterless `WaitForExit` that follows also waits for redirected output to
            // drain, so `_output` holds every line.
            Assert.True(this._process.WaitForExit(Timeout), "the program did not exit");
            this._process.WaitForExit();
            lock (this._output)
            {
                return this._output.ToString();
            }
        }

        public int ReadFrame(out byte[] body)
        {
            // The prefix counts the action plus the body. For `Frame(3, "hello")` that is 9: 4
            // action bytes and 5 body bytes.
            var length = BitConverter.ToInt32(Read(this.Node, 4), 0);
            var frame = Read(this.Node, length);
            body = frame.Skip(4).ToArray();
            return BitConverter.ToInt32(frame, 0);
        }

        public static byte[] Frame(int action, string body)
        {
            var data = Encoding.UTF8.GetBytes(body);
            // For example, `Frame(4, "")` is 8 bytes: length 4, then action 4, both in the
            // machine's byte order as `BitConverter` writes them.
            return BitConverter.GetBytes(4 + data.Length).Concat(BitConverter.GetBytes(action)).Concat(data).ToArray();
        }

        public static TcpListener Listen()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        public static int Port(TcpListener listener)
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        // The device side: takes the next connection and sends its pairing request.
        public static Task<Socket> Announce(TcpListener listener, string address)
        {
            return listener.AcceptSocketAsync().ContinueWith(accept =>
            {
                // This is the line `BluetoothClient.Connect` reads up to `'\n'` and passes to the
                // authentication handlers.
                accept.Result.Send(Encoding.ASCII.GetBytes(address + "\n"));
                return accept.Result;
            });
        }

        public static byte[] Read(Socket socket, int count)
        {
            // A receive that stalls longer than `Timeout` throws instead of hanging the test.
            socket.ReceiveTimeout = Timeout;
            var data = new byte[count];
            for (var read = 0; read < count;)
            {
                var length = socket.Receive(data, read, count - read, SocketFlags.None);
                // `Receive` returns 0 once the peer has closed, which would otherwise loop
                // forever.
                Assert.True(length > 0, "the connection closed");
                read += length;
            }
            return data;
        }

        public static Socket Wait(Task<Socket> accept)
        {
            Assert.True(accept.Wait(Timeout), "no connection came");
            return accept.Result;
        }

        public void Dispose()
        {
            if (this._process != null && !this._process.HasExited)
            {
                this._process.Kill();
            }
            this._process?.Dispose();
            this._node.Stop();
            this._device.Stop();
            // Only accepts that completed hold a socket; accepts that are pending or faulted after
            // `Stop` have none to close.
            foreach (var accept in new[] { this._nodeAccept, this._deviceAccept })
            {
                if (accept != null && accept.Status == TaskStatus.RanToCompletion)
                {
                    accept.Result.Close();
                }
            }
        }
    }
}
