/*
 * A message on the wire is a 6-byte header followed by a body. The header is a 4-byte size and
 * then a 2-byte order. The class packs and unpacks that header and scrambles the body in place
 * with a repeating 8-byte XOR key.
 */
using System;

/// <summary>
/// 消息 消息头(MessageSize,MessageOrder)+消息体
/// </summary>
public class MessageDate
{
    public const int MessageHeadSize = 6;//消息头长度
    public const int MessageMaxSize = 1024;//消息体最大长度
    private static readonly byte[] EncryptKey = { 0x1F, 0xAF, 0x69, 0xF0, 0x44, 0xB9, 0x50, 0xCA };
    public int MessageSize;
    public ushort MessageOrder;
    public byte[] MessageValue;
    /// <summary>
    /// 加密 解密 (异或 再调用一次还原)
    /// </summary>
    public void EncryptMsg(MessageDate msg)
    {
        // Only the first MessageSize bytes are touched, each with key byte i % 8; for example,
        // body byte 9 uses key byte 1.
        for (int i = 0; i < msg.MessageSize; i++)
        {
            msg.MessageValue[i] ^= EncryptKey[i % EncryptKey.Length];
        }
    }
    //消息头写入 Host oder
    public void MessageHead2Byte(byte[] Head)
    {
        // BitConverter follows the machine's byte order, so both ends must share it.
        Array.Copy(BitConverter.GetBytes(MessageSize), 0, Head, 0, 4);
        Array.Copy(BitConverter.GetBytes(MessageOrder), 0, Head, 4, 2);
    }
    //读取消息头 长度不对返回false
    public bool byte2MessageHead(byte[] Head)
    {
        MessageSize = BitConverter.ToInt32(Head, 0);
        MessageOrder = BitConverter.ToUInt16(Head, 4);
        // The fields are overwritten even when the size is rejected; for example, a size of 1025
        // returns false.
        return MessageSize >= 0 && MessageSize <= MessageMaxSize;
    }
}
