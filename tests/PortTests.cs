/*
 * Runs the client against python sensor processes serving their own ports and checks port listing,
 * frame decoding for all three protocols, disconnecting, and the notification and reset after an
 * unopenable port, a bad frame size or a silent sensor. The last test runs DataAnalysisThread by
 * itself on the static GlobalData.portBuffer and feeds it frames built by Frame. The two tests
 * that hook GlobalFunc.OnReceivedData unhook it in finally, because GlobalFunc and GlobalData are
 * static and outlive each session.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

public class PortTests
{
    [Fact]
    public void PortsAreListedAtStartAndRebuiltWhenTheirCountChanges()
    {
        using (var first = new Sensor(2, 2))
        using (var session = new Session())
        {
            // A listed port shows, in brackets, the pseudo-terminal it leads to.
            Assert.Matches(first.Port + @" \(/dev/pts/\d+\)", session.Show());
            using (var second = new Sensor(2, 2, port: first.Port + "0")) // the first port's name is a prefix of it
            {
                // The wait lets the device-update thread see that the port count changed; its
                // notification must appear once.
                session.Run("wait 2.5");
                Assert.Single(Regex.Matches(session.Output, "系统设备发生了变动"));
                var shown = session.Show();
                // The trailing space keeps the first name from matching inside the second, which
                // starts with it.
                Assert.Single(Regex.Matches(shown, Regex.Escape(first.Port) + " "));
                Assert.Contains(second.Port, shown);
                // The dropdown's index is taken to be the port's position in
                // SerialPort.GetPortNames.
                session.Run($"select PortDropdown {Array.IndexOf(SerialPort.GetPortNames(), second.Port)}");
                Assert.EndsWith("Port Changed to: " + second.Port, session.Output.TrimEnd());
            }
        }
    }

    [Theory]
    [InlineData(0, "8")]
    [InlineData(1, "16")]
    [InlineData(2, "short")]
    public void ConnectDecodesTheSensorsFrames(int protocol, string sensorProtocol)
    {
        string frame = null;
        int[] cells = null;
        GlobalFunc.OnReceivedData += Record;
        try
        {
            using (var sensor = new Sensor(4, 6, sensorProtocol))
            using (var session = new Session())
            {
                // These sizes are typed before connecting and are replaced by Connect's 4 and 6.
                session.Run("type RowInput 3", "type ColInput 5");
                session.Connect(sensor, 4, 6, protocol);
                // An empty row typed while connected must leave the 4 by 6 size in place, checked
                // as the product 24.
                session.Run("type RowInput ", "wait 1.5");
                Assert.Equal(4 * 6, GlobalData.Row * GlobalData.Col);
                var shown = session.Show();
                Assert.Matches(@"Frequence: ""[1-9]\d*\.\dHz""", shown);
                Assert.Matches(@"ChechSum: ""\d+""", shown);
                Assert.Contains($"PortTextArea: \"{GlobalData.ProtocolHead}", shown);
                Assert.Contains("Heatmap: texture 512x512, RGBA(1, 1, 1, 1)", shown);
            }
            // The cells follow the head, the length and one more byte; 16-bit cells are divided by 10.
            var bytes = Enumerable.Range(0, frame.Length / 2).Select(i => Convert.ToInt32(frame.Substring(i * 2, 2), 16)).ToArray();
            // With head "A55A01", 6 hex characters or 3 bytes, the cells start at byte 6.
            int start = GlobalData.ProtocolHead.Length / 2 + 3;
            // Protocol 1 cells are two bytes, low byte first: 0x34, 0x12 is 4660, and integer
            // division by 10 gives 466.
            var expected = Enumerable.Range(0, 24).Select(i => protocol == 1 ? (bytes[start + 2 * i] + bytes[start + 2 * i + 1] * 256) / 10 : bytes[start + i]);
            Assert.Equal(expected, cells);
            // A frame of all zeros would match any decoding, so one cell must be non-zero.
            Assert.Contains(cells, value => value > 0);
        }
        finally
        {
            GlobalFunc.OnReceivedData -= Record;
        }

        void Record()
        {
            // Only the first decoded frame is kept; later frames would overwrite GlobalData.data.
            if (cells == null)
            {
                frame = GlobalData.frameBuffer;
                cells = GlobalData.data.Take(24).ToArray();
            }
        }
    }

    [Fact]
    public void DisconnectStopsTheThreadsAndClearsTheBuffer()
    {
        using (var sensor = new Sensor(2, 2))
        using (var session = new Session())
        {
            session.Connect(sensor, 2, 2);
            // A second click on ConnectButton while connected disconnects.
            session.Run("wait 0.5", "click ConnectButton", "wait 0.3");
            Assert.Contains("已暂停接收串口数据", session.Output);
            Assert.False(GlobalData.IsDataRefresh);
            Assert.Equal(0, GlobalData.portBuffer.GetDataCount());
            Assert.Contains("ConnectButton: \"\" icon StartIcon", session.Show());
        }
    }

    [Fact]
    public void PortThatWontOpenGivesItsNotification()
    {
        using (var session = new Session())
        {
            var sensor = new Sensor(2, 2);
            // The wait lets the port list pick up the sensor's port; killing the sensor then
            // leaves that entry listed but impossible to open.
            session.Run("wait 1.5");
            int index = Array.IndexOf(SerialPort.GetPortNames(), sensor.Port);
            sensor.Dispose();
            session.Run($"select PortDropdown {index}", "click ConnectButton");
            Assert.Contains("这个串口似乎连接不上", session.Output);
            Assert.False(GlobalData.IsDataRefresh);
        }
    }

    [Theory]
    [InlineData(2, 8, 8, "实际数据量小于输入参数")] // Row*Col more than the frame holds
    [InlineData(50, 50, 50, "解析数据出现了异常")]  // Row*Col more than GlobalData.data holds
    public void FrameErrorsResetThePort(int sensorSize, int rows, int cols, string notification)
    {
        using (var sensor = new Sensor(sensorSize, sensorSize))
        using (var session = new Session())
        {
            session.Connect(sensor, rows, cols);
            session.Run("wait 1.5");
            Assert.Contains(notification, session.Output);
            Assert.False(GlobalData.IsDataRefresh);
            Assert.Contains("ConnectButton: \"\" icon StartIcon", session.Show());
        }
    }

    [Fact]
    public void SensorThatStopsSendingResetsThePort()
    {
        using (var session = new Session())
        {
            using (var sensor = new Sensor(2, 2))
            {
                session.Connect(sensor, 2, 2);
                // Ending the sensor's process while connected stops the stream without
                // disconnecting the client.
                session.Run("wait 0.5");
            }
            session.Run("wait 4");
            // Either notification is accepted, depending on how the stopped stream is noticed.
            Assert.Matches("没有检测到对应数据|接收数据出现了异常", session.Output);
            Assert.False(GlobalData.IsDataRefresh);
        }
    }

    [Fact]
    public void AnalysisThreadDecodesFramesFromTheRingBuffer()
    {
        // The protocol is set directly, as connecting would: head "A55A01", 8-bit cells, and
        // HeadLen counting hex characters.
        GlobalData.ProtocolHead = "A55A01";
        GlobalData.ProtocolBitset = 8;
        GlobalData.HeadLen = 6;
        var decoded = new List<int[]>();
        var previous = new List<int[]>();
        Action record = () => { decoded.Add(GlobalData.data.Take(6).ToArray()); previous.Add(GlobalData.lastData.Take(6).ToArray()); };
        GlobalFunc.OnReceivedData += record;
        var buffer = GlobalData.portBuffer;
        buffer.Clear();
        // Writing and then dropping all but 20 bytes leaves the read position 20 bytes before the
        // ring's end, so of the 56 bytes below the second 14-byte frame crosses the end.
        buffer.WriteBuffer(new byte[buffer.Buffer.Length - 20], 0, buffer.Buffer.Length - 20);
        buffer.Clear(buffer.Buffer.Length - 20); // the frames below wrap around the ring's end
        var thread = new Thread(new PortConnect(2, 3).DataAnalysisThread);
        thread.Start();
        try
        {
            var badSum = Frame(7, 8, 9, 10, 11, 12);
            // Flipping the low bit of the sum's high byte makes the checksum fail, so 7..12 must
            // never be decoded.
            badSum[badSum.Length - 1] ^= 1;
            var last = Frame(0, 0, 0, 0, 0, 0);
            var stream = Frame(1, 2, 3, 4, 5, 6).Concat(badSum).Concat(Frame(13, 14, 15, 16, 17, 18)).Concat(last).ToArray();
            buffer.WriteBuffer(stream, 0, 10); // a frame split across two reads
            // The pause lets the thread meet the partial frame and wait for the rest.
            Thread.Sleep(100);
            buffer.WriteBuffer(stream, 10, stream.Length - 10);
            // Up to 100 polls of 20 ms, 2 s in all, until only the last frame remains.
            for (int i = 0; i < 100 && buffer.GetDataCount() > last.Length; i++)
                Thread.Sleep(20);
            Assert.Equal(new[] { new[] { 1, 2, 3, 4, 5, 6 }, new[] { 13, 14, 15, 16, 17, 18 } }, decoded);
            // lastData holds the frame decoded before, zeros before the first.
            Assert.Equal(new[] { new int[6], new[] { 1, 2, 3, 4, 5, 6 } }, previous);
            // What is handled is released; the frame still waiting for the next head stays in place.
            Assert.Equal(last.Length, buffer.GetDataCount());
            var held = new byte[last.Length];
            buffer.ReadBuffer(held, 0, held.Length);
            Assert.Equal(last, held);
        }
        finally
        {
            thread.Abort();
            thread.Join();
            GlobalFunc.OnReceivedData -= record;
            GlobalFunc.ClearAbortMessage();
        }
    }

    private static byte[] Frame(params byte[] cells)
    {
        // The length byte counts the whole frame, 6 header bytes, the cells and 2 sum bytes: 6
        // cells give 14.
        var frame = new List<byte> { 0xA5, 0x5A, 0x01, (byte)(cells.Length + 8), 0, 0 };
        frame.AddRange(cells);
        // The sum covers header and cells and is stored low byte first: A5, 5A, 01, 0E and cells 1
        // to 6 sum to 291, stored as 0x23, 0x01.
        int sum = frame.Sum(b => b);
        frame.Add((byte)sum);
        frame.Add((byte)(sum >> 8));
        return frame.ToArray();
    }
}
