/*
 * ScriptableObject asset holding a window height and width.
 */
using UnityEngine;
using UnityEngine.UI;

public class GlobalSetting : ScriptableObject
{
    public int WindowHeight = 1920;
    public int WindowWidth = 1080;
}
