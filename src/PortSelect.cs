/*
 * Unity UI behaviour that chooses serial-port settings, starts and stops a PortConnect, and shows
 * its output. A background thread re-reads the port list every second into updateListFull.
 * FixedUpdate then rebuilds the dropdown on the main thread whenever the port count changes. The
 * dropdown, selector and input handlers only update the SerialPortConfig, whose values take effect
 * at the next connect. Update copies GlobalData's latest frame, frame rate and buffered byte count
 * into the UI.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Michsky.MUIP;
using TMPro;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Debug = UnityEngine.Debug;

public class PortSelect :MonoBehaviour
{
    [SerializeField] private CustomDropdown PortDropdown;//端口下拉选择列表
    [SerializeField] private HorizontalSelector BaurdRateSelector;//波特率下拉选择列表
    [SerializeField] private HorizontalSelector ProtocolSelector;//协议头显示
    [SerializeField] private CustomInputField RowInput;//行
    [SerializeField] private CustomInputField ColInput;//列
    [SerializeField] private NotificationManager PortNotification;//警告框
    [SerializeField] private CustomInputField PortTextArea;//Text
    [SerializeField] private ButtonManager ConnectButton;//连接按钮
    [SerializeField] private TextMeshProUGUI Frequence;//帧率
    [SerializeField] private TextMeshProUGUI ChechSum;//校验和
    [SerializeField] private Sprite StopIcon;
    [SerializeField] private Sprite StartIcon;

    public PortConnect Pc { get; set; } //连接类
    private string[] portList; //端口列表
    /// <summary>
    /// Same order and length as portList when GetPortInfo(true) completes, which lets a dropdown
    /// index pick the bare port name out of portList.
    /// </summary>
    private string[] portListFull; //端口列表(带具体信息)
    private string[] updateListFull; //新的端口列表
    public static Thread deviceUpdataThread; //设备更新线程

    //弹出通知界面文本信息
    private string portErrorTitle = "这个串口似乎连接不上...", portErrorDes = "尝试其他的串口号,或者检查CH340驱动\r\n正确的串口号应该包含\"CH340\"字样";
    private string portSuccTitle = "串口已连接", portSuccDes = "进入\"图像\"页面调整显示参数\r\n进入\"数据页面\"保存数据";
    private string portCloseTitle = "已暂停接收串口数据", portCloseDes = "快速拔插\r\n进入\"数据页面\"保存数据";
    /// <summary>
    /// deviceChangeDes ends mid-quote; FixedUpdate appends the selected port's description and the
    /// closing characters.
    /// </summary>
    private string deviceChangeTitle = "系统设备发生了变动...", deviceChangeDes = "已为您将换串口设备列表切换至最新\r\n选中的串口设备已切换至:\"<";
    private string dllMissingErrorTitle = "系统环境缺少串口服务项", dllMissingErrorDes = Environment.CurrentDirectory + "\\ELVAVEL Sensor Client_Data\\Plugins\\WinPortInfo.exe";

    //串口配置,构造时会加载默认配置
    private SerialPortConfig config = new SerialPortConfig();

    //startup
    public void Start()
    {
        portList = GetPortInfo(false);
        portListFull = GetPortInfo(true);
        updateListFull = GetPortInfo(true);
        deviceUpdataThread = new Thread(DeviceUpdateThread);
        // The poller loops forever and only replaces updateListFull, leaving all UI work to
        // FixedUpdate.
        deviceUpdataThread.Start();
        //刷新，更新端口
        if (portListFull.Length != 0)
        {
            for (int i = 0; i < portListFull.Length; i++)
            {
                PortDropdown.CreateNewItem(portListFull[i], false);
            }
            PortDropdown.RemoveItem("");
            // Defaults to the last listed port.
            PortDropdown.ChangeDropdownInfo(portListFull.Length - 1);
            config.portName = portList[portListFull.Length - 1];
            Debug.Log("Port Changed to: " + config.portName);
        }
        PortDropdown.SetupDropdown();
        PortDropdown.onValueChanged.AddListener(PortChange);
        BaurdRateSelector.onValueChanged.AddListener(BaurdChange);
        ProtocolSelector.onValueChanged.AddListener(ProtocolChange);
        RowInput.inputText.onValueChanged.AddListener(RowChange);
        ColInput.inputText.onValueChanged.AddListener(ColChange);
    }

    private void Update()
    {
        if (GlobalData.IsDataRefresh)
        {
            PortTextArea.inputText.text = GlobalData.frameBuffer;
            PortTextArea.UpdateState();
        }
        // Frequence shows the frames counted in the last window of about one second. ChechSum
        // shows the bytes waiting in the shared buffer, not a checksum.
        Frequence.text = GlobalData.PortFrequence.ToString("F1") + "Hz";
        ChechSum.text = GlobalData.portBuffer.GetDataCount().ToString("D1");
    }

    //port list has change 
    private void FixedUpdate()
    {
        // Reads the field once, so the poller's reassignment cannot change the list
        // mid-comparison. Only a change in port count is noticed; swapping one device for another
        // with the same count, or removing every port, leaves the dropdown as it is.
        string[] updateList = updateListFull;
        if (portList.Length != updateList.Length && updateList.Length != 0)
        {
            portListFull = (string[])updateList.Clone();
            PortDropdown.items.Clear();
            for (int i = 0; i < portListFull.Length; i++)
            {
                PortDropdown.CreateNewItem(portListFull[i], false);
            }
            PortDropdown.ChangeDropdownInfo(portListFull.Length - 1);
            PortDropdown.SetupDropdown();
            // Queried again so its indexes follow the rebuilt descriptive list.
            portList = GetPortInfo(false);
            for (int i = 0; i < updateList.Length; i++)
            {
                Debug.Log("update list[" + i + "] : " + updateList[i]);
            }
            for (int i = 0; i < portListFull.Length; i++)
            {
                Debug.Log("python list[" + i + "] : " + portListFull[i]);
            }
            config.portName = portList[portListFull.Length - 1];
            Debug.Log("Refresh PortList : " + config.portName);
            GlobalFunc.ShowNotification(PortNotification, deviceChangeTitle, deviceChangeDes + portListFull[portListFull.Length - 1] + ">\"", 5);
        }
    }

    //端口切换
    private void PortChange(int value) {
        Debug.Log("Port Changed to: " + portList[value]);
        config.portName = portList[value];
    }
    //波特率切换
    private void BaurdChange(int value) {
        Debug.Log("BaurdRate Changed to: " + BaurdRateSelector.items[value].itemTitle + "");
        string str = BaurdRateSelector.items[value].itemTitle;
        // The title must start with the number followed by a space; "115200 bps", for example,
        // gives 115200.
        str = str.Substring(0,str.IndexOf(' '));
        config.baudRate = int.Parse(str);
    }

    //协议为切换
    private void ProtocolChange(int value)
    {
        // Each HeadLen equals its head's length in hex characters (6, 10 and 4), and 16-bit values
        // go only with the second head. An out-of-range value changes nothing here, but it still
        // indexes the selector's items below.
        if(value == 0)
        {
            GlobalData.ProtocolHead = "A55A01";
            GlobalData.ProtocolBitset = 8;
            GlobalData.HeadLen = 6;
        }
        else if(1 == value)
        {
            GlobalData.ProtocolHead = "A55A55AA01";
            GlobalData.ProtocolBitset = 16;
            GlobalData.HeadLen = 10;
        }
        else if(2 == value)
        {
            GlobalData.ProtocolHead = "A55A";
            GlobalData.ProtocolBitset = 8;
            GlobalData.HeadLen = 4;
        }
        else
        {
            Debug.Log("Protocol num out of range");
        }
        Debug.Log("Protocpl Changed to: " + ProtocolSelector.items[value].itemTitle + "\r\nHead:\"" + GlobalData.ProtocolHead + "\"");
    }

    //矩阵行列 切换
    private void RowChange(string value){
        // An empty field is ignored, so clearing the box keeps the old value; other non-numeric
        // text makes int.Parse throw.
        if(!value.Equals("")){
            config.Row = int.Parse(value);
            Debug.Log("Row changed to " + config.Row);
        }
    }
    private void ColChange(string value){
        if(!value.Equals("")){
            config.Col = int.Parse(value);
            Debug.Log("Col changed to " + config.Col);
        }
    }

    //连接
    public void OnConnectClick()
    {
        // GlobalData.IsDataRefresh serves as the connected flag. It is set only after OpenPort
        // succeeds, so the next click on the same button closes the port.
        if (!GlobalData.IsDataRefresh)
        {
            // A new PortConnect is built on each connect, so the current Row, Col and port
            // settings apply from this point.
            Pc = new PortConnect(config.Row, config.Col);
            if (Pc.OpenPort(config.portName, config.baudRate, config.parity, config.dataBits, config.stopBits))
            {
                ConnectButton.SetIcon(StopIcon);
                GlobalData.IsDataRefresh = true;
                GlobalFunc.ShowNotification(PortNotification, portSuccTitle, portSuccDes, 2);
            }
            else
            {
                GlobalFunc.ShowNotification(PortNotification, portErrorTitle, portErrorDes, 5);
            }
        }
        else
        {
            // Cleared before ClosePort so the aborted analysis thread does not report
            // ResolutionError.
            GlobalData.IsDataRefresh = false;
            Pc.ClosePort();
            ConnectButton.SetIcon(StartIcon);
            GlobalFunc.ShowNotification(PortNotification, portCloseTitle, portCloseDes, 5);
        }
    }

    //PortUpdate
    public void DeviceUpdateThread()
    {
        while (true)
        {
            // Each one-second pass runs the external port-info tool through GetPortInfo(true).
            Thread.Sleep(1000);
            updateListFull = GetPortInfo(true);
        }
    }

    //获取端口全部信息
    private string[] GetPortInfo(bool fullName)
    {
        // With fullName, returns one entry per port in SerialPort.GetPortNames order, using the
        // tool's description line when one mentions the port. Without fullName, returns the bare
        // names.
        string[] ret;
        if (fullName)
        {
            string[] str = SerialPort.GetPortNames();
            List<String> updateList = new List<string>();

            try
            {
                List<String> fullList = new List<string>();
                Process pc = new Process();
                ProcessStartInfo psi = new ProcessStartInfo(Environment.CurrentDirectory + "\\ELVAVEL Sensor Client_Data\\Plugins\\WinPortInfo.exe");
                pc.StartInfo = psi;
                pc.StartInfo.UseShellExecute = false;
                pc.StartInfo.CreateNoWindow = true;
                pc.StartInfo.StandardOutputEncoding = Encoding.GetEncoding("GBK");
                pc.StartInfo.RedirectStandardOutput = true;
                pc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                //加载外部命令行工具，获取端口信息
                if(!pc.Start()){
                    GlobalFunc.ShowNotification(PortNotification, dllMissingErrorTitle, dllMissingErrorDes, 10);
                }
                StreamReader reader = pc.StandardOutput;
                // All output is read before WaitForExit, so a full output pipe cannot stall the
                // tool.
                while (!reader.EndOfStream)
                {
                    string line = reader.ReadLine();
                    fullList.Add(line);
                }
                //更新串口列表, 每个端口一行, 顺序与端口列表相同; 没有信息的端口只显示端口名
                for (int i = 0; i < str.Length; i++)
                {
                    for (int j = 0; j < fullList.Count; j++)
                    {
                        // The \b after the escaped name stops COM1 from matching a line that
                        // mentions only COM10, since 1 and 0 are both word characters.
                        if (Regex.IsMatch(fullList[j], Regex.Escape(str[i]) + @"\b"))
                        {
                            updateList.Add(fullList[j]);
                            break;
                        }
                    }
                    // A count still equal to i means no line matched this port.
                    if (updateList.Count == i)
                        updateList.Add(str[i]);
                }
                pc.WaitForExit();
                pc.Close();
            }
            catch (Exception ex)
            {
                // After a failure, the list built so far is returned, which can be shorter than
                // the port list.
                Debug.Log("Error in <GetPortInfo>" + ex.Message);
            }
            ret = updateList.ToArray();
        }
        else
        {
            ret = SerialPort.GetPortNames();
        }
        return ret;
    }
    /// <summary>
    /// Closes any open connection, drops the reference and restores the start icon.
    /// </summary>
    public void ResetPort(){
        if(Pc!=null)
            Pc.ClosePort();
        Pc = null;
        ConnectButton.SetIcon(StartIcon);
    }
}
