/*
 * Static state shared across the program: the serial receive buffer, the received frame and its
 * grid size, protocol settings, display settings read by DataShow, the chart cell selection, and
 * file-saving and test settings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GlobalData
{
    public static int ThreadAbortMessage = 0;
    public static RingBuffer portBuffer = new RingBuffer(57600);
    public static String frameBuffer = "";
    public static int dataMax = 2048;
    /// <summary>
    /// DataShow reads it as data[row*Col+col] and needs Row*Col values.
    /// </summary>
    public static int[] data;//接收到的全帧数据
    public static int[] lastData;//存储上一帧的数据
    public static int Row = 1, Col = 1;

    public static string ProtocolHead = "A55A01";
    public static int ProtocolBitset = 8, HeadLen = "A55A01".Length;
    public static double PortFrequence = 0; //串口帧率
    public static bool IsDataRefresh = false;// 是否刷新数据

    /// <summary>
    /// Raw range mapped to levels 0 to 255 by DataShow.GetEqualizeColor.
    /// </summary>
    public static float ImgMin = 0, ImgMax = 140;
    public static int ColorType = 1;
    public static bool IsResolution = false;
    /// <summary>
    /// Margin fractions per side; BlurRatio 2 or 4 selects a filter branch in DataShow.
    /// </summary>
    public static float BoardWidthRatio = 0.05f, BoardHeightRatio = 0.05f, BlurRatio = 1;
    public static bool ShowCenteriod = false, ShowShapeCenter = false;
    /// <summary>
    /// Null until DataShow.Start creates it.
    /// </summary>
    public static List<Vector2Int> PlotPos;
    public static bool IsPainterLine = false;

    public static int PlotQueueCapacity = 50;
    public static string FileFullName = "";             // 保存文件的全名称
    public static FileSaveType SaveType = FileSaveType.CSV;   // 文件保存的格式
    public static byte DataType = 0;       // 判断顺发请求帧和子机的(0是请求指令,1是子机帧)
    public static byte AutoTest = 0;   //电容测试
    public static long Interval = 0;    //电容测试请求时间间隔
    public static float Duration = 0;   //持续时间
}
