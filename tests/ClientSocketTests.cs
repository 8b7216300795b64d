/*
 * xUnit tests for clientSocket, MessageDate and cirularqueue over loopback. There are three kinds
 * of peer: an echo server, a raw peer the test writes to directly, and a listener whose full
 * backlog leaves connects hanging. Some tests run the Example program as a separate process and
 * compare its printed output. ConnectTimeOut is static, so the test that changes it restores 0 in
 * finally.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

//ConnectTimeOut 是静态的 所以测试都在一个类里 依次执行
public class ClientSocketTests
{
    //回显对端 127.0.0.1 端口0 只接受一个连接
    private static int StartEcho()
    {
        // Port 0 lets the system pick a free port, read back at the return.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task.Run(() =>
        {
            using (TcpClient peer = listener.AcceptTcpClient())
            {
                // The listener stops after the first accept, so only one client is served.
                listener.Stop();
                NetworkStream stream = peer.GetStream();
                byte[] buf = new byte[4096];
                int n;
                // Echo continues until the client closes and Read returns 0.
                while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                    stream.Write(buf, 0, n);
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    //由测试直接写数据的对端
    private static clientSocket ConnectToPeer(out TcpClient peer)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The client connect completes against the listener's backlog, so accepting afterwards
        // still pairs the two ends.
        clientSocket socket = new clientSocket("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, 0);
        socket.SockConnect();
        peer = listener.AcceptTcpClient();
        listener.Stop();
        return socket;
    }

    private static MessageDate NewMessage(string text)
    {
        MessageDate msg = new MessageDate();
        msg.MessageValue = Encoding.UTF8.GetBytes(text);
        msg.MessageSize = msg.MessageValue.Length;
        return msg;
    }

    //消息在线上的样子(不加密)
    private static byte[] Wire(string text)
    {
        // The frame is unencrypted and carries the default order 0.
        MessageDate msg = NewMessage(text);
        byte[] wire = new byte[MessageDate.MessageHeadSize + msg.MessageSize];
        msg.MessageHead2Byte(wire);
        Array.Copy(msg.MessageValue, 0, wire, MessageDate.MessageHeadSize, msg.MessageSize);
        return wire;
    }

    private static string Decrypt(MessageDate msg)
    {
        msg.EncryptMsg(msg);
        // The order is prefixed to the text; for example, order 1 with "world" gives "1world".
        return msg.MessageOrder + Encoding.UTF8.GetString(msg.MessageValue);
    }

    private static MessageDate WaitDecode(clientSocket socket)
    {
        // Polls up to 100 times at 50 ms, about five seconds, and returns null if nothing decodes.
        for (int i = 0; i < 100; i++)
        {
            MessageDate msg = socket.pre_Decode();
            if (msg != null)
                return msg;
            Thread.Sleep(50);
        }
        return null;
    }

    //像用户一样运行示例程序(其他线程的未处理异常会让它以非0退出) 返回它的输出
    private static string RunExample(int port, string texts)
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Example.exe");
        bool mono = Type.GetType("Mono.Runtime") != null;
        // Under Mono the launcher runs the exe, so the exe path goes first in the argument string.
        ProcessStartInfo start = new ProcessStartInfo(mono ? "mono" : exe, (mono ? exe + " " : "") + "127.0.0.1 " + port + " " + texts);
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        using (Process example = Process.Start(start))
        {
            // An unhandled exception on another thread makes the exit code nonzero, which fails
            // here.
            Assert.True(example.WaitForExit(20000));
            Assert.Equal(0, example.ExitCode);
            // Line endings are normalized so the expected strings can use \n.
            return example.StandardOutput.ReadToEnd().Replace("\r\n", "\n");
        }
    }

    //backlog 1 的队列占满后 新的连接得不到应答
    private static TcpListener HangingListener(List<TcpClient> fillers)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        // Backlog 1: the loop opens connections until one is not answered within 500 ms, so that
        // one and later connects hang.
        listener.Start(1);
        for (bool answered = true; answered; )
        {
            fillers.Add(new TcpClient());
            answered = fillers[fillers.Count - 1].BeginConnect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, null, null).AsyncWaitHandle.WaitOne(500);
        }
        return listener;
    }

    [Theory]
    [InlineData("127.0.0.1")]
    [InlineData("localhost")]
    public void SockConnect_ByAddressOrHostName_Connects(string address)
    {
        // The "localhost" case checks that a host name is resolved as well as a literal address.
        clientSocket socket = new clientSocket(address, StartEcho(), 0);
        socket.SockConnect();
        Assert.True(socket.Connected);
        socket.DisConnect();
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Connect_Refused_ReportsSocketErrorAndConnectFinishFalse(bool async)
    {
        // Bind and release a port so that nothing listens there and the connect is refused.
        TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        clientSocket socket = new clientSocket("127.0.0.1", port, 0);
        string error = null;
        bool? connected = null;
        ManualResetEvent finished = new ManualResetEvent(false);
        socket.SocketError += (s, e) => error = e;
        socket.ConnectFinish += (s, c) => { connected = c; finished.Set(); };
        if (async)
            socket.SockAsyncConnect();
        else
            socket.SockConnect();
        // Both the sync and async paths must raise SocketError and ConnectFinish(false).
        Assert.True(finished.WaitOne(5000));
        Assert.NotNull(error);
        Assert.False(connected);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1000)]
    public void SockAsyncConnect_ReportsConnectFinishTrueOnce(int timeOut)
    {
        clientSocket.ConnectTimeOut = timeOut;
        try
        {
            clientSocket socket = new clientSocket("127.0.0.1", StartEcho(), 0);
            ConcurrentQueue<bool> finishes = new ConcurrentQueue<bool>();
            socket.ConnectFinish += (s, c) => finishes.Enqueue(c);
            socket.SockAsyncConnect();
            // Sleeping past the timeout lets a second ConnectFinish from the timeout path show up
            // if one is raised.
            Thread.Sleep(timeOut + 1000);
            // Exactly one report, and it is true.
            Assert.Equal(new[] { true }, finishes);
            socket.DisConnect();
        }
        finally
        {
            clientSocket.ConnectTimeOut = 0;
        }
    }

    [Fact]
    public void Example_HangingConnect_TimesOutOnceAndExitsNormally()
    {
        List<TcpClient> fillers = new List<TcpClient>();
        TcpListener listener = HangingListener(fillers);
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Stopwatch clock = Stopwatch.StartNew();
        string output = RunExample(port, "hi");
        // The Example sets ConnectTimeOut to 2000, so at least two seconds must pass.
        Assert.True(clock.ElapsedMilliseconds >= 2000);
        // No SocketError line is expected: a timed-out connect reports only ConnectFinish False
        // and then SocketClose.
        Assert.Equal("ConnectFinish: False\nSocketClose\n", output);
        fillers.ForEach(f => f.Close());
        listener.Stop();
    }

    [Fact]
    public void DisConnect_WhileConnectPending_NothingMoreIsReported()
    {
        List<TcpClient> fillers = new List<TcpClient>();
        TcpListener listener = HangingListener(fillers);
        clientSocket socket = new clientSocket("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, 0);
        ConcurrentQueue<string> reports = new ConcurrentQueue<string>();
        socket.SocketError += (s, e) => reports.Enqueue(e);
        socket.ConnectFinish += (s, c) => reports.Enqueue("ConnectFinish");
        socket.SockAsyncConnect();
        // DisConnect comes immediately after starting the connect, and nothing may be reported
        // within the next second.
        socket.DisConnect();
        Thread.Sleep(1000);
        Assert.Empty(reports);
        fillers.ForEach(f => f.Close());
        listener.Stop();
    }

    [Fact]
    public void SendMessage_RefusesTooBigThenSendsNumberedEncryptedMessages()
    {
        clientSocket socket = new clientSocket("127.0.0.1", StartEcho(), 0);
        socket.SockConnect();
        string error = null;
        socket.SocketError += (s, e) => error = e;
        // 1025 bytes is one over MessageMaxSize, so the message is refused with this exact error
        // text.
        socket.SendMessage(NewMessage(new string('x', 1025)));
        Assert.Equal(" the messageSize is to big  [1024]", error);
        MessageDate hello = NewMessage("hello");
        socket.SendMessage(hello);
        socket.SendMessage(NewMessage("world"));
        // SendMessage encrypts the caller's body in place.
        Assert.NotEqual("hello", Encoding.UTF8.GetString(hello.MessageValue));
        // The echo returns the encrypted frames, and orders 0 and 1 are assigned in send order.
        Assert.Equal("0hello", Decrypt(WaitDecode(socket)));
        Assert.Equal("1world", Decrypt(WaitDecode(socket)));
        socket.DisConnect();
    }

    [Fact]
    public void SendMessage_PeerBusyForTwoSeconds_WaitsInsteadOfTimingOut()
    {
        TcpClient peer;
        clientSocket socket = ConnectToPeer(out peer);
        Task.Run(() =>
        {
            // The peer reads nothing for two seconds while about 1 MB is sent, then drains. The
            // test only requires that every send completes.
            Thread.Sleep(2000);
            byte[] buf = new byte[65536];
            while (peer.GetStream().Read(buf, 0, buf.Length) > 0) ;
        });
        for (int i = 0; i < 1000; i++)
            socket.SendMessage(NewMessage(new string('x', 1024)));
        socket.DisConnect();
    }

    [Fact]
    public void PreDecode_MessageInTwoPieces_HandedOutWhenWhole()
    {
        TcpClient peer;
        clientSocket socket = ConnectToPeer(out peer);
        AutoResetEvent arrived = new AutoResetEvent(false);
        // Each read of incoming data logs a line starting with " revSize=", which marks that bytes
        // were received.
        socket.DataArrivaled2 += (s, log) => { if (log.StartsWith(" revSize=")) arrived.Set(); };
        byte[] wire = Wire("split");
        // The first 8 bytes are the 6-byte header plus 2 body bytes.
        peer.GetStream().Write(wire, 0, 8);
        Assert.True(arrived.WaitOne(5000));
        // The header is whole but the body is not, so nothing is handed out yet.
        Assert.Null(socket.pre_Decode());
        peer.GetStream().Write(wire, 8, wire.Length - 8);
        Assert.True(arrived.WaitOne(5000));
        Assert.Equal("split", Encoding.UTF8.GetString(socket.pre_Decode().MessageValue));
        socket.DisConnect();
        peer.Close();
    }

    [Fact]
    public void Example_RepliesArriveThroughDataArrivaledAndDisConnectExitsNormally()
    {
        // Each echoed reply is decrypted and printed in order, followed by SocketClose once the
        // Example disconnects.
        Assert.Equal("ConnectFinish: True\nDataArrivaled: order=0 text=hello\nDataArrivaled: order=1 text=world\nSocketClose\n",
            RunExample(StartEcho(), "hello world"));
    }

    //测试进程看不到其他线程的异常 所以看关闭后 read_callback 是否还记录了读取的结束
    [Fact]
    public void DataArrivaled_HandlerDisConnects_ReadEndsWithoutThrowing()
    {
        TcpClient peer;
        clientSocket socket = ConnectToPeer(out peer);
        bool closed = false;
        ManualResetEvent readEnded = new ManualResetEvent(false);
        socket.SocketClose += s => closed = true;
        // A log line seen after SocketClose shows the read path finished after the handler
        // disconnected.
        socket.DataArrivaled2 += (s, log) => { if (closed) readEnded.Set(); };
        socket.DataArrivaled += (s, msg) => s.DisConnect();
        byte[] wire = Wire("bye");
        peer.GetStream().Write(wire, 0, wire.Length);
        Assert.True(readEnded.WaitOne(5000));
        peer.Close();
    }

    [Fact]
    public void DataArrivaled_HandlerRemoved_MessagesWaitForPreDecode()
    {
        TcpClient peer;
        clientSocket socket = ConnectToPeer(out peer);
        void handler(clientSocket s, MessageDate msg) { }
        // Adding and then removing the handler leaves no subscriber, so the message must stay
        // queued for pre_Decode.
        socket.DataArrivaled += handler;
        socket.DataArrivaled -= handler;
        byte[] wire = Wire("kept");
        peer.GetStream().Write(wire, 0, wire.Length);
        Assert.Equal("kept", Encoding.UTF8.GetString(WaitDecode(socket).MessageValue));
        socket.DisConnect();
        peer.Close();
    }

    [Fact]
    public void PeerClose_MessagesThatArrivedAreStillDecoded()
    {
        TcpClient peer;
        clientSocket socket = ConnectToPeer(out peer);
        ManualResetEvent closed = new ManualResetEvent(false);
        socket.SocketClose += s => closed.Set();
        byte[] wire = Wire("last");
        peer.GetStream().Write(wire, 0, wire.Length);
        // The peer closes right after writing; the message read before the close must still decode
        // after SocketClose.
        peer.Close();
        Assert.True(closed.WaitOne(5000));
        Assert.Equal("last", Encoding.UTF8.GetString(socket.pre_Decode().MessageValue));
    }

    [Fact]
    public void cirularqueue_WrapsRoundItsEndAndRefusesWhatDoesNotFit()
    {
        cirularqueue queue = new cirularqueue(4);
        byte[] buf = new byte[4];
        // Capacity 4 with array length 5: 3 bytes go in, 2 are read, so front is 2 and rear is 3.
        Assert.Equal(3, queue.Add2Queue(new byte[] { 1, 2, 3 }, 0, 3));
        Assert.True(queue.GetQueueDate(buf, 2));
        // Free space is 3, so 4, 5 and 6 land at positions 3, 4 and 0, 7 is dropped, and rear
        // becomes 1.
        Assert.Equal(3, queue.Add2Queue(new byte[] { 9, 4, 5, 6, 7 }, 1, 4));
        Assert.Equal(0, queue.GetFreeDateNum());
        Assert.False(queue.PreGetQueueDate(new byte[5], 5));
        Assert.True(queue.PreGetQueueDate(buf, 4));
        // The read wraps from position 2 through 0, giving the leftover 3 followed by 4, 5 and 6.
        Assert.Equal(new byte[] { 3, 4, 5, 6 }, buf);
        Assert.True(queue.GetQueueDate(buf, 4));
        Assert.Equal(0, queue.GetUseDateNum());
        Assert.False(queue.GetQueueDate(buf, 1));
    }

    [Fact]
    public void byte2MessageHead_RejectsSizeOver1024()
    {
        MessageDate msg = new MessageDate();
        msg.MessageSize = 1025;
        byte[] head = new byte[MessageDate.MessageHeadSize];
        // The header is written by MessageHead2Byte and read by a fresh message, so only the size
        // check can reject it.
        msg.MessageHead2Byte(head);
        Assert.False(new MessageDate().byte2MessageHead(head));
    }
}
