/*
 * Builds the whole app scene in code and then starts the player loop. Build makes one Scripts
 * GameObject that carries every app script. It then builds each panel's controls under a Canvas,
 * fills their items and first values, and hooks up click listeners. Last, for each panel, it hands
 * the scripts their references through Wire, which sets fields by name. Player.Run calls Build
 * before any Awake or Start is sent, so those messages already see the wired fields. Each name
 * given to Wire must match the declared field exactly, odd spellings included, or the build throws
 * MissingFieldException.
 */
using System;
using System.Reflection;
using Michsky.MUIP;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using XCharts.Runtime;

/// <summary>
/// The start: builds what the scene holds (GameObjects, components, their serialized fields,
/// the controls' items and first values, the buttons' listeners), then runs the player.
/// </summary>
public static class Scene
{
    public static void Main()
    {
        // Run loads the scene (Build, then Awake and Start to every script) and then loops over
        // frames and typed commands without returning.
        Player.Run(Build);
    }

    public static void Build()
    {
        var canvas = new GameObject("Canvas").transform;
        var scripts = new GameObject("Scripts");
        // All scripts share the one Scripts GameObject, and the player sends messages in the
        // creation order of objects and then of their components. So MainGUI gets each Awake,
        // Start and Update before PortSelect, DataShow and the rest.
        var mainGUI = scripts.AddComponent<MainGUI>();
        var portSelect = scripts.AddComponent<PortSelect>();
        var dataShow = scripts.AddComponent<DataShow>();
        var dataStorage = scripts.AddComponent<DataStorage>();
        var displaySetting = scripts.AddComponent<DisplaySetting>();
        var resolution = scripts.AddComponent<ResolutionButtonClick>();
        var exit = scripts.AddComponent<ExitBottonClick>();
        // The one NotificationManager goes to MainGUI, to PortSelect as PortNotification and to
        // DisplaySetting, so all three post to the same popup.
        var notification = Add<NotificationManager>("Notification", canvas);
        // Each Icon call makes a distinct Sprite, so these variables are what let the same Sprite
        // object reach both a button and the script field that names it.
        Sprite startIcon = Icon("StartIcon"), upScaleIcon = Icon("UpScaleIcon"), panelShown = Icon("PanelShownIcon");

        // 主窗口: 热力图, 数值提示, 曲线
        var originLayer = Add<RectTransform>("OriginLayer", canvas);
        var highLayer = Add<RectTransform>("HighLayer", canvas);
        var mainWindow = Add<RectTransform>("MainWindow", originLayer);
        // offsetMin is left and bottom and offsetMax is right and top, so the window keeps 300 px
        // clear on the left, 20 px on the right and bottom, and 60 px at the top.
        mainWindow.offsetMin = new Vector2(300, 20);
        mainWindow.offsetMax = new Vector2(-20, -60);
        Button("MainWindowTitle", mainWindow, mainGUI.OnClickMainWindowTitle);
        var heatmap = Add<RawImage>("Heatmap", mainWindow);
        // The stub's fastMatToTexture2D throws unless the Mat is exactly 512 by 512 with three
        // channels, matching this RGB24 texture.
        heatmap.texture = new Texture2D(512, 512, TextureFormat.RGB24, false);
        heatmap.color = new Color(1, 1, 1, 0);
        heatmap.gameObject.AddComponent<Button>().onClick.AddListener(dataShow.OnImageClick);
        // The heatmap's own RectTransform serves as the tips area.
        // ScreenPointToLocalPointInRectangle subtracts this position, so a mouse at (916, 636)
        // gives local (256, 256), the top-right corner of the rect set below.
        var tipsArea = (RectTransform)heatmap.transform;
        tipsArea.position = new Vector2(660, 380);
        tipsArea.rect = new Rect(-256, -256, 512, 512);
        var valueTip = new GameObject("ValueTip");
        valueTip.transform.SetParent(mainWindow);
        // The tip starts inactive, and show marks it [hidden] while it stays so.
        valueTip.SetActive(false);
        Add<TextMeshProUGUI>("ValueText", valueTip.transform);
        var chart = Add<LineChart>("Chart", mainWindow);
        for (int i = 1; i <= 3; i++)
            chart.series.Add(new Serie { serieName = "Point" + i, show = false });
        Wire(dataShow, "win", heatmap, "ValueTip", valueTip, "TipsArea", tipsArea, "Chart", chart);

        // 侧边面板
        var panel = Add<RectTransform>("SliderPanel", canvas);
        panel.anchoredPosition = new Vector2(142, 0);
        // The Image on the panel button's GameObject starts with the shown icon; the sprite array
        // passed to MainGUI holds the hidden icon at 0 and this same shown Sprite at 1.
        var panelButton = Button("PanelButton", canvas, mainGUI.OnClickPanelButton).gameObject.AddComponent<Image>();
        panelButton.sprite = panelShown;
        Wire(mainGUI, "notificationManager", notification, "portSelect", portSelect, "dataStorage", dataStorage,
            "mainWindow", mainWindow, "originMainWindow", originLayer, "highLayerMainWindow", highLayer,
            "panelButtonImage", panelButton, "panelButtonImageSprites", new[] { Icon("PanelHiddenIcon"), panelShown },
            "sliderPanel", panel, "mainTexture", heatmap);

        // 连接设置
        var portDropdown = Add<CustomDropdown>("PortDropdown", panel);
        // The port list starts with a single item whose title is empty.
        portDropdown.CreateNewItem("", false);
        // UnityEvent combines listeners into one delegate, so a click runs OnConnectClick first
        // and ShowMainTexure after it.
        var connectButton = Button("ConnectButton", panel, portSelect.OnConnectClick, mainGUI.ShowMainTexure);
        connectButton.buttonIcon = startIcon;
        // The start values match SerialPortConfig's defaults: index 6 of the baud list is "460800
        // bps", and rows and columns both read 32. Protocol index 0 is "8 Bit (A55A01)".
        Wire(portSelect, "PortDropdown", portDropdown,
            "BaurdRateSelector", Selector("BaurdRateSelector", panel, 6, "9600 bps", "19200 bps", "38400 bps", "57600 bps", "115200 bps", "230400 bps", "460800 bps", "921600 bps"),
            "ProtocolSelector", Selector("ProtocolSelector", panel, 0, "8 Bit (A55A01)", "16 Bit (A55A55AA01)", "8 Bit (A55A)"),
            "RowInput", InputField("RowInput", panel, "32"), "ColInput", InputField("ColInput", panel, "32"),
            "PortNotification", notification, "PortTextArea", InputField("PortTextArea", panel, ""), "ConnectButton", connectButton,
            "Frequence", Add<TextMeshProUGUI>("Frequence", panel), "ChechSum", Add<TextMeshProUGUI>("ChechSum", panel),
            "StopIcon", Icon("StopIcon"), "StartIcon", startIcon);

        // 显示设置
        var colorMaps = Add<CustomDropdown>("ColorMapDropDown", panel);
        // Dropdown indexes follow this order, JET 0 to BONE 4, and are not ColorMapTypes values;
        // for example, index 1 is HOT, whose value is 11.
        foreach (var colorMap in new[] { "JET", "HOT", "HSV", "PINK", "BONE" })
            colorMaps.CreateNewItem(colorMap, false);
        var guideInfo = Add<ModalWindowManager>("GuideInfo", canvas);
        // GuideInfo sits on the same GameObject as the ModalWindowManager that DisplaySetting
        // receives.
        guideInfo.gameObject.AddComponent<GuideInfo>();
        Button("GuideButton", panel, displaySetting.DisplayGuideInfoButtonClick);
        Wire(displaySetting, "MinLimit", Add<RadialSlider>("MinLimit", panel), "MaxLimit", Add<RadialSlider>("MaxLimit", panel),
            "ColorMapDropDown", colorMaps, "WidthSlider", SliderManager("WidthSlider", panel), "HeightSlider", SliderManager("HeightSlider", panel),
            "CenteriodSelector", Selector("CenteriodSelector", panel, 0, "None", "Centroid", "Shape center", "Both"),
            "BlurSelector", Selector("BlurSelector", panel, 0, "x1", "x2", "x4"),
            "AlgorithmSelector", Selector("AlgorithmSelector", panel, 0, "Default"),
            "notification", notification, "GuideInfo", guideInfo);

        // 保存设置: 内容开关从上到下依次为SN, TIMESTAMP, PACKAGE_SIZE, MAX_VALUE, MIN_VALUE, MAT, 续写
        var settings = Add<RectTransform>("TotalSettingsRoot", panel);
        var contents = Add<RectTransform>("ContentSettingsRoot", settings);
        foreach (var content in new[] { "SN", "TIMESTAMP", "PACKAGE_SIZE", "MAX_VALUE", "MIN_VALUE", "MAT", "APPEND" })
            Add<SwitchManager>(content, contents);
        var storageButton = Button("StorageButton", panel);
        // Each state root carries two images, so StorageButton's transform finds them at paths
        // such as Normal/Background0.
        foreach (var state in new[] { "Normal", "Highlighted" })
        {
            var stateRoot = Add<RectTransform>(state, storageButton.transform);
            Add<Image>("Background0", stateRoot);
            Add<Image>("Background1", stateRoot);
        }
        // CSV is the only file type offered, matching the one FileSaveType member.
        Wire(dataStorage, "OpenFolderSelection", Button("OpenFolderSelection", settings), "SaveFolderPath", InputField("SaveFolderPath", settings, ""),
            "FileName", InputField("FileName", settings, ""), "FileTypeSelector", Selector("FileTypeSelector", settings, 0, "CSV"),
            "ContentSettingsRoot", contents, "IntervalSwitch", Add<SwitchManager>("IntervalSwitch", settings),
            "IntervalValue", InputField("IntervalValue", settings, ""), "StopSwitch", Add<SwitchManager>("StopSwitch", settings),
            "StopValue", InputField("StopValue", settings, ""), "StorageButton", storageButton, "TotalSettingsRoot", settings);

        // 窗口按钮
        var resolutionButton = Button("ResolutionButton", canvas, resolution.OnClick);
        // The button starts with the up-scale icon, the same Sprite object the script receives as
        // UpScaleIcon.
        resolutionButton.buttonIcon = upScaleIcon;
        Wire(resolution, "ResolutionButton", resolutionButton, "UpScaleIcon", upScaleIcon, "DownScaleIcon", Icon("DownScaleIcon"));
        Button("ExitButton", canvas, exit.Click);
        Button("WebSiteButton", canvas, mainGUI.OpenWebSite);
    }

