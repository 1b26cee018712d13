/*
 * Stand-in for the game's Option Window (UIOptionWindow and its base ManualBehaviour), which cannot
 * be had outside the game. LoadPrefab plays the part of the window's prefab in the scene: an
 * "Option Window" object holding the window, a "tab-line" with stock tab buttons and a "details"
 * object with one stock page (a label, a slider with a value on its handle, a toggle), so that
 * theme lookups by path find what they find in the game. _Create runs the window's _OnCreate, as the
 * game does once when it builds its UI.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The game's base of hand-driven UI windows: _Create runs the window's _OnCreate.</summary>
public class ManualBehaviour : MonoBehaviour
{
    public void _Create()
    {
        _OnCreate();
    }

    protected virtual void _OnCreate()
    {
    }
}

/// <summary>The game's Option Window.</summary>
public class UIOptionWindow : ManualBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnCreate()
    {
    }

    /// <summary>
    /// Stand-in for the window's prefab: makes "Option Window" under parent with its "tab-line"
    /// (two stock tab buttons) and "details" (one stock page), in the game's dark palette.
    /// </summary>
    public static UIOptionWindow LoadPrefab(Transform parent)
    {
        var window = Child(parent, "Option Window", 0f, 0f, 1200f, 760f);
        window.gameObject.AddComponent<Image>().color = new Color(0.05f, 0.07f, 0.09f, 0.9f);
        var tabLine = Child(window, "tab-line", 0f, 0f, 1200f, 40f);
        for (int i = 0; i < 2; i++)
        {
            var tab = Child(tabLine, "tab-button-" + i, i * 160f, 0f, 150f, 40f);
            tab.gameObject.AddComponent<Image>().color = new Color(0.18f, 0.21f, 0.25f, 1f);
            tab.gameObject.AddComponent<Button>();
        }
        var details = Child(window, "details", 0f, 48f, 1200f, 700f);
        details.gameObject.AddComponent<Image>().color = new Color(0.06f, 0.08f, 0.1f, 0.8f);
        var page = Child(details, "content-1", 0f, 0f, 1200f, 700f);

        var label = Child(page, "label", 0f, 0f, 300f, 30f).gameObject.AddComponent<Text>();
        label.font = new Font { name = "stock-font" };
        label.fontSize = 16;
        label.color = new Color(1f, 1f, 1f, 0.7f);

        var sliderRect = Child(page, "slider", 300f, 10f, 280f, 20f);
        sliderRect.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
        var fill = Child(sliderRect, "Fill", 0f, 0f, 10f, 20f);
        fill.gameObject.AddComponent<Image>().color = new Color(0.3f, 0.6f, 0.9f, 0.6f);
        var handle = Child(sliderRect, "Handle", 0f, 0f, 40f, 20f);
        handle.gameObject.AddComponent<Image>().color = new Color(0.15f, 0.2f, 0.24f, 1f);
        var handleText = Child(handle, "Text", 0f, 0f, 40f, 20f).gameObject.AddComponent<Text>();
        handleText.font = new Font { name = "stock-font-bold" };
        handleText.fontSize = 12;
        handleText.color = new Color(1f, 1f, 1f, 0.6f);
        var slider = sliderRect.gameObject.AddComponent<Slider>();
        slider.fillRect = fill;
        slider.handleRect = handle;

        var box = Child(page, "toggle", 300f, 50f, 20f, 20f);
        var boxImage = box.gameObject.AddComponent<Image>();
        boxImage.color = new Color(1f, 1f, 1f, 0.4f);
        var check = Child(box, "Checkmark", 0f, 0f, 12f, 12f).gameObject.AddComponent<Image>();
        check.color = new Color(0.4f, 0.8f, 1f, 1f);
        var toggle = box.gameObject.AddComponent<Toggle>();
        toggle.targetGraphic = boxImage;
        toggle.graphic = check;

        return window.gameObject.AddComponent<UIOptionWindow>();
    }

    private static RectTransform Child(Transform parent, string name, float x, float y, float width, float height)
    {
        var rect = (RectTransform)new GameObject(name).transform;
        rect.SetParent(parent, false);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }
}
