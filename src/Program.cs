/*
 * Takes a Bluetooth device address and a local TCP port from the command line and runs a
 * NodeSocket bridge between them.
 */
using System;
using System.Text;

//蓝牙
namespace norsaBex
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;

            if (args.Length <= 1)
            {
                Console.WriteLine("请输入设备地址和socket服务端口");
                return;
            }

            var btAddr = args[0];
            // int.Parse throws if the port is not numeric.
            var port = int.Parse(args[1]);

            Console.WriteLine($"子进程启动 {btAddr} {port}");


            var nodeSocket = new NodeSocket(btAddr, port);
            nodeSocket.Start();
        }
    }
}
