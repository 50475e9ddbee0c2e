/*
 * Controls the main window layout and reacts to errors raised by background threads. Awake
 * publishes this component through the static Instance property, which DataStorage reads for
 * portConnectReady, and caches the window's offsets for the zoom toggle. Each frame, Update polls
 * GlobalData.ThreadAbortMessage. Any recognized code stops data refresh, resets the port, stops
 * file writing, shows a notification and clears the message. The remaining public methods toggle
 * the window zoom, the sliding side panel and the main texture's visibility.
 */
using System.Diagnostics;
using UnityEngine;
using UnityEngine.UI;

public class MainGUI : MonoBehaviour
{
    public Michsky.MUIP.NotificationManager notificationManager;
    [SerializeField]
    private PortSelect portSelect;
    [SerializeField] 
    private DataStorage dataStorage;
    [SerializeField]
    private RectTransform mainWindow;
    [SerializeField]
    private RectTransform originMainWindow;
    [SerializeField]
    private RectTransform highLayerMainWindow;
    [SerializeField]
    private Image panelButtonImage;
    [SerializeField]
    private Sprite[] panelButtonImageSprites;
    [SerializeField]
    private RectTransform sliderPanel;
    [SerializeField]
    private int SLIDER_PANEL_SHOW_POSITION_X = 142;
    [SerializeField]
    private int SLIDER_PANEL_HIDE_POSITION_X = -143;
    [SerializeField] 
    private RawImage mainTexture;

    /// <summary>
    /// The original offsets, restored when the window zooms back in.
    /// </summary>
    private Vector2 _originMainWindowOffsetMin;
    private Vector2 _originMainWindowOffsetMax;

    /// <summary>
    /// True while the window fills its high-layer parent.
    /// </summary>
    private bool _zoomOutEnabled;

    public static MainGUI Instance
    {
        get; private set;
    }
    public bool portConnectReady
    {
        get
        {
            // True when portSelect.Pc is non-null.
            return portSelect.Pc != null;
        }
    }

    void Awake()
    {
        // Assigned in Awake so that other components can reach it from Start onward.
        Instance = this;
        _originMainWindowOffsetMin = mainWindow.offsetMin;
        _originMainWindowOffsetMax = mainWindow.offsetMax;
    }
    void Update()
    {
        AbortFromTheard();
    }
    public void OpenWebSite()
    {
        // Opens a fixed web address through the operating system's default handler.
        Process.Start("http://www.sensorvendor.example/");
    }

    public void OnClickMainWindowTitle()
    {
        // Zooming in restores the cached offsets and moves the window back under originMainWindow.
        // Zooming out sets the offsets to zero so the window stretches to its anchors, then moves
        // it under highLayerMainWindow. SetParent with true keeps the world position.
        if (_zoomOutEnabled)
        {
            ZoomInMainWindow();
            mainWindow.SetParent(originMainWindow, true);
            _zoomOutEnabled = false;
        }
        else
        {
            ZoomOutMainWindow();
            mainWindow.SetParent(highLayerMainWindow, true);
            _zoomOutEnabled = true;
        }
    }

    public void OnClickPanelButton()
    {
        // The current sprite doubles as the panel state, with sprite 1 meaning shown. Clicking
        // then hides the panel at SLIDER_PANEL_HIDE_POSITION_X and switches to sprite 0.
        if (panelButtonImage.sprite == panelButtonImageSprites[1])
        {
            panelButtonImage.sprite = panelButtonImageSprites[0];
            sliderPanel.anchoredPosition = new Vector2(SLIDER_PANEL_HIDE_POSITION_X, sliderPanel.anchoredPosition.y);
        }
        else
        {
            panelButtonImage.sprite = panelButtonImageSprites[1];
            sliderPanel.anchoredPosition = new Vector2(SLIDER_PANEL_SHOW_POSITION_X, sliderPanel.anchoredPosition.y);
        }
    }

    public void ShowMainTexure()
    {
        // Only the alpha is raised to 1; the RGB values stay as they are.
        mainTexture.color=new Color(mainTexture.color.r, mainTexture.color.g, mainTexture.color.b, 1);
    }

    #region private function

    private void ZoomOutMainWindow()
    {
        mainWindow.offsetMin = Vector2.zero;
        mainWindow.offsetMax = Vector2.zero;
    }

    private void ZoomInMainWindow()
    {
        mainWindow.offsetMin = _originMainWindowOffsetMin;
        mainWindow.offsetMax = _originMainWindowOffsetMax;
    }
    
    private void AbortFromTheard()
    {
        // Each branch runs the same teardown with its own message. ClearAbortMessage at the end
        // keeps the branch from repeating on the next frame.
        if (GlobalData.ThreadAbortMessage == (int)AbortInfo.ResolutionEQError)//thread data exceed buffer
        {
            GlobalData.IsDataRefresh = false;
            portSelect.ResetPort();
            // If a recording is open, StopWrite also flushes and closes it before the notification
            // appears.
            dataStorage.StopWrite();
            GlobalFunc.ShowNotification("实际数据量小于输入参数", "核查传感器的实际点位数量\r\n并调整参数<行>与<列>的输入值", 5);
            GlobalFunc.ClearAbortMessage();
        }
        else if (GlobalData.ThreadAbortMessage == (int)AbortInfo.ConnectedError)// no data received
        {
            GlobalData.IsDataRefresh = false;
            portSelect.ResetPort();
            dataStorage.StopWrite();
            GlobalFunc.ShowNotification("没有检测到对应数据", "尝试调整<波特率>和<解析协议>\r\n\"460800 Hz\"以及\"8 Bit\"协议是最常见的设置", 5);
            GlobalFunc.ClearAbortMessage();
        }
        else if (GlobalData.ThreadAbortMessage == (int)AbortInfo.ResolutionError)//thread data parse failed
        {
            GlobalData.IsDataRefresh = false;
            portSelect.ResetPort();
            dataStorage.StopWrite();
            GlobalFunc.ShowNotification("错误", "解析数据出现了异常, 请尝试重新连接后再启动", 5);
            GlobalFunc.ClearAbortMessage();
        }
        else if (GlobalData.ThreadAbortMessage == (int)AbortInfo.NotReceiveError)//thread receive failed
        {
            GlobalData.IsDataRefresh = false;
            portSelect.ResetPort();
            dataStorage.StopWrite();
            GlobalFunc.ShowNotification("错误", "接收数据出现了异常, 请尝试重新连接后再启动", 5);
            GlobalFunc.ClearAbortMessage();
        }
        else if(GlobalData.ThreadAbortMessage == 5)//thread write failed
        {
            GlobalData.IsDataRefresh = false;
            portSelect.ResetPort();
            dataStorage.StopWrite();
            GlobalFunc.ShowNotification("错误", "写入文件时遇到了问题，请检查硬盘是否已满", 5);
            GlobalFunc.ClearAbortMessage();
        }
    }

    #endregion
}
