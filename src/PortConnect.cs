/*
 * Reads a serial port on one background thread and parses frames on another; the two meet in the
 * shared byte buffer GlobalData.portBuffer. The analysis thread turns buffered bytes into a hex
 * string and cuts out a frame between two protocol heads. It checks the frame's sum and decodes
 * Row × Col values into GlobalData.data, keeping the previous frame in lastData, then raises
 * GlobalFunc.OnReceivedData. Call the constructor before OpenPort, since it sets the grid size and
 * the arrays that both threads use.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Linq;
using UnityEngine;

public class PortConnect
{
    private Thread dataReceiveThread;
    private Thread dataAnalysisThread;

    private SerialPort sp = null;
    private DateTime LastPackTime;
    private int packCount;

    /// <summary>
    /// Row × Col must not exceed GlobalData.dataMax, because decoding writes data[0] through
    /// data[Row*Col - 1].
    /// </summary>
    public PortConnect(int row, int col)
    {
        GlobalData.Row = row;
        GlobalData.Col = col;
        GlobalData.data = new int[GlobalData.dataMax];
        GlobalData.lastData = new int[GlobalData.dataMax];
    }

    //打开端口监听，开启监听线程
    public bool OpenPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
    {
        sp = new SerialPort(portName, baudRate, parity, dataBits, stopBits);
        sp.ReadTimeout = 400;
        sp.ReadBufferSize = 11520;
        try
        {
            sp.Open();
        }
        catch (Exception ex)
        {
            Debug.Log(ex.Message);
            return false;
        }

        dataReceiveThread = new Thread(DataReceiveFunction);
        dataAnalysisThread = new Thread(DataAnalysisThread);
        // Set before the threads start, so the 3000 ms silence check and the once-per-second rate
        // count both measure from the moment the port opened.
        LastPackTime = DateTime.Now;
        dataReceiveThread.Start();
        dataAnalysisThread.Start();
        return true;
    }


    //串口监听函数
    public void DataReceiveFunction()
    {
        byte[] ReDatas = new byte[GlobalData.portBuffer.Buffer.Length / 5];
        int ReDataLength = 0;
        while (true)
        {
            if (sp != null && sp.IsOpen)
            {
                try
                {
                    int readCounts = sp.BytesToRead;
                    // When more bytes are waiting than the shared buffer has free space, the
                    // port's input buffer is dropped and the loss is logged.
                    if (readCounts > (GlobalData.portBuffer.Buffer.Length - GlobalData.portBuffer.DataCount))
                    {
                        sp.DiscardInBuffer();
                        Debug.Log("丢掉数据" + GlobalData.portBuffer.Buffer.Length + " Count " + GlobalData.portBuffer.DataCount);
                    }

                    ReDataLength = sp.Read(ReDatas, 0, readCounts);

                    if (ReDataLength == 0)
                    {
                        continue;
                    }

                    GlobalData.portBuffer.WriteBuffer(ReDatas, 0, ReDataLength);
                }
                catch (Exception ex)
                {
                    // ThreadAbortException, raised by ClosePort's Abort, and IOException are not
                    // reported. Any other error writes NotReceiveError, and the loop goes on to
                    // its next pass.
                    if (ex.GetType() != typeof(ThreadAbortException) && ex.GetType() != typeof(System.IO.IOException))
                    {
                        GlobalFunc.WriteAbortMessage((int)AbortInfo.NotReceiveError);
                        Debug.Log("出了些错误：" + ex.Message);
                    }
                }
            }
            Thread.Sleep(10);
        }
    }

    public void DataAnalysisThread()
    {
        byte[] ReDatas = new byte[GlobalData.portBuffer.Buffer.Length / 5];
        string hexSaveDataSmall = "";
        int headStart = 0, headEnd = 0, frameEnd = 0;
        try
        {
            while (true)
            {
                // LastPackTime moves only in the rate update below, which needs a frame to be
                // found. With no frame for more than 3000 ms, ConnectedError is written again on
                // every pass until frames return.
                if (GetTimeStamp(LastPackTime, DateTime.Now) > 3000)
                {
                    GlobalFunc.WriteAbortMessage((int)AbortInfo.ConnectedError);
                }
                // Waits until at least Row × Col bytes are buffered. One pass converts at most
                // ReDatas.Length bytes, at two hex characters per byte.
                if (GlobalData.portBuffer.GetDataCount() >= (GlobalData.Row * GlobalData.Col))
                {
                    int cnt = GlobalData.portBuffer.GetDataCount();
                    if (cnt > ReDatas.Length)
                    {
                        GlobalData.portBuffer.ReadBuffer(ReDatas, 0, ReDatas.Length);
                        hexSaveDataSmall = BitConverter.ToString(ReDatas, 0).Replace("-", string.Empty);
                    }
                    else
                    {
                        GlobalData.portBuffer.ReadBuffer(ReDatas, 0, cnt);
                        hexSaveDataSmall = BitConverter.ToString(ReDatas, 0, cnt).Replace("-", string.Empty);
                    }
                    // Each byte is two hex characters, so a match at an odd index straddles two
                    // bytes and is skipped. A failed search gives -1, and -1 % 2 is -1 in C#, so
                    // the loop ends.
                    headStart = hexSaveDataSmall.IndexOf(GlobalData.ProtocolHead);
                    while (headStart % 2 == 1)
                        headStart = hexSaveDataSmall.IndexOf(GlobalData.ProtocolHead, headStart + 1);
                    if (headStart >= 0)
                    {
                        int length = GlobalData.ProtocolHead.Length;

                        // headEnd counts from just past the first head, so frameEnd is the frame's
                        // length in hex characters from headStart. Example: head "A55A" at index 4
                        // with the next head 20 characters after it gives frameEnd 24, a 12-byte
                        // frame starting at byte 2. A head directly after the first one (headEnd
                        // 0) is not taken as a frame.
                        headEnd = hexSaveDataSmall.Substring(headStart + length).IndexOf(GlobalData.ProtocolHead);
                        while (headEnd % 2 == 1)
                            headEnd = hexSaveDataSmall.Substring(headStart + length).IndexOf(GlobalData.ProtocolHead, headEnd + 1);
                        if (headEnd > 0)
                        {
                            frameEnd = headEnd + length;
                            if (!SumCheck(ReDatas, headStart / 2, frameEnd / 2))
                            {
                                Debug.Log("校验失败 : " + GlobalData.portBuffer.DataStart + " " + GlobalData.portBuffer.DataEnd);
                            }
                            else
                            {
                                GlobalData.frameBuffer = hexSaveDataSmall.Substring(headStart, frameEnd);
                                CommandAnalysis(GlobalData.frameBuffer);
                            }
                            // Counted for every frame found, whether or not its sum passed. After
                            // more than 1000 ms the count becomes PortFrequence and a new window
                            // starts.
                            packCount++;
                            if (GetTimeStamp(LastPackTime, DateTime.Now) > 1000)
                            {
                                GlobalData.PortFrequence = packCount;
                                packCount = 0;
                                LastPackTime = DateTime.Now;
                            }
                            // (frameEnd + headStart) / 2 is the byte count from the buffer start
                            // through the end of the frame, stopping before the next head; it is
                            // 14 in the example above.
                            GlobalData.portBuffer.Clear((frameEnd + headStart) / 2);
                        }
                    }
                    hexSaveDataSmall = "";
                }
                Thread.Sleep(1);
            }
        }
        catch (Exception ex)
        {
            // Any exception ends this thread. ResolutionError is reported only while the connected
            // flag is still set.
            Debug.LogException(ex);
            if (GlobalData.IsDataRefresh)
                GlobalFunc.WriteAbortMessage((int)AbortInfo.ResolutionError);
        }
    }


    //指令分析
    private void CommandAnalysis(string cmd)
    {
        string sumHexString = cmd.Substring(cmd.Length - 4, 4);
        string hexString = cmd.Substring(GlobalData.ProtocolHead.Length, 4);

        //数据长度
        byte[] length = String2Byte(ref hexString);
        // The two bytes after the head are a little-endian length. After subtracting HeadLen and
        // dividing by bytes per value, it must cover Row × Col. Example: 8-bit values, HeadLen 6
        // and a 4 × 4 grid need a length of at least 22.
        if((length[0] + length[1] * 256 - GlobalData.HeadLen) / (GlobalData.ProtocolBitset / 8)< (GlobalData.Col * GlobalData.Row))
        {
            Debug.Log("Error in <CommandAnalysis> dataSize smaller than COL*ROL");
            GlobalFunc.WriteAbortMessage((int)AbortInfo.ResolutionEQError);
            return;
        }

        //实际数据
        int calVal = GlobalData.Row * GlobalData.Col * GlobalData.ProtocolBitset / 4;
        if (cmd.Length < calVal + GlobalData.HeadLen * 2 + 4)
        {
            Debug.Log("发现异常帧 : " + cmd);
            return;
        }

        string dataString = cmd.Substring(GlobalData.HeadLen + 6, calVal);
        byte[] dataDecode = String2Byte(ref dataString);

        //数据解析
        if (8 == GlobalData.ProtocolBitset)
        {
            Array.Copy(GlobalData.data, GlobalData.lastData, GlobalData.data.Length);
            for (int i = 0; i < (GlobalData.Col * GlobalData.Row); i++)//8bit解析
            {
                GlobalData.data[i] = dataDecode[i];
            }
            GlobalFunc.OnReceivedData?.Invoke();
        }
        else if (16 == GlobalData.ProtocolBitset)
        {
            Array.Copy(GlobalData.data, GlobalData.lastData, GlobalData.data.Length);
            for (int i = 0; i < (GlobalData.Col * GlobalData.Row); i++)//16bit解析
            {
                // Each value is a little-endian byte pair divided by 10 with integer division;
                // bytes E8 03 give 1000 / 10 = 100.
                GlobalData.data[i] = (dataDecode[i * 2] + dataDecode[i * 2 + 1] * 256) / 10;
            }
            GlobalFunc.OnReceivedData?.Invoke();
        }
    }
    public byte[] String2Byte(ref string hexString)
    {
        // Removes spaces and then reads two characters per byte. Because the string is passed by
        // ref, the caller's string loses its spaces too. Example: "A5 5A" gives { 0xA5, 0x5A }.
        hexString = hexString.Replace(" ", "");
        if ((hexString.Length % 2) != 0)
            hexString += " ";

        byte[] returnBytes = new byte[hexString.Length / 2];
        for (int i = 0; i < returnBytes.Length; i++)
            returnBytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
        return returnBytes;
    }

    //检验和
    public bool SumCheck(byte[] cmd, int start, int len)
    {
        // Adds every byte from start up to the last two of the span into a 16-bit sum, then
        // compares its low and high bytes with those last two, low byte first. Example: bytes 01
        // 02 03 06 00 with start 0 and len 5 sum to 6, which matches 06 00.
        byte[] exSum = new byte[2];
        byte[] realSum = new byte[2];
        Int16 sum = 0;

        exSum[0] = cmd[start + len - 2];
        exSum[1] = cmd[start + len - 1];

        for (int i = start; i < (len + start - 2); ++i)
            sum += cmd[i];
        realSum[0] = (byte)(sum & 0xFF);
        realSum[1] = (byte)((sum >> 8) & 0xFF);


        return realSum.SequenceEqual(exSum);
    }

    //计算时间
    private double GetTimeStamp(DateTime before, DateTime after)
    {
        // Elapsed milliseconds from before to after; this is negative if after is earlier.
        TimeSpan ts = after.Subtract(before);
        return ts.TotalMilliseconds;
    }
    //关闭端口
    public void ClosePort()
    {
        try
        {
            // The threads are aborted before the port closes and the shared buffer is cleared. An
            // exception at any step skips the steps after it and is only logged.
            dataAnalysisThread.Abort();
            dataReceiveThread.Abort();
            sp.Close();
            GlobalData.portBuffer.Clear();
        }
        catch (Exception ex)
        {
            Debug.Log(ex.Message);
        }
    }
}
