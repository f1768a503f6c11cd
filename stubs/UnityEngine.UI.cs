// Stand-in for the engine's UI components (UnityEngine.UI), which cannot run here: only the members
// that src/ and the example call. Nothing is drawn; the components hold what the screen would show.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Text : Behaviour
    {
        public string text = "";
    }

    public class Image : Behaviour
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public class Button : Behaviour
    {
        public UnityEvent onClick = new UnityEvent();
        public Image image => GetComponent<Image>();
    }

    public class Toggle : Behaviour
    {
        bool _isOn;
        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();

        public bool isOn
        {
            get { return _isOn; }
            set { if (_isOn != value) { _isOn = value; onValueChanged.Invoke(value); } }
        }
    }

    public class Dropdown : Behaviour
    {
        public class OptionData
        {
            public string text;
            public OptionData(string text) { this.text = text; }
        }

        int _value;
        public Text captionText;
        public List<OptionData> options = new List<OptionData>();
        public UnityEvent<int> onValueChanged = new UnityEvent<int>();

        /// <summary>A new value within the options shows its text in the caption and calls the listeners.</summary>
        public int value
        {
            get { return _value; }
            set
            {
                // An out-of-range value is ignored in this stub, while Unity's Dropdown clamps it
                // into the range of the options.
                if (value == _value || value < 0 || value >= options.Count) return;
                SetValueWithoutNotify(value);
                onValueChanged.Invoke(value);
            }
        }

        public void SetValueWithoutNotify(int input)
        {
            _value = input;
            if (captionText != null) captionText.text = options.Count > _value ? options[_value].text : "";
        }

        public void ClearOptions()
        {
            options.Clear();
            SetValueWithoutNotify(0);
        }

        public void AddOptions(List<string> texts)
        {
            options.AddRange(texts.Select(t => new OptionData(t)));
            SetValueWithoutNotify(_value);
        }
    }

    public class LayoutElement : Behaviour
    {
        public float preferredHeight;
    }

    public abstract class LayoutGroup : Behaviour { }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
}
