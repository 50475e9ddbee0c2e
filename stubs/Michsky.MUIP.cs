// Stand-in for the Michsky.MUIP UI pack: the members src/ calls, with their state kept and their
// events fired as the controls fire them.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Michsky.MUIP
{
    public class NotificationManager : MonoBehaviour
    {
        public string title, description;
        public float timer;
        /// <summary>
        /// UpdateUI does nothing in this stub, whereas the UI pack's version copies title and
        /// description onto the shown texts. OpenNotification here only logs them instead of
        /// playing the popup.
        /// </summary>
        public void UpdateUI() { }
        public void OpenNotification() { Debug.Log($"[notification] {title}: {description.Replace("\r\n", " ")}"); }
    }

    public class ModalWindowManager : MonoBehaviour
    {
        private bool _isOn;
        internal override string State => _isOn ? "open" : "closed";

        public void Open()
        {
            _isOn = true;
            Debug.Log("[window] " + name + " opened");
        }
    }

    public class ButtonManager : MonoBehaviour
    {
        public Sprite buttonIcon;
        public string buttonText;
        public UnityEvent onClick = new UnityEvent();
        internal override string State => $"\"{buttonText}\" icon {buttonIcon?.name}";
        public void SetIcon(Sprite icon) { buttonIcon = icon; }
        public void SetText(string text) { buttonText = text; }
        public void UpdateUI() { }

        // A click reaches the listeners unless the button beside it is locked.
        internal override bool Command(string verb, string argument)
        {
            if (verb != "click")
                return false;
            if (gameObject.GetComponent<Button>()?.interactable != false)
                onClick.Invoke();
            return true;
        }
    }

    public class CustomInputField : MonoBehaviour
    {
        public TMP_InputField inputText;
        public void UpdateState() { }
    }

    public class CustomDropdown : MonoBehaviour
    {
        public class Item { public string itemName; }

        public List<Item> items = new List<Item>();
        public int selectedItemIndex;
        public UnityEvent<int> onValueChanged = new UnityEvent<int>();
        internal override string State => string.Join(" | ", items.Select((item, i) => (i == selectedItemIndex ? "*" : "") + item.itemName));
        /// <summary>
        /// This stub ignores notify and redraws nothing, here and in ChangeDropdownInfo.
        /// SetupDropdown, empty here, is where the UI pack builds the item objects.
        /// </summary>
        public void CreateNewItem(string title, bool notify) { items.Add(new Item { itemName = title }); }
        public void RemoveItem(string itemTitle) { items.RemoveAll(item => item.itemName == itemTitle); }
        public void ChangeDropdownInfo(int itemIndex) { selectedItemIndex = itemIndex; }
        public void SetupDropdown() { }

        internal override bool Command(string verb, string argument)
        {
            if (verb != "select")
                return false;
            selectedItemIndex = int.Parse(argument);
            onValueChanged.Invoke(selectedItemIndex);
            return true;
        }
    }

    public class HorizontalSelector : MonoBehaviour
    {
        public class Item { public string itemTitle; }

        public List<Item> items = new List<Item>();
        public int index;
        public UnityEvent<int> onValueChanged = new UnityEvent<int>();
        internal override string State => $"\"{items[index].itemTitle}\"";

        internal override bool Command(string verb, string argument)
        {
            if (verb != "select")
                return false;
            index = int.Parse(argument);
            onValueChanged.Invoke(index);
            return true;
        }
    }

    public class RadialSlider : MonoBehaviour
    {
        public float currentValue;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();
        internal override string State => "value " + currentValue.ToString(CultureInfo.InvariantCulture);
        public float SliderValue { get => currentValue; set => currentValue = value; }
        public void UpdateUI() { }

        internal override bool Command(string verb, string argument)
        {
            if (verb != "slide")
                return false;
            currentValue = float.Parse(argument, CultureInfo.InvariantCulture);
            onValueChanged.Invoke(currentValue);
            return true;
        }
    }

    public class SliderManager : MonoBehaviour
    {
        public Slider mainSlider;
    }

    public class SwitchManager : MonoBehaviour
    {
        public bool isOn;
        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();
        internal override string State => isOn ? "on" : "off";

        internal override bool Command(string verb, string argument)
        {
            if (verb != "toggle")
                return false;
            isOn = !isOn;
            onValueChanged.Invoke(isOn);
            return true;
        }
    }
}
