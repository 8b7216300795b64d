/*
 * Command-line client that connects asynchronously and blocks until ConnectFinish fires. If the
 * connect succeeded, it sends each argument after host and port as one message. It then waits up
 * to five seconds for one reply per text and disconnects.
 */
using System;
using System.Text;
using System.Threading;

//用法: Example.exe host port text [text ...]
//连接服务器 发送每一段文字 打印收到的回复 然后断开
class Program
{
    static void Main(string[] args)
    {
        clientSocket.ConnectTimeOut = 2000;//连接超时 2秒
        clientSocket socket = new clientSocket(args[0], int.Parse(args[1]), 0);
        ManualResetEvent connectDone = new ManualResetEvent(false);
        // One count per text argument. With no texts the count starts at zero, so the later wait
        // returns at once.
        CountdownEvent replies = new CountdownEvent(args.Length - 2);
        socket.ConnectFinish += (s, connected) => { Console.WriteLine("ConnectFinish: " + connected); connectDone.Set(); };
        socket.SocketError += (s, error) => Console.WriteLine("SocketError: " + error);
        socket.SocketClose += s => Console.WriteLine("SocketClose");
        socket.DataArrivaled += (s, msg) =>
        {
            // The XOR is its own inverse, so applying it to the received body restores the plain
            // text.
            msg.EncryptMsg(msg);//解密
            Console.WriteLine("DataArrivaled: order=" + msg.MessageOrder + " text=" + Encoding.UTF8.GetString(msg.MessageValue));
            replies.Signal();
        };
        socket.SockAsyncConnect();
        // ConnectFinish sets this event whether or not the connect succeeded, so Connected is
        // checked next.
        connectDone.WaitOne();
        if (socket.Connected)
        {
            for (int i = 2; i < args.Length; i++)
            {
                MessageDate msg = new MessageDate();
                msg.MessageValue = Encoding.UTF8.GetBytes(args[i]);
                msg.MessageSize = msg.MessageValue.Length;
                socket.SendMessage(msg);
            }
            // Bounded wait: missing replies end the program after five seconds instead of hanging.
            replies.Wait(5000);
        }
        socket.DisConnect();
    }
}
