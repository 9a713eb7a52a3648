using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace norsaBex
{
    class NodeSocket
    {
        private string _address;
        private int _port;
        private Socket _nodeClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        private BtClassConnection _btConnection;
        /// <summary>
        /// Size of the length prefix on receive; on send it also stands for the 4-byte action code
        /// counted in the length.
        /// </summary>
        private int _headerSize = 4;

        public NodeSocket(string address, int port)
        {
            this._address = address;
            this._port = port;

            this._btConnection = new BtClassConnection(address);
            // The Bluetooth events are attached in the constructor, so data and disconnects are
            // forwarded as soon as Init connects.
            this._btConnection.OnDataReceived += _btConnection_OnDataReceived;
            this._btConnection.OnDisconnected += _btConnection_OnDisconnected;
        }

        private void _btConnection_OnDisconnected(object sender, EventArgs e)
        {
            Console.WriteLine("蓝牙连接断开");

            this.Stop();
        }

        private int _btConnection_OnDataReceived(byte[] data)
        {
            this.SendToNode(2, data);
            // Reports every byte as consumed, so nothing stays buffered in BtClassConnection;
            // message boundaries are left to the TCP peer.
            return data.Length;
        }

        // 连接到蓝牙并通知node
        private bool ConnectBt()
        {
            var isConnected = this._btConnection.Init();

            var rawData = new List<byte>();
            // Action 0 body: one status byte (1 connected, 0 failed), followed by the address as
            // UTF-8.
            rawData.Add((byte)(isConnected ? 1 : 0));
            rawData.AddRange(Encoding.UTF8.GetBytes(this._address));
            this.SendToNode(0, rawData.ToArray());

            if (!isConnected)
            {
                System.Threading.Thread.Sleep(2000);  //如果连接失败，延缓2秒。
            }
            return isConnected;
        }

        // 发送给蓝牙
        private void SendToBt(byte[] data)
        {
            if (this._btConnection.IsReady)
            {
                this._btConnection.Write(data);
               
                // Action 1 answers each send request with 1 if the link was ready, or with 0
                // otherwise.
                this.SendToNode(1, new byte[] { 1 });
            }
            else
            {
                this.SendToNode(1, new byte[] { 0 });
            }
        }

        // 和node连接
        private bool ConnectToNode()
        {
            try
            {
                IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), this._port);

                Console.WriteLine($"连接到服务器 {this._port}...");
                this._nodeClient.Connect(endpoint);
                Console.WriteLine("已成功连接到服务器！");
            }
            catch (Exception ex)
            {
                Console.WriteLine("连接到node发生错误: " + ex.Message);
            }

            return this._nodeClient.Connected;
        }

        // 发送数据
        private void SendToNode(int action, byte[] data)
        {


            // Frames are dropped without notice while the TCP link is down.
            if (!this._nodeClient.Connected)
            {
                return;
            }

            // For example, a 3-byte body gives a length of 7, and the frame is 4+4+3 = 11 bytes.
            var lengthPrefix = this._headerSize + data.Length;
            var sendData = new List<byte>();
            sendData.AddRange(BitConverter.GetBytes(lengthPrefix));
            sendData.AddRange(BitConverter.GetBytes(action));
            sendData.AddRange(data);

            try
            {
                this._nodeClient.Send(sendData.ToArray());
            }
            catch (Exception ex)
            {
                Console.WriteLine("发送数据到node发生错误: " + ex.Message);
            }
        }

        // 循环接收
        public void Loop()
        {

            var buffer = new byte[1024];

            var list = new List<byte>();

            while (this._nodeClient.Connected)
            {
                try
                {
                    var length = this._nodeClient.Receive(buffer);

                    if (length > 0)
                    {
                        list.AddRange(buffer.Take(length));
                        // Takes out every complete frame; a partial frame stays in the list until
                        // more bytes arrive.
                        while (list.Count >= this._headerSize)
                        {
                            var lengthPrefix = BitConverter.ToInt32(list.Take(this._headerSize).ToArray(), 0);
                            // For example, a prefix of 7 needs 11 buffered bytes; with only 9
                            // bytes, it waits.
                            if (list.Count < lengthPrefix + this._headerSize)
                            {
                                break;
                            }

                            // The body holds the action code and the payload, which processCmd
                            // splits apart.
                            var body = list.Skip(this._headerSize).Take(lengthPrefix).ToArray();

                            list = list.Skip(lengthPrefix + this._headerSize).ToList();
                            this.processCmd(body);
                        }
                    }
                    else
                    {
                        // Receive returning 0 means the peer closed its side.
                        Console.WriteLine("node 服务器已关闭连接。");
                        this._nodeClient.Close();
                        break;
                    }
                }
                catch (Exception e)
                {
                    // Errors are logged, and the loop goes on while the socket reports connected.
                    Console.WriteLine($"接收处理node消息错误:{e}");
                }
            }
        }
        private void processCmd(byte[] data)
        {
            var action = BitConverter.ToInt32(data.Take(4).ToArray(), 0);
            var body = data.Skip(4).ToArray();

            Console.WriteLine($"处理node命令, action={action}, body.len={body.Length}");
            switch (action)
            {
                case 3: //发送蓝牙数据
                    this.SendToBt(body);
                    break;
                case 4: //停止
                    this.Stop();
                    break;
                default:
                    Console.WriteLine($"未知命令: {action}");
                    break;
            }
        }
        private void Stop()
        {
            this._btConnection.Dispose();
            this._nodeClient.Close();
        }
        // 启动
        public void Start()
        {
            // Bluetooth is tried only after the TCP link is up, so the action 0 result has
            // somewhere to go; if either step fails, Loop is never entered.
            if (!this.ConnectToNode()) return;

            if (!this.ConnectBt()) return;

            this.Loop();
        }
    }
}
