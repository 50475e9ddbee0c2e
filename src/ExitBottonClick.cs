/*
 * Quits the application when its public Click method is invoked.
 */
using UnityEngine;

public class ExitBottonClick : MonoBehaviour
{
    public void Click()
    {
        Application.Quit();
    }
}
