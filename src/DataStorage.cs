/*
 * Records sensor frames to a file chosen in the UI, using the main thread to produce rows and a
 * background thread to write them. Start wires the UI controls into GlobalData settings: the file
 * name and type, the per-column content bit flags in DataType, and the interval and stop options
 * in AutoTest. On each received-data event, EnqueueData formats one comma-separated row from
 * GlobalData.data and pushes it into valueQueue under a lock. SaveContentThread drains that queue
 * into the open FileStream until _saving is cleared. StopWrite clears the flag, flushes what is
 * left and closes the stream, and Update later applies the UI refreshes the thread requests.
 */
using Michsky.MUIP;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


public class DataStorage : MonoBehaviour
{
    [SerializeField] private ButtonManager OpenFolderSelection;
    [SerializeField] private CustomInputField SaveFolderPath;
    [SerializeField] private CustomInputField FileName;
    [SerializeField] private HorizontalSelector FileTypeSelector;
    [SerializeField] private Transform ContentSettingsRoot;
    [SerializeField] private SwitchManager IntervalSwitch;
    [SerializeField] private CustomInputField IntervalValue;
    [SerializeField] private SwitchManager StopSwitch;
    [SerializeField] private CustomInputField StopValue;
    [SerializeField] private ButtonManager StorageButton;
    [SerializeField] private Transform TotalSettingsRoot;

    /// <summary>
    /// Opened by the worker thread. Closed by StopWrite under the valueQueue lock, or by the worker
    /// itself when it fails.
    /// </summary>
    private FileStream _savingFile;
    /// <summary>
    /// Written by both threads, hence volatile. It becomes true only after the worker has opened
    /// the file, and the worker's loop runs while it stays true.
    /// </summary>
    private volatile bool _saving;
    /// <summary>
    /// Set by the worker thread so that Update, on the main thread, redraws the button and the
    /// settings lock, because Unity UI objects must only be touched from the main thread.
    /// </summary>
    private bool _needRefreshButtonFromThread;
    /// <summary>
    /// Holds the Normal and Highlighted background pairs found in Start: indices 0 and 2 give the
    /// idle look, and 1 and 3 give the saving look.
    /// </summary>
    private readonly GameObject[] _storageButtonBackgrounds = new GameObject[4];

    /// <summary>
    /// UTC tick value of the last row taken in interval mode.
    /// </summary>
    private long _intervalTimeCounter;
    /// <summary>
    /// Seconds left before an automatic stop; loaded from GlobalData.Duration in StartWrite and
    /// counted down in Update.
    /// </summary>
    private float _stopTimeCounter;
    /// <summary>
    /// Counts received-data events during a recording, whether or not a row is queued, and is
    /// written as the SN column; StartWrite and StopWrite reset it.
    /// </summary>
    private long _frameCount;

