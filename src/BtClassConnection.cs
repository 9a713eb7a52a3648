/*
 * Wraps a Bluetooth serial-port link to one device address. Init parses the address, connects and
 * starts a chain of asynchronous 1024-byte reads, where each completion starts the next read.
 * Received bytes are appended under a lock to a shared buffer, and the whole buffer is handed to
 * OnDataReceived. The handler's return value says how many leading bytes to drop, so a partial
 * message waits for the next read. A zero-length read or a failed read or write raises
 * OnDisconnected. Dispose and ReConnect close the client, so Init can build a new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace norsaBex
{
    public class BtClassConnection
    {
        private InTheHand.Net.Sockets.BluetoothClient _client;
        private string _address;
        private System.Net.Sockets.NetworkStream _stream;
        /// <summary>
        /// True only while a client exists and reports a live connection; reads and writes check it
        /// first.
        /// </summary>
        public bool IsReady => _client != null && _client.Connected;

        /// <summary>
        /// Guards _streamRead, which both the read callback and Dispose touch.
        /// </summary>
        private string _lock = "lock";
        /// <summary>
        /// Holds received bytes the handler has not consumed yet; they carry over between reads.
        /// </summary>
        private List<byte> _streamRead = new List<byte>();

        // 构造函数，接收蓝牙设备地址
        public BtClassConnection(string addr)
        {
            _address = addr;
        }

        // 释放服务，比如连接、流  服务
        public void Dispose()
        {
            try
            {
                lock (_lock)
                {
                    // Clears leftover bytes so a later connection does not start with data from
                    // the old one.
                    _streamRead.Clear();
                }
                _stream?.Close();  //close的时候会触发OnDisconnected事件
                _client?.Close();
                _client?.Dispose();
                // With the client set to null, IsReady is false, which stops BeginAsyncRead and
                // Write from using the old stream.
                _client = null;

            }
            catch (Exception)
            {
            }
        }
        // 初始化函数，先调用dispose，再初始化
        public bool Init()
        {
            if (!BluetoothAddress.TryParse(_address, out var deviceAddress))
            {
                return false;
            }
            try
            {
                // Pairing requests go to HandleRequests, which confirms only the device at
                // _address.
                new BluetoothWin32Authentication(HandleRequests);

                _client = new InTheHand.Net.Sockets.BluetoothClient();
                _client.Authenticate = false;//身份验证尚未成功实现，所以进行跳过
                // A failed connect is swallowed here; the IsReady check below decides the result.
                try
                {
                    _client.Connect(deviceAddress, BluetoothService.SerialPort);
                }
                catch (Exception)
                {
                }

                if (IsReady)
                {
                    _stream = _client.GetStream();
                    BeginAsyncRead();
                }
            }
            catch (Exception )
            {

            }

            return IsReady;
        }
        private void HandleRequests(object sender, BluetoothWin32AuthenticationEventArgs e)
        {
            // Confirms only when a device is given and its address equals the parsed _address; if
            // parsing fails, the request is rejected.
            e.Confirm = e.Device != null
                && BluetoothAddress.TryParse(_address, out var expectedAddress)
                && expectedAddress.Equals(e.Device.DeviceAddress);
        }
        // 接收回调方法 
        public void BeginAsyncRead()
        {
            try
            {
                if (IsReady)
                {
                    if (this._stream != null)
                    {
                        // Each read gets its own buffer, passed as the async state, so each
                        // completion copies from the right buffer.
                        byte[] buffer = new byte[1024];

                        this._stream.BeginRead(buffer, 0, buffer.Length, EndAsyncRead, buffer);
                    }
                }
            }
            catch
            {

            }
        }

        private void EndAsyncRead(IAsyncResult iResult)
        {
            byte[] buffer = iResult.AsyncState as byte[];
            try
            {
                if (buffer != null)
                {
                    if (this._stream != null)
                    {
                        var length = this._stream.EndRead(iResult);
                        // 读到0字节表示连接断开
                        if (length == 0)
                        {
                            this.OnDisconnected?.Invoke(this, EventArgs.Empty);
                            return;
                        }

                        // With no handler attached, the bytes are dropped rather than buffered,
                        // but reading goes on.
                        if (this.OnDataReceived != null)
                        {
                            byte[] data = new byte[length];
                            System.Array.Copy(buffer, 0, data, 0, length);

                            lock (this._lock)
                            {
                                this._streamRead.AddRange(data);
                                var byteCount = this.OnDataReceived(this._streamRead.ToArray());

                                // Clamps the handler's count to the range 0 to Count. With 10
                                // bytes buffered, a return of 6 drops 6 and keeps 4; -1 drops
                                // none; 15 drops all 10.
                                this._streamRead.RemoveRange(0, Math.Min(this._streamRead.Count, Math.Max(0, byteCount)));
                            }
                        }
                    }
                }
                // 递归，接收后续数据
                this.BeginAsyncRead();
            }
            catch (Exception)
            {  
                // An exception before BeginAsyncRead is reached ends the read chain for this
                // connection.
                this.OnDisconnected?.Invoke(this, EventArgs.Empty);
            }
        }

        // 发送二进制数据块
        public void Write(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return;
            }
            try
            {
                if (IsReady)
                {
                    if (_stream != null && _stream.CanWrite)
                    {
                        _stream.Write(data, 0, data.Length);
                    }
                }
            }
            catch (Exception)
            {
                // A failed write closes the client before the disconnect is reported.
                this.Dispose();
                this.OnDisconnected?.Invoke(this, EventArgs.Empty);
            }
        }
        // 发送字符串
        public void Write(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return;
            }
            // ASCII encoding turns characters outside ASCII into '?'.
            this.Write(Encoding.ASCII.GetBytes(data));
        }
        // 断开
        public void DisConnect()
        {
            Dispose();
        }
        // 重连
        public bool ReConnect()
        {
            Dispose();
            // Clears the old client and buffer, then returns whether the new link is ready.
            return Init();
        }
        /// <summary>
        /// The array passed is a snapshot of all unconsumed bytes, not only the latest read.
        /// </summary>
        public delegate int DataReceiveHandler(byte[] data);

        /// <summary>
        /// 收到数据，返回的int为处理过的字节数
        /// </summary>
        public event DataReceiveHandler OnDataReceived;
        /// <summary>
        /// 连接断开时触发
        /// </summary>
        public event EventHandler OnDisconnected;
    }
}
