// Stand-in for Unity's UI (UnityEngine.UI) and TextMesh Pro (TMPro): the controls' state, their
// events fired as the controls fire them, and the typed commands that act on them.
using System.Globalization;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite sprite;
        public Color color = new Color(1, 1, 1, 1);
        internal override string State => $"sprite {sprite?.name}, {color}";
    }

    public class RawImage : MonoBehaviour
    {
        public Texture texture;
        public Color color = new Color(1, 1, 1, 1);
        internal override string State => $"texture {texture?.width}x{texture?.height}, {color}";
    }

    public class Button : MonoBehaviour
    {
        public bool interactable = true;
        public UnityEvent onClick = new UnityEvent();
        internal override string State => interactable ? null : "locked";

        internal override bool Command(string verb, string argument)
        {
            if (verb != "click")
                return false;
            if (interactable)
                onClick.Invoke();
            return true;
        }
    }

    public class Slider : MonoBehaviour
    {
        private float _value;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();
        internal override string State => "value " + value.ToString(CultureInfo.InvariantCulture);

        public float value
        {
            get => _value;
            // Any value is stored as given in this stub, with no min or max, unlike Unity's
            // Slider, which clamps the value to minValue..maxValue before comparing and storing
            // it.
            set
            {
                if (_value == value)
                    return;
                _value = value;
                onValueChanged.Invoke(value);
            }
        }

        internal override bool Command(string verb, string argument)
        {
            if (verb != "slide")
                return false;
            value = float.Parse(argument, CultureInfo.InvariantCulture);
            return true;
        }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text = "";
        internal override string State => $"\"{text}\"";
    }

    public class TMP_InputField : MonoBehaviour
    {
        private string _text = "";
        public bool interactable = true;
        public UnityEvent<string> onValueChanged = new UnityEvent<string>();
        public UnityEvent<string> onEndEdit = new UnityEvent<string>();
        public UnityEvent<string> onSubmit = new UnityEvent<string>();
        internal override string State => $"\"{text}\"" + (interactable ? "" : " locked");

        public string text
        {
            get => _text;
            set
            {
                if (_text == value)
                    return;
                _text = value;
                onValueChanged.Invoke(value);
            }
        }

        // Typing sets the text, then ends the edit and submits it.
        internal override bool Command(string verb, string argument)
        {
            if (verb != "type")
                return false;
            if (interactable)
            {
                text = argument;
                onEndEdit.Invoke(text);
                onSubmit.Invoke(text);
            }
            return true;
        }
    }
}
