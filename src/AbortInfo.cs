/// <summary>
/// Codes the worker threads leave in GlobalData.ThreadAbortMessage for MainGUI.AbortFromTheard.
/// </summary>
public enum AbortInfo
{
    ResolutionEQError = 1, // 实际数据量小于行*列
    ConnectedError = 2,    // 没有收到数据帧
    ResolutionError = 3,   // 解析数据失败
    NotReceiveError = 4,   // 接收数据失败
}