    /// <summary>
    /// Accepts names of at least two characters whose first and last characters are neither
    /// whitespace nor any of \ / : * ? " &lt; &gt; |, and whose last character is not a dot. Only
    /// plain spaces are allowed as extra whitespace in between. For example "ab" and "my data"
    /// match, but "a" and "data." do not.
    /// </summary>
    private const string FILE_NAME_REG = @"^[^\s\\/:\*\?\""<>\|](\x20|[^\s\\/:\*\?\""<>\|])*[^\s\\/:\*\?\""<>\|\.]$";
    /// <summary>
    /// Rows waiting for the writer thread. Every change to it happens under lock (valueQueue), and
    /// the same lock also guards closing the stream.
    /// </summary>
    private readonly Queue<string> valueQueue = new Queue<string>();
    /// <summary>
    /// Reused for every row so that a new builder is not allocated per frame; only EnqueueData uses
    /// it.
    /// </summary>
    private readonly StringBuilder _stringBuilderCache = new StringBuilder(4096);

    void Awake()
    {
        // Subscribed in Awake so rows can be captured as soon as recording starts; the handler
        // ignores events while _saving is false.
        GlobalFunc.OnReceivedData += GlobalFunc_OnReceivedData;
    }

    private void Start()
    {
        FileName.inputText.text = "SensorData";
        SaveFolderPath.inputText.text = Environment.CurrentDirectory;
        GlobalData.SaveType = FileSaveType.CSV;
        // The extension is the enum name of the save type, so the default path becomes the current
        // directory joined with SensorData.CSV.
        GlobalData.FileFullName = Path.Combine(SaveFolderPath.inputText.text, FileName.inputText.text + '.' + GlobalData.SaveType);
        // The full path is rebuilt only when the submitted name passes the regex. An invalid name
        // leaves the previous path in place, and CheckFileNameValid shows an error.
        FileName.inputText.onSubmit.AddListener((fileName) =>
        {
            if (CheckFileNameValid())
            {
                GlobalData.FileFullName = Path.Combine(SaveFolderPath.inputText.text, FileName.inputText.text + '.' + GlobalData.SaveType);
            }
        });

        OpenFolderSelection.onClick.AddListener(() =>
        {
            // Changing the folder does not rebuild FileFullName here; StartWrite recombines the
            // path from this field before recording.
            SaveFolderPath.inputText.text = FolderBrowserHelper.GetPathFromWindowsExplorer("请选择路径");
        });

        FileTypeSelector.onValueChanged.AddListener((v) =>
        {
            // The selector index is cast straight to FileSaveType, so the selector order must
            // match the enum's values.
            GlobalData.SaveType = (FileSaveType)v;
            GlobalData.FileFullName = Path.Combine(SaveFolderPath.inputText.text, FileName.inputText.text + '.' + GlobalData.SaveType);
        });

        //The arrangement of buttons from top to bottom in ContentSettingsRoot is opposite to the arrangement order of bits defined in GlobalData
        for (int i = 0; i < ContentSettingsRoot.childCount; i++)
        {
            // Counting from the bottom, child i drives bit i + 1, so bit 0 of DataType is never
            // set here. With seven children, the top one maps to bit 7 (0x80, SN) and the bottom
            // one to bit 1 (0x02).
            SwitchManager dataSwitch = ContentSettingsRoot.GetChild(ContentSettingsRoot.childCount - i - 1).GetComponentInChildren<SwitchManager>();
            // Copied on each iteration so that each listener captures its own bit number rather
            // than the shared loop variable.
            int index = i + 1;
            dataSwitch.onValueChanged.AddListener((b) =>
            {
                if (dataSwitch.isOn)
                {
                    GlobalData.DataType |=  (byte)(1 << index);
                }
                else
                {
                    // 0xFF ^ (1 << index) is a mask with only that bit cleared; for example, index
                    // 3 gives 0xF7.
                    GlobalData.DataType &= (byte)(0xFF ^ (1 << index));
                }
            });
        }

        IntervalSwitch.onValueChanged.AddListener((b) =>
        {
            if (IntervalSwitch.isOn)
            {
                // AutoTest bit 0x2 enables interval sampling; 0xFD clears just that bit.
                GlobalData.AutoTest |= 0x2;
            }
            else
            {
                GlobalData.AutoTest &= 0xFD;
            }
        });

        IntervalValue.inputText.onEndEdit.AddListener((text) =>
        {
            if (float.TryParse(text, out float v))
            {
                // A value of 0.5 becomes 5,000,000 ticks, which GlobalFunc_OnReceivedData compares
                // against differences in UtcNow ticks. Unparsable text keeps the old interval.
                GlobalData.Interval = (long)(v * TimeSpan.TicksPerSecond); //以秒为单位
            }
        });

        StopSwitch.onValueChanged.AddListener((b) =>
        {
            if (StopSwitch.isOn)
            {
                // Bit 0x1 enables the timed stop that Update checks; 0xFE clears just that bit.
                GlobalData.AutoTest |= 0x1;
            }
            else
            {
                GlobalData.AutoTest &= 0xFE;
            }
        });

        StopValue.inputText.onEndEdit.AddListener((text) =>
        {
            if (float.TryParse(text, out float v))
            {
                // Stored in seconds; it is copied into _stopTimeCounter only when StartWrite runs.
                GlobalData.Duration = v;
            }
        });

        StorageButton.onClick.AddListener(() =>
        {
            // _saving tells whether the worker has opened the file, so the same button either
            // starts or stops a recording.
            if (_saving)
            {
                StopWrite();
            }
            else
            {
                StartWrite();
            }
        });

        // These child paths must exist under the button; otherwise Find returns null and
        // .gameObject throws.
        _storageButtonBackgrounds[0] = StorageButton.transform.Find("Normal/Background0").gameObject;
        _storageButtonBackgrounds[1] = StorageButton.transform.Find("Normal/Background1").gameObject;
        _storageButtonBackgrounds[2] = StorageButton.transform.Find("Highlighted/Background0").gameObject;
        _storageButtonBackgrounds[3] = StorageButton.transform.Find("Highlighted/Background1").gameObject;

        UpdateSaveButtonState();
    }

    private void Update()
    {
        if (_saving)
        {
            // Runs only when bit 0x1 is set and the duration is positive, so a duration of zero or
            // less disables the timed stop even with the switch on.
            if ((GlobalData.AutoTest & 0x1) > 0 && GlobalData.Duration > 0)//停止时间
            {
                // StopWrite clears _saving, so this stop happens once. With a 3-second duration,
                // it fires on the first frame after about 3 seconds of deltaTime have been
                // subtracted.
                if (_stopTimeCounter <= 0)
                    StopWrite();
                _stopTimeCounter -= Time.deltaTime;
            }
        }

        if (_needRefreshButtonFromThread)
        {
            // Cleared before the refresh so that a later request from the thread is not lost.
            _needRefreshButtonFromThread = false;
            Debug.Log("Update Fin");
            UpdateSaveButtonState();
            UpdateSettingsLockState();
        }

    }

    /// <summary>
    /// 判断文件名是否合法
    /// </summary>
    bool IsFileNameValid(string name)
    {
        // Searches for a fixed list of characters by substring. Unlike FILE_NAME_REG, it also
        // rejects commas and accepts whitespace at the ends; a null or empty name returns false.
        bool valid = true;
        string[] invalidPaths = { @"/", @"\", ":", ",", "*", "?", "\"", "<", ">", "|" };//命名路径中不能存在的非法字符

        if (string.IsNullOrEmpty(name))
        {
            valid = false;
        }
        else
        {
            for (int i = 0; i < invalidPaths.Length; i++)
            {
                if (name.Contains(invalidPaths[i]))
                {
                    valid = false;
                    break;
                }
            }
        }
        return valid;
    }

    /// <summary>
    /// Validates the name, rebuilds the path, requires a connected port and resolves name clashes,
    /// then starts the worker thread.
    /// </summary>
    public void StartWrite()
    {
        _frameCount = 0;
        if (!CheckFileNameValid())
        {
            return;
        }
        GlobalData.FileFullName = Path.Combine(SaveFolderPath.inputText.text, FileName.inputText.text + '.' + GlobalData.SaveType);
        // Reads MainGUI.Instance, which MainGUI.Awake assigns.
        if (!MainGUI.Instance.portConnectReady)
        {
            GlobalFunc.ShowNotification("错误", "请先连接设备, 并运行", 5);
            return;
        }

        var fileNotExists = !File.Exists(GlobalData.FileFullName);
        // When DataType bit 0x2 is clear, an existing file is never overwritten. Instead '1' is
        // appended to the name until a free path is found: if SensorData.CSV exists, the name
        // becomes SensorData1, then SensorData11, and so on, and the text field shows the new
        // name.
        if (!fileNotExists) //存在同名文件
        {
            if ((GlobalData.DataType & 0x2) == 0)//不是续写模式, 跳至新文件
            {
                while (!fileNotExists)
                {
                    FileName.inputText.text += '1';
                    GlobalData.FileFullName = Path.Combine(SaveFolderPath.inputText.text, FileName.inputText.text + '.' + GlobalData.SaveType);
                    fileNotExists = !File.Exists(GlobalData.FileFullName);
                }
            }
            else
            {
                // With bit 0x2 set, the existing path is kept and SaveContentThread opens it in
                // Append mode without writing a header.
                GlobalFunc.ShowNotification("通知", "当前为续写模式, 并在原文件上续写", 5);
            }

        }
        // Runs while _saving is still false, so the lock is applied once the worker sets
        // _needRefreshButtonFromThread and Update refreshes the controls.
        UpdateSettingsLockState();
        _stopTimeCounter = GlobalData.Duration;
        // The file is opened on the worker thread, and any I/O failure there is reported through
        // the abort message.
        new Thread(SaveContentThread).Start();
    }

    /// <summary>
    /// When no recording is running, it only resets the frame counter and refreshes the button and
    /// the settings lock; MainGUI's abort handling relies on this path.
    /// </summary>
    public void StopWrite()
    {
        if (_saving)
        {
            // Clearing the flag first ends the worker loop. The final QueueToFile on the main
            // thread then writes any rows still queued before the stream is closed.
            _saving = false;
            QueueToFile();
            // Closing under the queue lock keeps the worker's QueueToFile from writing while the
            // stream is closed and nulled. After that, its null-conditional write does nothing.
            lock (valueQueue)
            {
                _savingFile?.Close();
                _savingFile = null;
            }
            GlobalFunc.ShowNotification("完成!", "请在打开的窗口中查看文件", 5);
            // Opens the folder that holds the recorded file.
            FolderBrowserHelper.OpenFolder(Path.GetDirectoryName(GlobalData.FileFullName));
        }
        _frameCount = 0;

        UpdateSaveButtonState();
        UpdateSettingsLockState();
    }

    private bool CheckFileNameValid()
    {
        var name = FileName.inputText.text;
        // Only the name part is checked against FILE_NAME_REG; the folder path is not checked.
        var res = Regex.Match(name, FILE_NAME_REG);
        if (!res.Success)
        {
            GlobalFunc.ShowNotification("错误", "文件名不正确", 5);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Runs on each received-data event. In interval mode, a row is queued only when at least
    /// GlobalData.Interval ticks have passed since the last queued row; for example, an interval of
    /// 0.5 s with frames every 0.1 s keeps about one frame in five.
    /// </summary>
    private void GlobalFunc_OnReceivedData()
    {
        if (!_saving)
            return;

        if ((GlobalData.AutoTest & 0x2) > 0)//时间间隔AutoTest
        {
            var now = DateTime.UtcNow.Ticks;
            if (DateTime.UtcNow.Ticks - _intervalTimeCounter >= GlobalData.Interval)
            {
                _intervalTimeCounter = now;
                EnqueueData();
            }
        }
        else
        {
            EnqueueData();
        }

        // Every event is counted, so in interval mode the SN column skips numbers, for example 0,
        // 5, 10.
        _frameCount++;
    }

    /// <summary>
    /// Builds one row in the order SN, TIMESTAMP, PACKAGE_SIZE, MAX, MIN, then the matrix values,
    /// including each part only if its DataType bit is set. With Row=2, Col=2, data 3,7,1,5 and
    /// bits 0x80, 0x10, 0x08 and 0x04 set, frame 0 gives "0,7,1,3,7,1,5".
    /// </summary>
    private void EnqueueData()
    {
        _stringBuilderCache.Clear();
        if ((GlobalData.DataType & 0x80) > 0)
        {
            _stringBuilderCache.Append(_frameCount);
            _stringBuilderCache.Append(',');
        }
        if ((GlobalData.DataType & 0x40) > 0)
        {
            // Local time with millisecond precision.
            var t = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            _stringBuilderCache.Append(t);
            _stringBuilderCache.Append(',');
        }

        var length = GlobalData.Row * GlobalData.Col;
        if ((GlobalData.DataType & 0x20) > 0)
        {
            _stringBuilderCache.Append(length);
            _stringBuilderCache.Append(',');
        }

        // Marks where MAX and MIN are spliced in once the loop has found them.
        var cachedIndex = _stringBuilderCache.Length;
        // Min and max are taken over all values even when the matrix itself is not written. When
        // Row*Col is zero, they stay at int.MinValue and int.MaxValue.
        int max = int.MinValue, min = int.MaxValue;
        var dataMat = (GlobalData.DataType & 0x4) > 0;
        for (int i = 0; i < length; i++)
        {
            var val = GlobalData.data[i];
            if (dataMat)
            {
                _stringBuilderCache.Append(val);
                // No comma follows the last value, so the newline comes right after it.
                if (i < length - 1)
                {
                    _stringBuilderCache.Append(',');
                }
            }
            if (max < val)
            {
                max = val;
            }
            if (min > val)
            {
                min = val;
            }
        }
        _stringBuilderCache.Append("\n");

        if ((GlobalData.DataType & 0x8) > 0)
        {
            // MIN is inserted first and MAX is then inserted at the same index, so MAX ends up
            // before MIN, matching the header order in GetColumns.
            _stringBuilderCache.Insert(cachedIndex, ',');
            _stringBuilderCache.Insert(cachedIndex, min);
        }
        if ((GlobalData.DataType & 0x10) > 0)
        {
            _stringBuilderCache.Insert(cachedIndex, ',');
            _stringBuilderCache.Insert(cachedIndex, max);
        }
        var final = _stringBuilderCache.ToString();

        // The finished string is immutable, so only the queue needs the lock.
        lock (valueQueue)
            valueQueue.Enqueue(final);
    }

    /// <summary>
    /// The worker opens or appends to the file, writes the header for a new file, then polls
    /// QueueToFile in a loop until StopWrite clears _saving.
    /// </summary>
    private void SaveContentThread()
    {
        // An existing file is appended to without a header. A new file gets the header from
        // GetColumns, built from the flags as they are at this moment.
        var mode = File.Exists(GlobalData.FileFullName) ? FileMode.Append : FileMode.Create;
        try
        {
            _savingFile = File.Open(GlobalData.FileFullName, mode);
            if (mode == FileMode.Create)
            {
                _savingFile.Write(Encoding.UTF8.GetBytes(GetColumns()));
            }
            // Set only after the file has opened, so rows are queued only once a stream exists.
            _saving = true;
            _needRefreshButtonFromThread = true;
            Debug.Log("Start Update");
            // Loops without waiting, polling the queue continuously.
            while (_saving)
            {
                //valueQueue and time interval tolerance
                QueueToFile();
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e);
            // MainGUI.AbortFromTheard picks up abort code 5, calls StopWrite and shows a
            // file-write error.
            GlobalFunc.WriteAbortMessage(5);
            _saving = false;
            _savingFile?.Close();
            _needRefreshButtonFromThread = true;
            Debug.Log("Start Update");
        }
    }

    /// <summary>
    /// Drains the whole queue under one lock. The worker calls it in its loop, and StopWrite calls
    /// it once for the final flush.
    /// </summary>
    private void QueueToFile()
    {
        if (valueQueue.Count > 0)
        {
            lock (valueQueue)
            {
                while (valueQueue.TryDequeue(out var content))
                {
                    // Each row is encoded as UTF-8 and written; once StopWrite has nulled the
                    // stream, the null-conditional call does nothing.
                    _savingFile?.Write(Encoding.UTF8.GetBytes(content));
                }
            }
        }
    }

    /// <summary>
    /// Switches the label and background pairs between the Write and Stop looks.
    /// </summary>
    private void UpdateSaveButtonState()
    {
        if (_saving)
        {
            StorageButton.SetText("Stop");
            _storageButtonBackgrounds[0].gameObject.SetActive(false);
            _storageButtonBackgrounds[1].gameObject.SetActive(true);
            _storageButtonBackgrounds[2].gameObject.SetActive(false);
            _storageButtonBackgrounds[3].gameObject.SetActive(true);
        }
        else
        {
            StorageButton.SetText("Write");
            _storageButtonBackgrounds[1].gameObject.SetActive(false);
            _storageButtonBackgrounds[0].gameObject.SetActive(true);
            _storageButtonBackgrounds[3].gameObject.SetActive(false);
            _storageButtonBackgrounds[2].gameObject.SetActive(true);
        }
    }

    private void UpdateSettingsLockState()
    {
        // Disables every Button and TMP_InputField under TotalSettingsRoot while recording, so
        // these controls cannot change the settings partway through a file.
        Button[] bts = TotalSettingsRoot.GetComponentsInChildren<Button>();
        foreach (var bt in bts)
        {
            bt.interactable = !_saving;
        }

        var inputFields = TotalSettingsRoot.GetComponentsInChildren<TMP_InputField>();
        foreach (var inputField in inputFields)
        {
            inputField.interactable = !_saving;
        }
    }

    /// <summary>
    /// Builds the header line from the same DataType bits and in the same order as EnqueueData,
    /// naming the matrix columns MAT_0 up to MAT_(Row*Col-1). For example, the flags in the
    /// EnqueueData example give "SN,MAX_VALUE,MIN_VALUE,MAT_0,MAT_1,MAT_2,MAT_3".
    /// </summary>
    private string GetColumns()
    {
        var sb = new StringBuilder();

        if ((GlobalData.DataType & 0x80) > 0)//SN
        {
            sb.Append("SN");
            sb.Append(',');
        }
        if ((GlobalData.DataType & 0x40) > 0)//TIMESTAMP
        {
            sb.Append("TIMESTAMP");
            sb.Append(',');
        }

        var length = GlobalData.Row * GlobalData.Col;
        if ((GlobalData.DataType & 0x20) > 0)//PACKAGE_SIZE
        {
            sb.Append("PACKAGE_SIZE");
            sb.Append(',');
        }

        var cachedIndex = sb.Length;
        var dataMat = (GlobalData.DataType & 0x4) > 0;
        for (int i = 0; i < length; i++)
        {
            //静态矩阵数据MAT
            if (dataMat)
            {
                sb.Append("MAT_" + i);
                if (i < length - 1)
                {
                    sb.Append(',');
                }
            }
        }
        sb.Append("\n");

        if ((GlobalData.DataType & 0x8) > 0)//MIN_VALUE
        {
            // Uses the same insert-at-one-index approach as EnqueueData, so MAX_VALUE comes before
            // MIN_VALUE.
            sb.Insert(cachedIndex, ',');
            sb.Insert(cachedIndex, "MIN_VALUE");
        }
        if ((GlobalData.DataType & 0x10) > 0)//MAX_VALUE
        {
            sb.Insert(cachedIndex, ',');
            sb.Insert(cachedIndex, "MAX_VALUE");
        }

        return sb.ToString();
    }
}
