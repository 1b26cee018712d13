/*
 * Stand-in for the UXAssist plug-in's config window (assembly UXAssist, namespace UXAssist.UI), which
 * cannot be had here. It holds only what UxAssistBridge resolves by reflection: the static
 * OnUICreated hook, raised once when CreateInstance makes the window's UI, and the builders AddTabGroup,
 * AddTab, AddText2, both AddButton forms, AddSlider, AddInputField and AddCheckBox. Each builder puts
 * one UnityEngine stand-in control on a new object under the given parent at (x, -y) and wires the
 * given callbacks; a checkbox writes its bool entry and follows the entry's changes. AddSlider gives a
 * MySlider: the Unity slider in its public slider field, its Value, and OnValueChanged raised whenever
 * the slider's value changes.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UXAssist.UI
{
    /// <summary>UXAssist's config window; other plug-ins add their pages from OnUICreated.</summary>
    public class MyConfigWindow : MonoBehaviour
    {
        /// <summary>Raised with the window and its content transform when the window's UI is made.</summary>
        public static Action<MyConfigWindow, RectTransform> OnUICreated;

        /// <summary>Makes the window, then raises OnUICreated for it.</summary>
        public static MyConfigWindow CreateInstance()
        {
            var window = new GameObject("UXAssist Config Window").AddComponent<MyConfigWindow>();
            OnUICreated?.Invoke(window, (RectTransform)window.transform);
            return window;
        }

        /// <summary>A heading in the tab list.</summary>
        public void AddTabGroup(RectTransform parent, string label, string objName) =>
            AddText(Place(objName, parent, 0f, 0f), label, 15);

        /// <summary>A tab; the returned transform is its page, where the tab's controls go.</summary>
        public RectTransform AddTab(RectTransform parent, string label) =>
            (RectTransform)Place(label, parent, 0f, 0f).transform;

        public Text AddText2(float x, float y, RectTransform parent, string label, int fontSize, string objName) =>
            AddText(Place(objName, parent, x, y), label, fontSize);

        public Button AddButton(float x, float y, RectTransform parent, string text, int fontSize, string objName, UnityAction onClick)
        {
            var button = Place(objName, parent, x, y).AddComponent<Button>();
            AddText2(0f, 0f, (RectTransform)button.transform, text, fontSize, "text");
            if (onClick != null) button.onClick.AddListener(onClick);
            return button;
        }

        /// <summary>The same button with a set width.</summary>
        public Button AddButton(float x, float y, float width, RectTransform parent, string text, int fontSize, string objName, UnityAction onClick)
        {
            var button = AddButton(x, y, parent, text, fontSize, objName, onClick);
            ((RectTransform)button.transform).sizeDelta = new Vector2(width, 0f);
            return button;
        }

        /// <summary>A slider from minValue to maxValue starting at value; format and width only size its drawing.</summary>
        public MySlider AddSlider(float x, float y, RectTransform parent, float value, float minValue, float maxValue, string format, float width)
        {
            var go = Place("slider", parent, x, y);
            ((RectTransform)go.transform).sizeDelta = new Vector2(width, 0f);
            var slider = go.AddComponent<Slider>();
            slider.minValue = minValue;
            slider.maxValue = maxValue;
            slider.SetValueWithoutNotify(value);
            var mySlider = go.AddComponent<MySlider>();
            mySlider.slider = slider;
            slider.onValueChanged.AddListener(v => mySlider.RaiseValueChanged());
            return mySlider;
        }

        public InputField AddInputField(float x, float y, RectTransform parent, string text, int fontSize, string objName,
            UnityAction<string> onChanged, UnityAction<string> onEditEnd)
        {
            var field = Place(objName, parent, x, y).AddComponent<InputField>();
            field.textComponent = AddText2(0f, 0f, (RectTransform)field.transform, text, fontSize, "text");
            field.text = text;
            if (onChanged != null) field.onValueChanged.AddListener(onChanged);
            if (onEditEnd != null) field.onEndEdit.AddListener(onEditEnd);
            return field;
        }

        /// <summary>A checkbox bound to config: a click writes config.Value, and a change of the entry moves the box.</summary>
        public Toggle AddCheckBox(float x, float y, RectTransform parent, ConfigEntry<bool> config, string label, int fontSize)
        {
            var toggle = Place("checkbox", parent, x, y).AddComponent<Toggle>();
            AddText2(20f, 0f, (RectTransform)toggle.transform, label, fontSize, "label");
            toggle.SetIsOnWithoutNotify(config.Value);
            toggle.onValueChanged.AddListener(v => config.Value = v);
            config.SettingChanged += (sender, args) => toggle.SetIsOnWithoutNotify(config.Value);
            return toggle;
        }

        private static GameObject Place(string name, RectTransform parent, float x, float y)
        {
            var go = new GameObject(name);
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchoredPosition = new Vector2(x, -y);
            return go;
        }

        private static Text AddText(GameObject go, string label, int fontSize)
        {
            var text = go.AddComponent<Text>();
            text.text = label;
            text.fontSize = fontSize;
            return text;
        }
    }

    /// <summary>UXAssist's slider: the Unity slider and a change event without arguments.</summary>
    public class MySlider : MonoBehaviour
    {
        public Slider slider;

        /// <summary>Raised whenever the slider's value changes, by the user or through Value.</summary>
        public event Action OnValueChanged;

        public float Value
        {
            get => slider.value;
            set => slider.value = value;
        }

        internal void RaiseValueChanged() => OnValueChanged?.Invoke();
    }
}
