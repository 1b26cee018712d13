/*
 * Stand-in for Unity's UI (UnityEngine.UI) and event (UnityEngine.Events) types, for the members the
 * plug-in and the other stand-ins call. Controls keep their values; a slider clamps its value to its
 * range and raises onValueChanged, a toggle raises its event when it changes, an input field raises
 * onEndEdit when the host (or a test) ends an edit, and a button raises onClick when clicked.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>A list of listeners that Invoke calls in the order they were added.</summary>
    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        public void Invoke()
        {
            foreach (var l in _listeners.ToArray()) l();
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (var l in _listeners.ToArray()) l(arg0);
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Text : MaskableGraphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool supportRichText = true;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite;
        public Type type;
    }

    public class RectMask2D : MonoBehaviour
    {
    }

    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        public Graphic targetGraphic;
        public Transition transition = Transition.ColorTint;
        public ColorBlock colors;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        public class SliderEvent : UnityEvent<float> { }

        private float _value;

        public SliderEvent onValueChanged = new SliderEvent();
        public RectTransform fillRect;
        public RectTransform handleRect;
        public Direction direction;
        public float minValue;
        public float maxValue = 1f;
        public bool wholeNumbers;

        /// <summary>Clamped to minValue..maxValue (rounded when wholeNumbers); a change raises onValueChanged.</summary>
        public float value
        {
            get => _value;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool notify)
        {
            float v = input < minValue ? minValue : input > maxValue ? maxValue : input;
            if (wholeNumbers) v = (float)Math.Round(v);
            if (v == _value) return;
            _value = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }

        private bool _isOn;

        public ToggleEvent onValueChanged = new ToggleEvent();
        public Graphic graphic;

        /// <summary>A change raises onValueChanged.</summary>
        public bool isOn
        {
            get => _isOn;
            set
            {
                if (_isOn == value) return;
                _isOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => _isOn = value;
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }

        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        public class SubmitEvent : UnityEvent<string> { }

        public class OnChangeEvent : UnityEvent<string> { }

        private string _text = "";

        public SubmitEvent onEndEdit = new SubmitEvent();
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public Text textComponent;
        public ContentType contentType;
        public LineType lineType;
        public int characterLimit;
        public bool customCaretColor;
        public Color caretColor;

        public string text
        {
            get => _text;
            // Setting text here raises no onValueChanged and does not cut the text to
            // characterLimit, unlike Unity, whose text setter does both.
            set
            {
                _text = value ?? "";
                if (textComponent != null) textComponent.text = _text;
            }
        }
    }

    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        public RectTransform viewport;
        public RectTransform content;
        public bool horizontal = true;
        public bool vertical = true;
        public MovementType movementType;
        public float scrollSensitivity = 1f;
        public bool inertia = true;
    }
}
