/*
 * Checks CSV recording: file-name validation, refusal without a connection, the chosen columns and
 * their values, numbered new files against append mode, interval and stop-after timing, and the
 * reset after a write fails. Recording tests write into a fresh temp folder from NewFolder, so the
 * file counts below start from zero.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class StorageTests
{
    private static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void WriteNeedsAValidFileNameAndAConnection()
    {
        using (var session = new Session())
        {
            var fileName = GlobalData.FileFullName;
            // A name with "/" is refused and FileFullName keeps its old value.
            session.Run("type FileName bad/name");
            Assert.Contains("文件名不正确", session.Output);
            Assert.Equal(fileName, GlobalData.FileFullName);
            session.Run("type FileName good name", "click StorageButton");
            // A valid name becomes FileFullName with ".CSV" appended.
            Assert.EndsWith("good name.CSV", GlobalData.FileFullName);
            Assert.Contains("请先连接设备, 并运行", session.Output);
            Assert.False(File.Exists(GlobalData.FileFullName));
        }
    }

    [Fact]
    public void RecordWritesTheChosenColumnsThenANewFileOrAppends()
    {
        var folder = NewFolder();
        using (var sensor = new Sensor(2, 3))
        using (var session = new Session())
        {
            session.Connect(sensor, 2, 3);
            // The folder comes after the name: the recording takes both as they stand.
            session.Run("type FileName run", $"type SaveFolderPath {folder}", "toggle SN", "toggle PACKAGE_SIZE", "toggle MAX_VALUE",
                "toggle MIN_VALUE", "toggle MAT", "click StorageButton", "wait 0.5");
            Assert.Contains("StorageButton: \"Stop\"", session.Show());
            session.Run("click StorageButton");
            Assert.Contains("完成!", session.Output);
            var lines = File.ReadAllLines(Path.Combine(folder, "run.CSV"));
            // Columns follow this fixed order, whatever the toggle order; 2x3 cells give MAT_0 to
            // MAT_5.
            Assert.Equal("SN,PACKAGE_SIZE,MAX_VALUE,MIN_VALUE,MAT_0,MAT_1,MAT_2,MAT_3,MAT_4,MAT_5", lines[0]);
            Assert.True(lines.Length > 3);
            for (int row = 1; row < lines.Length; row++)
            {
                var values = lines[row].Split(',').Select(int.Parse).ToArray();
                // SN counts rows from 0, PACKAGE_SIZE is the 6 cells, and MAX_VALUE and MIN_VALUE
                // are taken over those cells: a row 3,6,9,1 has a 9 and a 1 among its cells.
                Assert.Equal(new[] { row - 1, 6, values.Skip(4).Max(), values.Skip(4).Min() }, values.Take(4));
            }

            // A second recording under the same name goes to run1.CSV and leaves run.CSV as it is.
            session.Run("click StorageButton", "wait 0.3", "click StorageButton");
            Assert.True(File.Exists(Path.Combine(folder, "run1.CSV")));
            session.Run("toggle APPEND", "click StorageButton", "wait 0.3", "click StorageButton");
            Assert.Contains("当前为续写模式", session.Output);
            Assert.Equal(2, Directory.GetFiles(folder).Length);
            var appended = File.ReadAllLines(Path.Combine(folder, "run1.CSV"));
            Assert.Single(appended, line => line.StartsWith("SN"));
            // The appended recording adds rows only, and its SN starts again at 0.
            Assert.Equal(2, appended.Count(line => line.StartsWith("0,")));
        }
    }

    [Fact]
    public void IntervalAndStopAfterLimitTheRecording()
    {
        var folder = NewFolder();
        using (var sensor = new Sensor(2, 2))
        using (var session = new Session())
        {
            session.Connect(sensor, 2, 2);
            session.Run($"type SaveFolderPath {folder}", "type FileName timed", "toggle MAT", "toggle IntervalSwitch", "type IntervalValue 0.2",
                "toggle StopSwitch", "type StopValue 0.7", "click StorageButton", "wait 1.2");
            Assert.Contains("完成!", session.Output);
            Assert.Contains("StorageButton: \"Write\"", session.Show());
            var rows = File.ReadAllLines(Path.Combine(folder, "timed.CSV")).Length - 1;
            // Rows every 0.2 s stopped after 0.7 s give about 3; the range allows for timing.
            Assert.InRange(rows, 2, 5);
        }
    }

    [Fact]
    public void FileThatCannotBeWrittenResetsPortAndRecording()
    {
        using (var sensor = new Sensor(2, 2))
        using (var session = new Session())
        {
            session.Connect(sensor, 2, 2);
            // A file cannot be created under /proc, so the write fails, the port disconnects and
            // the button returns to Write.
            session.Run("type SaveFolderPath /proc", "type FileName run", "click StorageButton", "wait 0.3");
            Assert.Contains("写入文件时遇到了问题", session.Output);
            Assert.False(GlobalData.IsDataRefresh);
            Assert.Contains("StorageButton: \"Write\"", session.Show());
        }
    }
}
