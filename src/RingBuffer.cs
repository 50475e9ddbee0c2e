using System;

/// <summary>
/// Fixed-size byte ring shared by the receive thread (WriteBuffer) and the analysis thread
/// (ReadBuffer, then Clear(n) once the bytes are handled). Bytes that do not fit are dropped.
/// </summary>
public class RingBuffer
{
    private readonly object _lock = new object();

    public byte[] Buffer { get; private set; }
    public int DataCount { get; private set; }
    public int DataStart { get; private set; } // 最旧字节的位置
    public int DataEnd { get; private set; }   // 下一次写入的位置

    public RingBuffer(int size)
    {
        Buffer = new byte[size];
    }

    public int GetDataCount()
    {
        lock (_lock)
            return DataCount;
    }

    public void WriteBuffer(byte[] buffer, int offset, int count)
    {
        lock (_lock)
        {
            count = Math.Min(count, Buffer.Length - DataCount);
            for (int i = 0; i < count; i++)
            {
                Buffer[DataEnd] = buffer[offset + i];
                DataEnd = (DataEnd + 1) % Buffer.Length;
            }
            DataCount += count;
        }
    }

    // 从最旧的字节开始复制, 不移除数据
    public void ReadBuffer(byte[] buffer, int offset, int count)
    {
        lock (_lock)
        {
            count = Math.Min(count, DataCount);
            for (int i = 0; i < count; i++)
            {
                buffer[offset + i] = Buffer[(DataStart + i) % Buffer.Length];
            }
        }
    }

    // 释放最旧的count个字节
    public void Clear(int count)
    {
        lock (_lock)
        {
            count = Math.Min(count, DataCount);
            DataStart = (DataStart + count) % Buffer.Length;
            DataCount -= count;
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            DataStart = DataEnd = DataCount = 0;
        }
    }
}
