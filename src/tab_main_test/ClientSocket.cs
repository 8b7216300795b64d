/*
 * Implements a TCP client that connects synchronously or asynchronously, then keeps one
 * asynchronous read pending at a time. Each read appends its bytes to a circular queue and splits
 * complete header-plus-body messages off the front. It reports each message, log lines, errors,
 * connect results and closing through events. An optional timer thread races the asynchronous
 * connect. finishState decides which of the connect callback, the timer thread or DisConnect
 * handles the outcome. Outgoing messages get a rolling order number, are encrypted, and are
 * written synchronously to the network stream.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;

/// <summary>
/// Per-read state passed as the AsyncState of each BeginRead, so read_callback can find the buffer
/// and the owning socket.
/// </summary>
public class StateObject
{
    // Client socket.   
    public clientSocket workSocket = null;
    // Size of receive buffer.   
    public static int BUFFER_SIZE = 2048;
    // Receive buffer.   
    public byte[] buffer = new byte[BUFFER_SIZE];
    /// <summary>
    /// Running byte count for this StateObject only; AsyncRead creates a new StateObject, so the
    /// count restarts at 0 on each connect.
    /// </summary>
    public int  totalBytesRead=0;
    public int totalBytesWrite = 0;
 
}
/// <summary>
/// TcpClient subclass; the owner subscribes to its events, calls SockConnect or SockAsyncConnect,
/// then SendMessage, and finally DisConnect.
/// </summary>
public class clientSocket:TcpClient 
{
    public delegate void CallBack_Socket_ConnectResult(clientSocket socket, bool isConnect);
    /// <summary>
     /// 收到消息后的回调函数
     /// </summary>
    public delegate void DataArrivaledHandle(clientSocket socket, MessageDate msg);
     public delegate void DataArrivaledHandle2(clientSocket socket, string log);
     public delegate void ConnectedHandle(clientSocket socket, bool Connected);
     public delegate void CloseHandle(clientSocket socket);
     public delegate void SocketErrorHandle( clientSocket socket,string Error);
     public string Address;
     public int Port;
    public int Count;
     public StateObject StateObj;
     /// <summary>
     /// 接收数据及发送数据的流
     /// </summary>
     public NetworkStream NetStream;
     public int MyIndex;
     /// <summary>
     /// 0 while an asynchronous connect is undecided; set to 1 by whichever of AsyncConnect,
     /// CheckTime or DisConnect runs first, and the later ones back off.
     /// </summary>
     public int finishState=0;
     private int DateArrivaCount=0;
     /// <summary>
     /// Holds received bytes that have not yet formed a complete message; capacity is BUFFER_SIZE *
     /// 1024, so 2,097,152 bytes with the default 2048.
     /// </summary>
     private cirularqueue MessageBuff = new cirularqueue(StateObject.BUFFER_SIZE * 1024);
     /// <summary>
     /// Order number stamped on outgoing messages; reset to 0 on each connect attempt and wrapped
     /// to 0 on reaching 30000.
     /// </summary>
     private ushort MsgSendOrder = 0;
     public int totalBytesRead = 0;
     public int totalBytesWrite = 0;
     private event DataArrivaledHandle _DataArrivaled;
     private event ConnectedHandle _ConnectFinish;
     private event DataArrivaledHandle2 _DataArrivaled2;
     private event CloseHandle _SocketClose;
     private event SocketErrorHandle _SocketError;
     /// <summary>
     /// In milliseconds, as passed to Thread.Sleep; shared by every instance, and 0 or less starts
     /// no timeout thread.
     /// </summary>
     public  static int ConnectTimeOut = 0;//连接超时时间
     /// <summary>
     /// Public events forward to private backing events, which the on* helpers below raise only
     /// when at least one handler is attached.
     /// </summary>
     public event DataArrivaledHandle DataArrivaled
     {
         add
         {
             this._DataArrivaled += value;
         }
         remove
         {
             this._DataArrivaled -= value;
         }
     }

     public event ConnectedHandle ConnectFinish
     {
         add
         {
             this._ConnectFinish += value;
         }
         remove
         {
             this._ConnectFinish -= value;
         }
     }

     public event DataArrivaledHandle2 DataArrivaled2
     {
         add
         {
             this._DataArrivaled2 += value;
         }
         remove
         {
             this._DataArrivaled2 -= value;
         }
     }

     public event CloseHandle SocketClose
     {
         add
         {
             this._SocketClose += value;
         }
         remove
         {
             this._SocketClose -= value;
         }
     }

     public event SocketErrorHandle SocketError
     {
         add
         {
             this._SocketError += value;
         }
         remove
         {
             this._SocketError -= value;
         }
     }

     private void onDataArr(clientSocket socket, MessageDate msg)
     {
         if (this._DataArrivaled != null)
         {
             this._DataArrivaled(socket, msg);
         }
     }

     private void onLog(clientSocket socket, string log)
     {
         if (this._DataArrivaled2 != null)
         {
             this._DataArrivaled2(socket, log);
         }
     }

     private void onClose(clientSocket socket)
     {
         if (this._SocketClose != null)
         {
             this._SocketClose(socket);
         }
     }

     private void onSocketError(clientSocket socket, string Error)
     {
         if (this._SocketError != null)
         {
             this._SocketError( socket,  Error);
         }
     }

     private void onConnected(clientSocket socket)
     {
         if (this._ConnectFinish != null)
         {
             // Reports the live Connected state, so the same event carries both success and
             // failure.
             this._ConnectFinish (socket,this.Connected);
         }
     }

     /// <summary>
     /// Only stores the endpoint and index and sets socket options; no connection is made until
     /// SockConnect or SockAsyncConnect.
     /// </summary>
     public clientSocket(string address, int port,int Index)
         : base()
     {
         this.Address = address;
         this.Port = port;
         this.MyIndex=Index;
         // SendTimeout is 60 seconds; NoDelay turns off Nagle batching so small messages go out at
         // once.
         this.SendTimeout = 60 * 1000;
         this.SendBufferSize = 2048;
         this.ReceiveBufferSize = 5* 1024;
         this.NoDelay =true;
     }
     //同步连接
     public void SockConnect()
     {

         try
         {
             IPAddress ip = null;
             try
             {
                 // A parse failure leaves ip null, and the host-name overload of Connect is used
                 // instead.
                 ip = IPAddress.Parse(Address);
             }
             catch (Exception)
             {
             }
             MsgSendOrder = 0;
             if (ip != null)
             {
                 base.Connect(ip, Port);
             }
             else
             {
                 base.Connect(Address, Port);
             }
             // Only the success path opens the stream and starts reading; ConnectFinish is raised
             // here only by the failure path below.
             if (this.Connected)
             {
                 NetStream = GetStream();
                 AsyncRead(this);
             }


         }
         catch (SocketException ex)
         {
             this.onSocketError(this, ex.Message);
             // Raised after the error event; Connected is false at this point, so handlers see a
             // failed connect.
             this.onConnected(this);

         }
     }
     //超时处理 使用一个线程来模拟超时 
     private void CheckConnectTime(IAsyncResult Result)
     {
         ParameterizedThreadStart ParStart = new ParameterizedThreadStart(CheckTime);
         Thread checkThread = new Thread(ParStart);
         // The thread receives the IAsyncResult so it can recover the socket from AsyncState.
         checkThread.Start(Result);
     }
     //超时线程函数
     private void CheckTime(object   obj)
     {
         IAsyncResult  Result=(IAsyncResult )obj ;
         clientSocket  socket = (clientSocket )Result.AsyncState;

         // Blocks this helper thread for the whole timeout, even when the connect has already
         // finished.
         Thread .Sleep (ConnectTimeOut);
         if (socket != null)
         {
             // If AsyncConnect already set finishState to 1, the timeout does nothing; otherwise
             // it claims the outcome, reports failure and closes the socket.
             if (socket.finishState == 0)
             {
                 if (!socket.Connected)
                 {
                     socket.finishState = 1;
                     this.onConnected(socket);
                     socket.Client.Close();
                 }
             }
         }
         Thread.CurrentThread.Abort();

     }
     /// <summary>
     /// 异步连接
     /// </summary>
     public IAsyncResult SockAsyncConnect()
     {
        IAsyncResult  result=null ;
        try
        {
            IPAddress ip = null;
            try
            {
                ip = IPAddress.Parse(Address);
            }
            catch (Exception)
            {
            }
            MsgSendOrder = 0;
            if (ip != null)
            {
                result=BeginConnect(ip, Port,new AsyncCallback(AsyncConnect), this);

            }
            else
            {
               result = BeginConnect(Address, Port,new AsyncCallback(AsyncConnect), this);
            }            
            // The timeout thread is started after BeginConnect returns, so a fast connect may
            // finish before the timer exists; finishState still settles the race.
            if(ConnectTimeOut>0)
            CheckConnectTime(result);
        }
        catch (SocketException ex)
        {
            this.onSocketError(this, ex.Message); 
            this.onConnected(this);
          	
        }
        // Null when BeginConnect threw, after the error and ConnectFinish events have fired.
        return result;
     }
     /// <summary>
     ///异步连接回调函数
     /// </summary>
     private void AsyncConnect(IAsyncResult ias)
     {
         clientSocket  socket=(clientSocket)ias.AsyncState ;
         // finishState 1 means the timeout or DisConnect already handled this attempt, so the
         // callback only completes EndConnect and discards its exceptions.
         if (socket.finishState == 1)
         {
             try
             {
                 socket.EndConnect(ias);
             }
             catch (Exception)
             {
             }
             return;
         }
         // Claimed before EndConnect, so a timeout firing now sees 1 and stays quiet.
         socket.finishState = 1;
         // 关闭过程中 异步执行到此处时socket 已经关闭 所以此异常应该捕获异常处理程序不在此类处理
         try
         {
             // Complete the connection.            
             socket.EndConnect(ias);
             if (socket.Connected)
             {
                 socket.NetStream = GetStream();
                 socket.AsyncRead(this);
             }
             // Raised on both connected and not-connected outcomes; on success it comes after the
             // first read has been posted.
             this.onConnected(socket);

         }
         catch (Exception ex)
         {//使窗口线程处理socket错误信息
             this.onSocketError(this, ex.Message); 
             this.onConnected(socket);            
         }
         
     }
     /// <summary>
     /// 异步读取数据
     /// </summary>
     public void AsyncRead(clientSocket client)
     {
         try
         {
             // A fresh StateObject per call; StateObj is what DisConnect later clears to stop the
             // read loop.
             StateObj = new StateObject ();
             StateObject so = StateObj;
             so.workSocket = this;
             NetworkStream stream = GetStream();
              if(stream.CanRead ){
                 try
                 {
                     // Posts one read of up to BUFFER_SIZE bytes; read_callback posts the next, so
                     // only one read is outstanding at a time.
                     stream.BeginRead(so.buffer, 0, StateObject.BUFFER_SIZE, new AsyncCallback(read_callback), so);
                 }
                 catch (SocketException ex)
                 {
                     this.onSocketError(this, ex.Message + "  SocketErrorCode=" + ex.SocketErrorCode + "   NativeErrorCode" + ex.NativeErrorCode + "  ErrorCode" + ex.ErrorCode);                     
                 }
              }
              else
              {
                  this.onSocketError(this, "stream.CanRead is false " );                  
              }
         }
         catch (SocketException ex)
         {
             this.onSocketError(this, ex.Message + "  SocketErrorCode=" + ex.SocketErrorCode + "   NativeErrorCode" + ex.NativeErrorCode + "  ErrorCode" + ex.ErrorCode);
         }      
        
     }
     /// <summary>
     /// 异步读取数据回调
     /// </summary>
     private void read_callback(IAsyncResult ar)
     {
         StateObject so = (StateObject)ar.AsyncState;
         int numberOfBytesRead;
         {
             NetworkStream stream = NetStream;
             // workSocket is nulled by DisConnect; in that case the read is ended and no new read
             // is posted, which ends the loop.
             if( so.workSocket == null || (so.workSocket.Connected ==false))
             {
                 try
                 {
                     string log = " so.workSocket== null or Connected is false";
                     this.onLog ( this,log);
                     stream.EndRead(ar);
                 }
                 catch (Exception ex)
                 {
                     this.onLog(this, ex.Message);
                 }
             }
             else
             {
                 try
                 {
                     numberOfBytesRead = stream.EndRead(ar);
                     string log = "all rev size= "+so.totalBytesRead.ToString ()+"   revCount="+DateArrivaCount .ToString () ;
                     this.onLog ( this,log);
                     // Zero bytes means the peer closed the connection, handled in the else branch
                     // by DisConnect.
                     if (numberOfBytesRead > 0)
                     {
                         int  bf= MessageBuff.front;
                         int  br=MessageBuff.rear ;
                         so.totalBytesRead = so.totalBytesRead + numberOfBytesRead;
                         DateArrivaCount = DateArrivaCount + 1;
                         // addcount below numberOfBytesRead means the queue was too full; the
                         // shortfall is only logged, and those bytes are not queued.
                         int addcount = MessageBuff.Add2Queue(so.buffer, 0, numberOfBytesRead);
                         string log2 = " revSize=" + numberOfBytesRead + "  addcount= " + addcount + " bf=" + bf + "  br=" +br + 
                         "  DateArrivaCount=" +DateArrivaCount +"  totalBytesRead="+StateObj.totalBytesRead+"  MessageBuff.front="+MessageBuff.front+" rear="+MessageBuff.rear ;
                         this.onLog(this, log2);
                         if (addcount != numberOfBytesRead)
                         {
                             string log3 = "addqueue false addcount= " + addcount.ToString() + "  read=" + numberOfBytesRead.ToString() + " free =" + MessageBuff.GetFreeDateNum().ToString();
                             this.onLog(this, log3);
                         }
                         //有消息处理函数时 取出完整的消息
                         MessageDate msg;
                         // Messages are taken off the queue only while a DataArrivaled handler
                         // exists; without one, bytes accumulate until the queue fills.
                         while (this._DataArrivaled != null && (msg = pre_Decode()) != null)
                             this.onDataArr(this, msg);
                         //继续读取

                         stream.BeginRead(so.buffer, 0, StateObject.BUFFER_SIZE, new AsyncCallback(read_callback), so);
                     }
                     else
                     {
                         this.onSocketError(this, "connect is disconnect read=" + numberOfBytesRead.ToString());
                         DisConnect();
                     }
                 }
                 catch (SocketException ex)
                 {
                     this.onSocketError(this, ex.Message + "  SocketErrorCode=" + ex.SocketErrorCode + "   NativeErrorCode" + ex.NativeErrorCode + "  ErrorCode" + ex.ErrorCode);
                 }
                 catch (System.IO.IOException ex)
                 {
                     this.onSocketError(this, ex.Message);
                 }
                 catch (ObjectDisposedException ex)
                 {//DisConnect 已关闭流
                     // Expected when DisConnect closed the stream while a read was pending; only
                     // logged, and no new read follows.
                     this.onLog(this, ex.Message);
                 }
             }          
         }
     }
    /// <summary>
    /// Tears down in order: blocks the pending connect callback and timeout, stops the read loop,
    /// closes the stream, raises SocketClose, then closes the client.
    /// </summary>
    public  void DisConnect()
    {
        finishState = 1;//连接未完成时 AsyncConnect 和 CheckTime 不再处理
        if (StateObj != null)
        {
            // read_callback checks this field, so a read completing after this point does not
            // start another.
            StateObj.workSocket = null;
        }
        if (NetStream != null)
        {
            NetStream.Close();
            NetStream.Dispose ();
            NetStream = null;
        }
        string log = " socket is close";
        this.onLog(this, log);
        this.onClose(this);
        Close();
        Dispose(true);
    }
   /// <summary>
   /// 发送数据包
   /// </summary>
   /// <param name="Message"></param>
    private int SendDate(byte [] Message)
    {
        // Counts bytes on the current StateObj before the blocking Write; Write exceptions pass to
        // the caller.
        StateObj.totalBytesWrite += Message.Length;
        NetStream.Write(Message, 0, Message.Length);
        return 0;
    }
    /// <summary>
    /// 发送消息
    /// </summary>
    /// <param name="msg"></param>
    public void SendMessage(MessageDate msg)
    {
        //加入Host oder ,CheckSum
        if (msg.MessageSize > MessageDate.MessageMaxSize)
        {
            // Oversized messages are dropped with an error event, and no order number is used.
            this.onSocketError(this, " the messageSize is to big  [1024]");
            return;
        }
        // Example: after a message sent with order 29999, the counter becomes 30000 and is reset,
        // so the next message gets 0.
        msg.MessageOrder = MsgSendOrder;
        MsgSendOrder = (ushort)(MsgSendOrder + 1);
        if (MsgSendOrder == 30000)
            MsgSendOrder = 0;
        msg.EncryptMsg(msg);
        // The frame length uses MessageSize read after EncryptMsg, so it matches the bytes copied
        // from MessageValue.
        byte[] sendDate = new byte[MessageDate.MessageHeadSize + msg.MessageSize];
        // The order number and encryption are applied before this check, so a send while
        // disconnected still advances the counter.
        if (this.Connected != true)
        return ;
         msg.MessageHead2Byte(sendDate);

         Array.Copy(msg.MessageValue, 0, sendDate, MessageDate.MessageHeadSize, msg.MessageSize);
        SendDate(sendDate);

    }
    /// <summary>
    /// 预解码
    /// </summary>
    public MessageDate pre_Decode()
    {
        // Returns a message only when its whole frame is queued; otherwise it returns null and
        // leaves the bytes for a later read to complete.
        MessageDate revDate = new MessageDate();
        byte[] Head = new byte[MessageDate.MessageHeadSize];
        // First fetch of the header, used only to learn the body size; GetQueueDate fetches it
        // again below before the body.
        if (MessageBuff .PreGetQueueDate(Head, MessageDate.MessageHeadSize))
        {
            // A header that byte2MessageHead rejects also yields null, so decoding stops until
            // more data arrives.
            if (revDate.byte2MessageHead(Head))
            {
                string log = " head = GetUseDateNum=" + MessageBuff.GetUseDateNum()+"  size =" + (revDate.MessageSize + MessageDate.MessageHeadSize) + 
                    "MessageBuff.front=" + MessageBuff.front + " rear=" + MessageBuff.rear;
                this.onLog(this, log);
                // Example: with MessageSize 100, the queue must hold at least 100 +
                // MessageHeadSize bytes before anything is removed.
                if (MessageBuff.GetUseDateNum() >= revDate.MessageSize + MessageDate.MessageHeadSize)
                {
                    MessageBuff.GetQueueDate(Head, MessageDate.MessageHeadSize);
                    revDate.MessageValue=new byte[revDate.MessageSize]  ;
                    MessageBuff.GetQueueDate(revDate.MessageValue, revDate.MessageSize);
                    string log2 = " read = getsize=" + (revDate.MessageSize + MessageDate.MessageHeadSize) + "  totalBytesRead=" + StateObj.totalBytesRead +
                        "  MessageBuff.front=" + MessageBuff.front + " rear=" + MessageBuff.rear;
                    this.onLog(this, log2);
                    return revDate;
                }
            }
        }
        // Null ends the while loop in read_callback.
        return null;
    }
}
