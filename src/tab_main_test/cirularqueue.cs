/*
 * Fixed-capacity byte ring buffer. Writes advance rear and reads advance front, both wrapping
 * modulo the array length. PreGetQueueDate copies without consuming, while GetQueueDate copies and
 * then advances front.
 */
using System;

/// <summary>
/// 循环队列 接收数据的缓冲区
/// </summary>
public class cirularqueue
{
    public int front = 0;//读位置
    public int rear = 0;//写位置
    private byte[] QueueBuff;//多留一个字节 区分队列满和队列空

    public cirularqueue(int size)
    {
        // Capacity is size; for example, size 4 gives a 5-byte array, and front == rear always
        // means empty.
        QueueBuff = new byte[size + 1];
    }
    //已用字节数
    public int GetUseDateNum()
    {
        // Adding the length keeps the difference non-negative: with front 4, rear 1 and length 5,
        // (1-4+5)%5 = 2.
        return (rear - front + QueueBuff.Length) % QueueBuff.Length;
    }
    //空闲字节数
    public int GetFreeDateNum()
    {
        return QueueBuff.Length - 1 - GetUseDateNum();
    }
    /// <summary>
    /// 加入队列 返回加入的字节数
    /// </summary>
    public int Add2Queue(byte[] buf, int offset, int count)
    {
        // Bytes beyond the free space are dropped, and only the return value tells the caller how
        // many were taken.
        int addcount = Math.Min(count, GetFreeDateNum());
        int r = rear;
        for (int i = 0; i < addcount; i++)
        {
            QueueBuff[r] = buf[offset + i];
            r = (r + 1) % QueueBuff.Length;
        }
        // rear moves only after every byte is copied.
        rear = r;
        return addcount;
    }
    /// <summary>
    /// 读取队列数据 不移出队列
    /// </summary>
    public bool PreGetQueueDate(byte[] buf, int count)
    {
        // All or nothing: if fewer than count bytes are stored, nothing is copied.
        if (GetUseDateNum() < count)
            return false;
        for (int i = 0; i < count; i++)
        {
            buf[i] = QueueBuff[(front + i) % QueueBuff.Length];
        }
        return true;
    }
    /// <summary>
    /// 读取队列数据 并移出队列
    /// </summary>
    public bool GetQueueDate(byte[] buf, int count)
    {
        if (!PreGetQueueDate(buf, count))
            return false;
        front = (front + count) % QueueBuff.Length;
        return true;
    }
}
