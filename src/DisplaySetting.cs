/*
 * Binds the display-settings controls to the GlobalData values used for rendering. Start first
 * pushes the stored values into the radial and linear sliders, then registers the listeners, so
 * this initial sync does not run through the handlers. Each handler turns a control value into the
 * matching GlobalData field: the image limits, color map, border ratios, centroid overlay flags or
 * blur factor.
 */
using Michsky.MUIP;
using UnityEngine;

public class DisplaySetting : MonoBehaviour
{
    [SerializeField] private RadialSlider MinLimit;
    [SerializeField] private RadialSlider MaxLimit;
    [SerializeField] private CustomDropdown ColorMapDropDown;
    [SerializeField] private SliderManager WidthSlider;
    [SerializeField] private SliderManager HeightSlider;
    [SerializeField] private HorizontalSelector CenteriodSelector;
    [SerializeField] private HorizontalSelector BlurSelector;
    [SerializeField] private HorizontalSelector AlgorithmSelector;
    [SerializeField] private NotificationManager notification;
    [SerializeField] private ModalWindowManager GuideInfo;

    private void Start()
    {
        MinLimit.currentValue = GlobalData.ImgMin;
        MaxLimit.currentValue = GlobalData.ImgMax;
        MinLimit.UpdateUI();
        MaxLimit.UpdateUI();
        // Inverse of OnWidthSliderChanged: a stored ratio of 0.1 sets the slider to 0.8.
        WidthSlider.mainSlider.value = 1 - GlobalData.BoardWidthRatio * 2;
        HeightSlider.mainSlider.value = 1 - GlobalData.BoardHeightRatio * 2;

        MinLimit.onValueChanged.AddListener(OnMinLimitUpdate);
        MaxLimit.onValueChanged.AddListener(OnMaxLimitUpdate);
        ColorMapDropDown.onValueChanged.AddListener(OnColorMapDropDownChanged);
        WidthSlider.mainSlider.onValueChanged.AddListener(OnWidthSliderChanged);
        HeightSlider.mainSlider.onValueChanged.AddListener(OnHeightSliderChanged);
        CenteriodSelector.onValueChanged.AddListener(OnCenteroidValueChanged);
        BlurSelector.onValueChanged.AddListener(OnImageBlurValueChanged);
    }

    /// <summary>
    /// A NaN value puts the slider back to the stored minimum; otherwise the minimum is stored. If
    /// the minimum now exceeds the maximum, the maximum is pushed to minimum + 1; for example, a
    /// min of 50 with a max of 40 makes the max 51.
    /// </summary>
    private void OnMinLimitUpdate(float val)
    {
        if (float.IsNaN(val))
        {
            MinLimit.SliderValue = GlobalData.ImgMin;
        }
        else
        {
            GlobalData.ImgMin = val;
        }
        if (GlobalData.ImgMax < GlobalData.ImgMin)
        {
            GlobalData.ImgMax = GlobalData.ImgMin + 1;
            MaxLimit.SliderValue = GlobalData.ImgMax;
            MaxLimit.UpdateUI();
        }
    }

    /// <summary>
    /// Mirror of OnMinLimitUpdate: a maximum below the minimum pulls the minimum down to maximum -
    /// 1, and the min slider is redrawn.
    /// </summary>
    private void OnMaxLimitUpdate(float val)
    {
        if (float.IsNaN(val))
        {
            MaxLimit.SliderValue = GlobalData.ImgMax;
        }
        else
        {
            GlobalData.ImgMax = val;
        }
        if (GlobalData.ImgMax < GlobalData.ImgMin)
        {
            GlobalData.ImgMin = GlobalData.ImgMax - 1;
            MinLimit.SliderValue = GlobalData.ImgMin;
            MinLimit.UpdateUI();
        }
    }

    /// <summary>
    /// A slider value of 1 gives a ratio of 0 and a value of 0 gives 0.5, so higher slider values
    /// mean a smaller ratio.
    /// </summary>
    private void OnWidthSliderChanged(float val)
    {
        GlobalData.BoardWidthRatio = (1 - val) / 2;
        Debug.Log("BoardWidthRatio changed : " + GlobalData.BoardWidthRatio);
    }

    private void OnHeightSliderChanged(float val)
    {
        GlobalData.BoardHeightRatio = (1 - val) / 2;
        Debug.Log("BoardHeightRatio changed : " + GlobalData.BoardHeightRatio);
    }

    /// <summary>
    /// The dropdown order must be 0 JET, 1 HOT, 2 HSV, 3 PINK, 4 BONE; any other index falls back
    /// to JET.
    /// </summary>
    private void OnColorMapDropDownChanged(int val)
    {
        switch (val)
        {
            case 0:
                //jet
                GlobalData.ColorType = (int)ColorMapTypes.COLORMAP_JET;
                break;
            case 1:
                //HOT
                GlobalData.ColorType = (int)ColorMapTypes.COLORMAP_HOT;
                break;
            case 2:
                //HSV
                GlobalData.ColorType = (int)ColorMapTypes.COLORMAP_HSV;
                break;
            case 3:
                //PINK
                GlobalData.ColorType = (int)ColorMapTypes.COLORMAP_PINK;
                break;
            case 4:
                //BONE
                GlobalData.ColorType = (int)ColorMapTypes.COLORMAP_BONE;
                break;
            default:
                GlobalData.ColorType = (int)ColorMapTypes.COLORMAP_JET;
                break;
        }
    }

    /// <summary>
    /// Opens the guide modal window.
    /// </summary>
    public void DisplayGuideInfoButtonClick()
    {
        GuideInfo.Open();
    }

    /// <summary>
    /// Maps selector index 0, 1 and 2 to blur ratio 1, 2 and 4; any other index gives 1.
    /// </summary>
    void OnImageBlurValueChanged(int val)
    {
        switch (val)
        {
            case 0:
                GlobalData.BlurRatio = 1;
                break;
            case 1:
                GlobalData.BlurRatio = 2;
                break;
            case 2:
                GlobalData.BlurRatio = 4;
                break;
            default:
                GlobalData.BlurRatio = 1;
                break;
        }
    }

    /// <summary>
    /// The index acts as two bits: 0 shows neither marker, 1 only the centroid, 2 only the shape
    /// center and 3 both; any other index hides both.
    /// </summary>
    void OnCenteroidValueChanged(int val)
    {
        switch (val)
        {
            case 0:
                GlobalData.ShowCenteriod = false;
                GlobalData.ShowShapeCenter = false;
                break;
            case 1:
                GlobalData.ShowCenteriod = true;
                GlobalData.ShowShapeCenter = false;
                break;
            case 2:
                GlobalData.ShowCenteriod = false;
                GlobalData.ShowShapeCenter = true;
                break;
            case 3:
                GlobalData.ShowCenteriod = true;
                GlobalData.ShowShapeCenter = true;
                break;
            default:
                GlobalData.ShowCenteriod = false;
                GlobalData.ShowShapeCenter = false;
                break;
        }
    }

}