    private static T Add<T>(string name, Transform parent) where T : Component, new()
    {
        var gameObject = new GameObject(name);
        gameObject.transform.SetParent(parent);
        // Trying GetComponent first lets Add<RectTransform> return the RectTransform every
        // GameObject is built with, rather than adding a second one; any other type is added
        // fresh.
        return gameObject.GetComponent<T>() ?? gameObject.AddComponent<T>();
    }

    private static Sprite Icon(string name) => new Sprite { name = name };

    private static ButtonManager Button(string name, Transform parent, params UnityAction[] listeners)
    {
        var button = Add<ButtonManager>(name, parent);
        // The stub's click command checks this UI Button's interactable flag before running the
        // listeners. Those listeners go on ButtonManager.onClick, not on this Button.
        button.gameObject.AddComponent<Button>();
        foreach (var listener in listeners)
            button.onClick.AddListener(listener);
        return button;
    }

    private static CustomInputField InputField(string name, Transform parent, string text)
    {
        var field = Add<CustomInputField>(name, parent);
        // The TMP_InputField sits on the same GameObject and is stored in inputText before its
        // text is set.
        field.inputText = field.gameObject.AddComponent<TMP_InputField>();
        field.inputText.text = text;
        return field;
    }

    private static HorizontalSelector Selector(string name, Transform parent, int index, params string[] titles)
    {
        var selector = Add<HorizontalSelector>(name, parent);
        foreach (var title in titles)
            selector.items.Add(new HorizontalSelector.Item { itemTitle = title });
        // index must be below the number of titles, because the stub's HorizontalSelector state
        // reads items[index] when show runs.
        selector.index = index;
        return selector;
    }

    private static SliderManager SliderManager(string name, Transform parent)
    {
        var slider = Add<SliderManager>(name, parent);
        slider.mainSlider = slider.gameObject.AddComponent<Slider>();
        return slider;
    }

    // Sets [SerializeField] fields by name, as the scene loader does.
    private static void Wire(object target, params object[] namesAndValues)
    {
        // namesAndValues alternates a field name and its value; an odd count makes
        // namesAndValues[i + 1] run past the end and throw.
        for (int i = 0; i < namesAndValues.Length; i += 2)
        {
            // The lookup uses the runtime type and finds public or private instance fields, but it
            // does not find private fields declared in a base class.
            var field = target.GetType().GetField((string)namesAndValues[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? throw new MissingFieldException(target.GetType().Name, (string)namesAndValues[i]);
            // SetValue throws ArgumentException when the value's type does not fit the field.
            field.SetValue(target, namesAndValues[i + 1]);
        }
    }
}
