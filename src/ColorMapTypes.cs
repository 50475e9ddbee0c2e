/// <summary>
/// The colour maps DisplaySetting offers, numbered as OpenCV's applyColorMap takes them.
/// </summary>
public enum ColorMapTypes
{
    COLORMAP_BONE = 1,
    COLORMAP_JET = 2,
    COLORMAP_HSV = 9,
    COLORMAP_PINK = 10,
    COLORMAP_HOT = 11,
}
