/*
 * Toggles the window between full-screen-window mode at the monitor's current resolution and a
 * 1280 × 720 window, swapping the button icon to match.
 */
using UnityEngine;
using Michsky.MUIP;

public class ResolutionButtonClick : MonoBehaviour
{
    [SerializeField] private ButtonManager ResolutionButton;//按钮
    [SerializeField] private Sprite UpScaleIcon;//图标
    [SerializeField] private Sprite DownScaleIcon;//图标

    private const int SW_SHOWMINIMIZED = 2;

    private const int SW_SHOWMAXIMIZED = 3;

    private const int SW_SHOWRESTORE = 1;

    private const int GWL_STYLE = -16;

    private const int WS_CAPTION = 0x00C00000;

    private const int WS_SYSMENU = 0x00080000;


    /// <summary>
    /// UpScaleIcon is shown while windowed and DownScaleIcon while full screen; UpdateUI applies
    /// the icon change to the button.
    /// </summary>
    public void OnClick() {
        if(Screen.fullScreen){
            ResolutionButton.buttonIcon = UpScaleIcon;
            Screen.SetResolution(1280, 720, FullScreenMode.Windowed);
        }else{
            ResolutionButton.buttonIcon = DownScaleIcon;
            Screen.SetResolution(Screen.currentResolution.width, Screen.currentResolution.height, FullScreenMode.FullScreenWindow); 
        }
        ResolutionButton.UpdateUI();
    }

}
