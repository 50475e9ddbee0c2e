/*
 * Shows UI notifications and manages a shared thread stop flag in GlobalData.
 */
using System;
using System.IO.Ports;
using Michsky.MUIP;
using UnityEngine;

public class GlobalFunc
{
    public static Action OnReceivedData;
    public static void ShowNotification(NotificationManager notification, string title, string description, float timer = 5)
    {
        notification.title = title;
        notification.timer = timer;
        notification.description = description;
        notification.UpdateUI();
        notification.OpenNotification();
    }
    /// <summary>
    /// Same as the first overload, using the notification manager of MainGUI.Instance.
    /// </summary>
    public static void ShowNotification(string title, string description, float timer = 5)
    {
        NotificationManager notification = MainGUI.Instance.notificationManager;
        notification.title = title;
        notification.timer = timer;
        notification.description = description;
        notification.UpdateUI();
        notification.OpenNotification();
    }

    // 写线程结束标志
    public static bool WriteAbortMessage(int Val)
    {
        if (GlobalData.ThreadAbortMessage == 0)
        {
            GlobalData.ThreadAbortMessage = Val;
            return true;
        }
        else
        {
            return false;
        }
    }

    // 清除线程结束标志
    public static void ClearAbortMessage()
    {
        GlobalData.ThreadAbortMessage = 0;
    }
}
