using System.IO.Ports;

/// <summary>
/// 串口配置, the defaults are the usual sensor setting: 460800 bps, 8 data bits, no parity, one stop bit.
/// </summary>
public class SerialPortConfig
{
    public string portName;
    public int baudRate;
    public Parity parity;
    public int dataBits;
    public StopBits stopBits;
    public int Row, Col;

    public SerialPortConfig()
    {
        portName = "";
        baudRate = 460800;
        parity = Parity.None;
        dataBits = 8;
        stopBits = StopBits.One;
        Row = 32;
        Col = 32;
    }
}
