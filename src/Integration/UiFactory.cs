/*
 * Builds the settings page's controls in code (panels, labels, slider rows with a value on the
 * handle and a number field, toggles, buttons, a scroll view and plain images) and turns each
 * setting's value into a readable companion figure. AdoptTheme should run against the live option
 * page before controls are built, because every control reads the colour, font and size properties
 * once, when it is created; any trait that was not found falls back to a fixed default. All images
 * tint one shared 1x1 white sprite, so a control's colour alone decides its look. Every element is
 * placed through Rect, which pins it to its parent's top-left corner with y counted downward.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DSP_Speed_and_Consumption_Tweaks.Runtime;
using DSP_Speed_and_Consumption_Tweaks.Settings;
using UnityEngine;
using UnityEngine.UI;

namespace DSP_Speed_and_Consumption_Tweaks.Integration
{
    /// <summary>
    /// All state is static, so a theme adopted once is shared by every page built afterwards in the
    /// same process.
    /// </summary>
    internal static class UiFactory
    {
        // Layout metrics.
        private const float LabelWidth = 300.0f;
        /// <summary>
        /// Slider track width; the number field and the derived label are laid out to the right of
        /// it.
        /// </summary>
        private const float ControlWidth = 280.0f;
        private const float ControlHeight = 20.0f;
        private const float CheckBoxSize = 20.0f;
        private const float HandleWidth = 40.0f;
        private const float InputGap = 12.0f;
        private const float InputWidth = 100.0f;
        private const float InputHeight = 28.0f;
        /// <summary>
        /// Start of the derived label, measured from the row's x: 300 + 280 + 100 + 2 * 12 = 704.
        /// The number field starts at 300 + 280 + 12 = 592 and ends at 692, and one more gap leads
        /// to 704.
        /// </summary>
        private const float DerivedLabelX = LabelWidth + ControlWidth + InputWidth + InputGap * 2.0f;
        private const float DerivedLabelWidth = 160.0f;
        /// <summary>
        /// Public so callers can stack rows and size the scroll content by these heights.
        /// </summary>
        public const float RowHeight = 40.0f;
        public const float ToggleRowHeight = 40.0f;
        public const float HeaderHeight = 40.0f;

        // Visual traits adopted from the live option panel. A trait that was not
        // found stays null and the matching property falls back to its default.
        private static Sprite _white;
        private static Font _font;
        private static Font _fontBold;
        private static Color? _panelTint;
        private static Color? _buttonTint;
        private static Color? _trackTint;
        private static Color? _fillTint;
        private static Color? _handleTint;
        private static Color? _toggleTint;
        private static Color? _checkTint;
        private static Color? _labelTint;
        private static Color? _handleTextTint;
        /// <summary>
        /// Zero means no stock size was found, and FontSize then returns 18.
        /// </summary>
        private static int _fontSize;
        private static int _handleTextSize;

        public static Color PanelColor => _panelTint ?? new Color(0.07f, 0.09f, 0.11f, 0.75f);
        public static Color TrackColor => _trackTint ?? new Color(0f, 0f, 0f, 0.43f);
        public static Color FillColor => _fillTint ?? new Color(0f, 0f, 0f, 0.43f);
        public static Color HandleColor => _handleTint ?? new Color(0.13f, 0.18f, 0.21f, 1f);
        public static Color TextColor => _labelTint ?? new Color(1f, 1f, 1f, 0.78f);
        /// <summary>
        /// Dims only the RGB channels by 0.72 and keeps alpha, so the default white text becomes
        /// 0.72 grey at 0.78 alpha.
        /// </summary>
        public static Color MutedColor => new Color(TextColor.r * 0.72f, TextColor.g * 0.72f, TextColor.b * 0.72f, TextColor.a);
        public static Color HandleTextColor => _handleTextTint ?? new Color(1f, 1f, 1f, 0.62f);
        public static Color ButtonColor => _buttonTint ?? new Color(0.20f, 0.22f, 0.26f, 1f);
        /// <summary>
        /// Brightens each channel by 1.45, clamped at 1. With the default colour, 0.20, 0.22 and
        /// 0.26 become about 0.29, 0.32 and 0.38.
        /// </summary>
        public static Color ButtonActiveColor => new Color(Math.Min(1f, ButtonColor.r * 1.45f), Math.Min(1f, ButtonColor.g * 1.45f), Math.Min(1f, ButtonColor.b * 1.45f), ButtonColor.a);
        public static Color ToggleColor => _toggleTint ?? new Color(1f, 1f, 1f, 0.45f);
        public static Color CheckColor => _checkTint ?? new Color(1f, 1f, 1f, 1f);
        public static int FontSize => _fontSize > 0 ? _fontSize : 18;
        public static int HandleTextSize => _handleTextSize > 0 ? _handleTextSize : 13;
        /// <summary>
        /// Reading this creates the shared sprite and may load a built-in font as a side effect. It
        /// is false only when no adopted or built-in font could be had.
        /// </summary>
        public static bool IsReady => White != null && Font != null;

        /// <summary>
        /// Created lazily and reused by every image. Unity compares a destroyed object as equal to
        /// null, so a destroyed sprite is rebuilt on the next read.
        /// </summary>
        private static Sprite White
        {
            get
            {
                if (_white == null)
                {
                    var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                    texture.SetPixel(0, 0, Color.white);
                    texture.Apply();
                    _white = Sprite.Create(texture, new Rect(0.0f, 0.0f, 1.0f, 1.0f), new Vector2(0.5f, 0.5f));
                }

                return _white;
            }
        }

        private static Font Font
        {
            get
            {
                // When AdoptTheme has already set the stock font, the built-in font is never
                // loaded.
                if (_font == null) _font = LoadBuiltinFont();
                return _font;
            }
        }

        /// <summary>
        /// Falls back to the regular font when no text was found inside the stock slider handle.
        /// </summary>
        private static Font BoldFont => _fontBold != null ? _fontBold : Font;

        // Promotes the stock font and palette from the live page. Each facet is
        // adopted independently; a facet we cannot find simply stays unresolved
        // and the render falls back to its default.
        public static void AdoptTheme(RectTransform page)
        {
            // A null page leaves every adopted trait as it was.
            if (page == null) return;
            Transform[] roots = BuildRoots(page);

            // The page is searched before the scene objects, so a label on the page itself wins.
            Text label = FindIn<Text>(roots);
            if (label != null)
            {
                // An existing font is kept, including a built-in font loaded by an earlier read of
                // Font. The label tint and size below are overwritten on every call.
                if (_font == null) _font = label.font;
                _labelTint = label.color;
                if (label.fontSize > 0) _fontSize = label.fontSize;
            }

            Slider slider = FindIn<Slider>(roots);
            if (slider != null)
            {
                // The first Image in the slider's subtree, which may sit on the slider's own
                // object, supplies the track tint.
                Adopt(slider.GetComponentInChildren<Image>(true), ref _trackTint);
                if (slider.fillRect != null) Adopt(slider.fillRect.GetComponentInChildren<Image>(true), ref _fillTint);
                if (slider.handleRect != null)
                {
                    Adopt(slider.handleRect.GetComponentInChildren<Image>(true), ref _handleTint);
                    // The text inside the stock handle supplies the handle value's look.
                    Text handleText = slider.handleRect.GetComponentInChildren<Text>(true);
                    if (handleText != null)
                    {
                        _handleTextTint = handleText.color;
                        // Assigned even when the handle text has no font; BoldFont then falls back
                        // to the regular font.
                        _fontBold = handleText.font;
                        if (handleText.fontSize > 0) _handleTextSize = handleText.fontSize;
                    }
                }
            }

            Toggle toggle = FindIn<Toggle>(roots);
            if (toggle != null)
            {
                // The casts yield null for a graphic that is not an Image, and Adopt ignores null.
                Adopt(toggle.targetGraphic as Image, ref _toggleTint);
                Adopt(toggle.graphic as Image, ref _checkTint);
            }

            // The paths are tried in order and the first active match is used.
            GameObject tabLine = FindObject(
                "Top Windows/Option Window/tab-line",
                "Option Window/tab-line");
            if (tabLine != null) Adopt(tabLine.GetComponentInChildren<Image>(true), ref _buttonTint);

            GameObject details = FindObject(
                "Top Windows/Option Window/details",
                "Option Window/details");
            if (details != null)
            {
                // Both lines write the same tint, so the first Image found in the subtree (the
                // details object's own Image, if it has one) decides the colour.
                Adopt(details.GetComponent<Image>(), ref _panelTint);
                Adopt(details.GetComponentInChildren<Image>(true), ref _panelTint);
            }

            // The whole window's image is used only when the details object gave no panel tint.
            if (_panelTint == null)
            {
                GameObject window = FindObject(
                    "Top Windows/Option Window",
                    "Option Window");
                if (window != null) Adopt(window.GetComponent<Image>(), ref _panelTint);
            }

            // Logs which traits were resolved, so a missing one shows up as false and the default
            // is known to be in use.
            DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogInfo(
                "[SCT] options theme: font=" + (_font != null) +
                " bold=" + (_fontBold != null) +
                " panel=" + _panelTint.HasValue +
                " button=" + _buttonTint.HasValue +
                " track=" + _trackTint.HasValue +
                " fill=" + _fillTint.HasValue +
                " handle=" + _handleTint.HasValue +
                " handleText=" + _handleTextTint.HasValue +
                " toggle=" + _toggleTint.HasValue +
                " labelSize=" + FontSize.ToString(CultureInfo.InvariantCulture) +
                " handleSize=" + HandleTextSize.ToString(CultureInfo.InvariantCulture));
        }

        // Adopts only the stock font.
        public static void AdoptFontFrom(RectTransform page)
        {
            // Does nothing once any font is set, and searches only the page's own subtree, not the
            // scene paths AdoptTheme also uses.
            if (_font != null || page == null) return;
            Text label = page.GetComponentInChildren<Text>(true);
            if (label != null) _font = label.font;
        }

        public static RectTransform Panel(Transform parent, string name, float x, float y, float width, float height, bool background = false)
        {
            var rect = Rect(parent, name, x, y, width, height);
            // The background ignores raycasts, so clicks pass through to controls underneath.
            if (background)
            {
                Image image = rect.gameObject.AddComponent<Image>();
                ApplySprite(image, PanelColor);
                image.raycastTarget = false;
            }
            return rect;
        }

        public static Text Label(Transform parent, string text, float x, float y, float width, int size = 0, bool bold = false, Color? color = default(Color?))
        {
            // A size of zero or less means the theme size, 18 by default.
            int resolved = size > 0 ? size : FontSize;
            // The rect is 12 px taller than the font size (30 px for size 18); overflow below
            // keeps longer text from being cut at the width.
            Text label = Rect(parent, "label", x, y, width, resolved + InputGap).gameObject.AddComponent<Text>();
            label.font = bold ? BoldFont : Font;
            label.fontSize = resolved;
            label.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            label.color = color ?? TextColor;
            label.text = text;
            label.alignment = TextAnchor.MiddleLeft;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>
        /// Only the slider receives onChanged. The caller must wire the number field's end-edit and
        /// keep valueText and derivedText current, and derivedText starts empty. With the defaults,
        /// a row at (x, y) puts the label at x, the slider at x + 300, the field at x + 592 and the
        /// derived text at x + 704.
        /// </summary>
        public static Slider SliderRow(
            Transform parent,
            string label,
            float x,
            float y,
            float rowWidth,
            float min,
            float max,
            float value,
            UnityEngine.Events.UnityAction<float> onChanged,
            out Text valueText,
            out InputField input,
            out Text derivedText)
        {
            // The handle shows the current value; the text field to the right edits it.
            Label(parent, label, x, y, LabelWidth - 10.0f);
            // The 10 px offset centres the 20 px track in a 40 px row: (40 - 20) / 2 = 10.
            Slider slider = Slider(parent, "slider", x + LabelWidth, y + 10.0f, ControlWidth, ControlHeight, null);
            // The range is set before the value, because Unity clamps the value to the range that
            // is current when it is assigned.
            slider.minValue = min;
            slider.maxValue = max;
            slider.value = value;
            // The listener is added after the initial value is set, so building the row does not
            // fire onChanged.
            if (onChanged != null) slider.onValueChanged.AddListener(onChanged);
            // This is null only when the slider has no handle rect; sliders built by Slider always
            // have one.
            valueText = HandleText(slider.handleRect, value);
            // The 6 px offset centres the 28 px field in the 40 px row: (40 - 28) / 2 = 6. No
            // end-edit handler is attached here.
            input = NumericField(parent, "input", x + LabelWidth + ControlWidth + InputGap, y + 6.0f, InputWidth, InputHeight, value, null);
            // Two points smaller than the label text, 16 by default.
            derivedText = Label(parent, string.Empty, x + DerivedLabelX, y + 10.0f, DerivedLabelWidth, FontSize - 2);
            return slider;
        }

        public static InputField NumericField(Transform parent, string name, float x, float y, float width, float height, float value, UnityEngine.Events.UnityAction<string> onEndEdit)
        {
            RectTransform rect = Rect(parent, name, x, y, width, height);
            Image image = rect.gameObject.AddComponent<Image>();
            // The field background is a fixed dark colour and does not follow the adopted theme.
            ApplySprite(image, new Color(0.0f, 0.0f, 0.0f, 0.43f));
            image.raycastTarget = true;

            // The text fills the field, inset 8 px on each side.
            RectTransform textRect = Rect(rect, "Text", 0.0f, 0.0f, 0.0f, 0.0f);
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(8.0f, 0.0f);
            textRect.offsetMax = new Vector2(-8.0f, 0.0f);
            Text text = textRect.gameObject.AddComponent<Text>();
            text.font = Font;
            text.fontSize = FontSize - 2;
            text.color = TextColor;
            text.alignment = TextAnchor.MiddleLeft;
            // With rich text off, typed angle brackets show as typed instead of being read as
            // markup.
            text.supportRichText = false;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;

            InputField field = rect.gameObject.AddComponent<InputField>();
            field.textComponent = text;
            // Standard content accepts any characters and a limit of 0 means no limit, so parsing
            // and range checks are left to the caller.
            field.contentType = InputField.ContentType.Standard;
            field.lineType = InputField.LineType.SingleLine;
            field.characterLimit = 0;
            field.customCaretColor = true;
            field.caretColor = TextColor;
            // The text is written in the current culture, so the caller that parses it back must
            // read the same culture.
            field.text = FormatValue(value);
            if (onEndEdit != null) field.onEndEdit.AddListener(onEndEdit);
            return field;
        }

        private static Text HandleText(RectTransform handle, float value)
        {
            if (handle == null) return null;
            // The size given here is replaced at once by anchors that stretch the text over the
            // whole handle.
            RectTransform textRect = Rect(handle, "value", 0.0f, 0.0f, HandleWidth, ControlHeight);
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
            Text text = textRect.gameObject.AddComponent<Text>();
            text.font = BoldFont;
            text.fontSize = HandleTextSize;
            text.color = HandleTextColor;
            text.alignment = TextAnchor.MiddleCenter;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.raycastTarget = false;
            // For example 1 shows as "1.0", 0.5 as "0.5" and 1.23456 as "1.235".
            text.text = FormatValue(value);
            return text;
        }

        // A code-created Slider owns its complete subtree: background, fill and handle.
        public static Slider Slider(Transform parent, string name, float x, float y, float width, float height, UnityEngine.Events.UnityAction<float> onChanged)
        {
            RectTransform slider = Rect(parent, name, x, y, width, height);

            // The track covers the middle half of the slider's height, from 0.25 to 0.75.
            RectTransform background = Rect(slider, "Background", 0.0f, 0.0f, 0.0f, 0.0f);
            background.anchorMin = new Vector2(0.0f, 0.25f);
            background.anchorMax = new Vector2(1.0f, 0.75f);
            background.pivot = new Vector2(0.5f, 0.5f);
            background.anchoredPosition = Vector2.zero;
            background.sizeDelta = Vector2.zero;
            Image backgroundImage = background.gameObject.AddComponent<Image>();
            ApplySprite(backgroundImage, TrackColor);
            backgroundImage.raycastTarget = true;

            RectTransform fillArea = Rect(slider, "Fill Area", 0.0f, 0.0f, 0.0f, 0.0f);
            fillArea.anchorMin = new Vector2(0.0f, 0.25f);
            fillArea.anchorMax = new Vector2(1.0f, 0.75f);
            fillArea.pivot = new Vector2(0.5f, 0.5f);
            // The fill area is 20 px narrower and shifted 5 px left, which leaves a 5 px margin on
            // the left and 15 px on the right.
            fillArea.anchoredPosition = new Vector2(-5.0f, 0.0f);
            fillArea.sizeDelta = new Vector2(-20.0f, 0.0f);

            // The Slider component rewrites the fill anchors from the value, so the 0 to 0.5
            // anchors here are only a starting shape.
            RectTransform fill = Rect(fillArea, "Fill", 0.0f, 0.0f, 10.0f, 0.0f);
            fill.anchorMin = new Vector2(0.0f, 0.0f);
            fill.anchorMax = new Vector2(0.5f, 1.0f);
            fill.pivot = new Vector2(0.5f, 0.5f);
            fill.anchoredPosition = Vector2.zero;
            fill.sizeDelta = new Vector2(10.0f, 0.0f);
            Image fillImage = fill.gameObject.AddComponent<Image>();
            ApplySprite(fillImage, FillColor);
            fillImage.raycastTarget = true;

            RectTransform slideArea = Rect(slider, "Handle Slide Area", 0.0f, 0.0f, 0.0f, 0.0f);
            slideArea.anchorMin = Vector2.zero;
            slideArea.anchorMax = Vector2.one;
            slideArea.pivot = new Vector2(0.5f, 0.5f);
            slideArea.anchoredPosition = Vector2.zero;
            // The slide area is narrowed by the handle width, so the handle's centre travels over
            // width - 40 and the 40 px handle stays within the track (20 px on each side).
            slideArea.sizeDelta = new Vector2(-HandleWidth, 0.0f);

            RectTransform handle = Rect(slideArea, "Handle", 0.0f, 0.0f, HandleWidth, 0.0f);
            handle.anchorMin = new Vector2(0.5f, 0.0f);
            handle.anchorMax = new Vector2(0.5f, 1.0f);
            handle.pivot = new Vector2(0.5f, 0.5f);
            handle.anchoredPosition = Vector2.zero;
            handle.sizeDelta = new Vector2(HandleWidth, 0.0f);
            Image handleImage = handle.gameObject.AddComponent<Image>();
            ApplySprite(handleImage, HandleColor);
            handleImage.raycastTarget = true;

            Slider component = slider.gameObject.AddComponent<Slider>();
            component.fillRect = fill;
            component.handleRect = handle;
            // Drags on the handle go to the slider; with no transition, the handle keeps its
            // colour when hovered or pressed.
            component.targetGraphic = handleImage;
            component.direction = UnityEngine.UI.Slider.Direction.LeftToRight;
            component.transition = Selectable.Transition.None;
            // Fractional values are allowed, so the range set by SliderRow is not rounded.
            component.wholeNumbers = false;
            return component;
        }

        public static Toggle ToggleRow(Transform parent, string label, float x, float y, float rowWidth, bool value, UnityEngine.Events.UnityAction<bool> onChanged)
        {
            Label(parent, label, x, y, LabelWidth - 10.0f);
            // The 20 px box is placed 10 px down, which centres it in a 40 px row.
            RectTransform box = Rect(parent, "CheckBox", x + LabelWidth, y + 10.0f, CheckBoxSize, CheckBoxSize);
            Image boxImage = box.gameObject.AddComponent<Image>();
            ApplySprite(boxImage, ToggleColor);
            boxImage.raycastTarget = true;

            RectTransform checkRect = Rect(box, "Checkmark", 0.0f, 0.0f, 0.0f, 0.0f);
            checkRect.anchorMin = new Vector2(0.5f, 0.5f);
            checkRect.anchorMax = new Vector2(0.5f, 0.5f);
            checkRect.pivot = new Vector2(0.5f, 0.5f);
            checkRect.anchoredPosition = Vector2.zero;
            // The checkmark is a centred 12 px square inside the 20 px box (InputGap is reused as
            // its size).
            checkRect.sizeDelta = new Vector2(InputGap, InputGap);
            Image check = checkRect.gameObject.AddComponent<Image>();
            ApplySprite(check, CheckColor);
            check.raycastTarget = false;

            Toggle toggle = box.gameObject.AddComponent<Toggle>();
            toggle.targetGraphic = boxImage;
            toggle.graphic = check;
            toggle.transition = Selectable.Transition.None;
            // isOn is set before the listener is added, so the initial state does not invoke
            // onChanged.
            toggle.isOn = value;
            if (onChanged != null) toggle.onValueChanged.AddListener(onChanged);
            return toggle;
        }

        public static Button Button(Transform parent, string label, float x, float y, float width, float height, UnityEngine.Events.UnityAction onClick, bool active = false)
        {
            RectTransform rect = Rect(parent, "button", x, y, width, height);
            Image image = rect.gameObject.AddComponent<Image>();
            // The active look is baked into the image colour at creation; changing the active
            // state later means rebuilding the button or recolouring the image.
            ApplySprite(image, active ? ButtonActiveColor : ButtonColor);
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.transition = Selectable.Transition.ColorTint;
            ColorBlock colors = button.colors;
            // The colour-tint transition multiplies the image colour, so white leaves the base
            // colour as it is, 1.15 brightens it on hover and 0.8 darkens it while pressed.
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1.15f, 1.15f, 1.15f, 1.0f);
            colors.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1.0f);
            button.colors = colors;
            // The caption is inset 8 px on both sides and ignores raycasts, so clicks reach the
            // button.
            Label(rect, label, 8.0f, 0.0f, width - 16.0f, FontSize);
            if (onClick != null) button.onClick.AddListener(onClick);
            return button;
        }

        // Viewport, mask and content. The content rect is stretched across the
        // viewport's full width; only its children are hand-anchored per row.
        public static ScrollRect ScrollView(Transform parent, string name, float x, float y, float width, float height, out RectTransform content)
        {
            RectTransform root = Rect(parent, name, x, y, width, height);
            // The viewport stretches over the root, and RectMask2D clips rows that scroll outside
            // it.
            RectTransform viewport = Rect(root, "viewport", 0.0f, 0.0f, width, height);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.pivot = new Vector2(0.0f, 1.0f);
            viewport.offsetMin = Vector2.zero;
            viewport.offsetMax = Vector2.zero;
            viewport.gameObject.AddComponent<RectMask2D>();
            Image viewportImage = viewport.gameObject.AddComponent<Image>();
            viewportImage.sprite = White;
            // The nearly invisible image still counts as a raycast target, so wheel and drag input
            // is caught over empty parts of the viewport.
            viewportImage.color = new Color(0.0f, 0.0f, 0.0f, 0.001f);
            viewportImage.raycastTarget = true;

            content = Rect(viewport, "content", 0.0f, 0.0f, width, height);
            content.anchorMin = new Vector2(0.0f, 1.0f);
            content.anchorMax = new Vector2(1.0f, 1.0f);
            content.pivot = new Vector2(0.0f, 1.0f);
            content.anchoredPosition = Vector2.zero;
            // The content begins as tall as the view; the caller must grow sizeDelta.y to the
            // total height of its rows, or nothing can scroll.
            content.sizeDelta = new Vector2(0.0f, height);

            ScrollRect scrollRect = root.gameObject.AddComponent<ScrollRect>();
            scrollRect.viewport = viewport;
            scrollRect.content = content;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            // Clamped movement stops the content at its ends; 30 sets how far one wheel step
            // moves, and with no inertia the content stops as soon as a drag ends.
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 30.0f;
            scrollRect.inertia = false;
            return scrollRect;
        }

        // A bare, non-raycasting image: the caller positions it freely as a
        // row backdrop, a divider or a type badge.
        public static Image SolidImage(Transform parent, string name, float x, float y, float width, float height, Color color)
        {
            Image image = Rect(parent, name, x, y, width, height).gameObject.AddComponent<Image>();
            ApplySprite(image, color);
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Search roots in priority order: the page first, then whichever option-window objects are
        /// active, skipping any that is the page itself.
        /// </summary>
        private static Transform[] BuildRoots(RectTransform page)
        {
            var roots = new List<Transform>();
            roots.Add(page);
            string[] paths = {
                "Top Windows/Option Window/details",
                "Option Window/details",
                "Top Windows/Option Window",
                "Option Window"
            };
            for (int i = 0; i < paths.Length; i++)
            {
                GameObject found = FindObject(paths[i]);
                if (found != null && found.transform != page) roots.Add(found.transform);
            }
            return roots.ToArray();
        }

        /// <summary>
        /// Returns the first active object found by one of the paths in order, or null.
        /// GameObject.Find does not see inactive objects.
        /// </summary>
        private static GameObject FindObject(params string[] paths)
        {
            for (int i = 0; i < paths.Length; i++)
            {
                GameObject found = GameObject.Find(paths[i]);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Null roots are skipped, inactive children are included, and the first root holding a T
        /// decides the result.
        /// </summary>
        private static T FindIn<T>(Transform[] roots) where T : Component
        {
            for (int i = 0; i < roots.Length; i++)
            {
                if (roots[i] == null) continue;
                T found = roots[i].GetComponentInChildren<T>(true);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// A missing source leaves the tint as it was, so an earlier adopted value survives.
        /// </summary>
        private static void Adopt(Image source, ref Color? tint)
        {
            if (source == null) return;
            tint = source.color;
        }

        /// <summary>
        /// Simple drawing stretches the white pixel over the whole rect, so the colour fills it
        /// evenly.
        /// </summary>
        private static void ApplySprite(Image image, Color color)
        {
            image.sprite = White;
            image.type = Image.Type.Simple;
            image.color = color;
        }

        /// <summary>
        /// Creates a child object; passing false to SetParent keeps the local layout values set
        /// below instead of preserving a world position.
        /// </summary>
        private static RectTransform Rect(Transform parent, string name, float x, float y, float width, float height)
        {
            RectTransform rect = new GameObject(name).AddComponent<RectTransform>();
            rect.SetParent(parent, false);
            // Top-left pivot: anchoredPosition becomes the top-left offset, with y
            // supplied as a positive downward coordinate.
            rect.anchorMin = new Vector2(0.0f, 1.0f);
            rect.anchorMax = new Vector2(0.0f, 1.0f);
            rect.pivot = new Vector2(0.0f, 1.0f);
            // For example x = 300, y = 10 gives (300, -10): 300 px right of and 10 px below the
            // parent's top-left corner.
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        // Human-readable companion values.
        internal static string FormatDerived(SettingDescriptor d)
        {
            try
            {
                switch (d.Derived)
                {
                    case SettingDescriptor.DerivedValue.WalkSpeedMetersPerSecond:
                        // Unlike the other cases, this figure is computed from the game's history
                        // and not from the entry's value.
                        return TweakRuntime.ComputeWalkSpeed(GameMain.history)
                            .ToString("0.0", CultureInfo.InvariantCulture) + " m/s";

                    case SettingDescriptor.DerivedValue.UpgradeMultiplierFactor:
                    {
                        // For example 1.5 gives "x1.5 tech bonus".
                        float factor = Convert.ToSingle(d.Entry.BoxedValue, CultureInfo.InvariantCulture);
                        return "x" + factor.ToString("0.0", CultureInfo.InvariantCulture) + " tech bonus";
                    }

                    // Stock drone: 8 m/s, 12 s docking, 20 kJ/m, an 800 kJ take-off.
                    case SettingDescriptor.DerivedValue.DroneTravelMetersPerSecond:
                    {
                        double factor = Convert.ToDouble(d.Entry.BoxedValue, CultureInfo.InvariantCulture);
                        // The multiplier scales 8 m/s: 1.5 gives "12.0 m/s".
                        return (TweakRuntime.BaseDroneSpeed * factor).ToString("0.0", CultureInfo.InvariantCulture) + " m/s";
                    }
                    case SettingDescriptor.DerivedValue.DroneTaxiDockingSeconds:
                    {
                        double factor = Convert.ToDouble(d.Entry.BoxedValue, CultureInfo.InvariantCulture);
                        // The value divides the 12 s: 2 gives "6.00 s docking".
                        return (12.0 / factor).ToString("0.00", CultureInfo.InvariantCulture) + " s docking";
                    }
                    case SettingDescriptor.DerivedValue.DroneEnergyPerMeterAbsolute:
                    {
                        double factor = Convert.ToDouble(d.Entry.BoxedValue, CultureInfo.InvariantCulture);
                        // The factor scales 20,000 J per metre: 0.5 gives "10000 / m".
                        return (TweakRuntime.BaseDroneEnergyPerMeter * factor).ToString("0", CultureInfo.InvariantCulture) + " / m";
                    }
                    case SettingDescriptor.DerivedValue.DroneTakeOffEnergyAbsolute:
                    {
                        double factor = Convert.ToDouble(d.Entry.BoxedValue, CultureInfo.InvariantCulture);
                        // The factor scales 800,000 J and no unit is appended: 1 gives "800000".
                        return (TweakRuntime.BaseDroneTakeOffEnergy * factor).ToString("0", CultureInfo.InvariantCulture);
                    }

                    // Stock ship cruise is 400 m/s.
                    case SettingDescriptor.DerivedValue.ShipCruiseMetersPerSecond:
                    {
                        double factor = Convert.ToDouble(d.Entry.BoxedValue, CultureInfo.InvariantCulture);
                        // The multiplier scales 400 m/s: 2 gives "800 m/s".
                        return (TweakRuntime.BaseShipCruiseSpeed * factor).ToString("0", CultureInfo.InvariantCulture) + " m/s";
                    }
                    // Stock warp: 400,000 m/s; one AU is 40,000 m.
                    case SettingDescriptor.DerivedValue.ShipWarpMetersPerSecond:
                    {
                        double factor = Convert.ToDouble(d.Entry.BoxedValue, CultureInfo.InvariantCulture);
                        // For example 0.5 gives 200,000 m/s, and 200000 / 40000 = 5, so the text
                        // is "200000 m/s (5 AU/s)". The "0.##" format drops trailing zeros.
                        double warpSpeed = TweakRuntime.BaseShipWarpSpeed * factor;
                        return warpSpeed.ToString("0", CultureInfo.InvariantCulture) + " m/s (" +
                            (warpSpeed / 40000.0).ToString("0.##", CultureInfo.InvariantCulture) + " AU/s)";
                    }
                    case SettingDescriptor.DerivedValue.ShipApproachMetersPerSecond:
                    {
                        double speed = Convert.ToDouble(d.Entry.BoxedValue, CultureInfo.InvariantCulture);
                        // The entry is already in metres per second, so it is shown without
                        // scaling.
                        return speed.ToString("0", CultureInfo.InvariantCulture) + " m/s approach";
                    }
                    // Stock 30 J/m, 200 kJ at max speed, 100 MJ per warp, 6 MJ take-off.
                    case SettingDescriptor.DerivedValue.ShipEnergyPerMeterAbsolute:
                    {
                        double factor = Convert.ToDouble(d.Entry.BoxedValue, CultureInfo.InvariantCulture);
                        // The factor scales 30 J per metre: 2 gives "60 / m".
                        return (TweakRuntime.BaseShipEnergyPerMeter * factor).ToString("0", CultureInfo.InvariantCulture) + " / m";
                    }
                    case SettingDescriptor.DerivedValue.ShipEnergyMaxSpeedAbsolute:
                    {
                        double factor = Convert.ToDouble(d.Entry.BoxedValue, CultureInfo.InvariantCulture);
                        // The factor scales 200,000 J: 0.5 gives "100000 at max speed".
                        return (TweakRuntime.BaseShipEnergyForMaxSpeed * factor).ToString("0", CultureInfo.InvariantCulture) + " at max speed";
                    }
                    case SettingDescriptor.DerivedValue.ShipEnergyWarpAbsolute:
                    {
                        double factor = Convert.ToDouble(d.Entry.BoxedValue, CultureInfo.InvariantCulture);
                        // The factor scales 100,000,000 J: 0.1 gives "10000000 / warp".
                        return (TweakRuntime.BaseShipEnergyPerWarp * factor).ToString("0", CultureInfo.InvariantCulture) + " / warp";
                    }
                    case SettingDescriptor.DerivedValue.ShipEnergyTakeOffAbsolute:
                    {
                        double factor = Convert.ToDouble(d.Entry.BoxedValue, CultureInfo.InvariantCulture);
                        // The factor scales 6,000,000 J and no unit is appended: 1 gives
                        // "6000000".
                        return (TweakRuntime.BaseShipEnergyTakeOff * factor).ToString("0", CultureInfo.InvariantCulture);
                    }
                }
            }
            catch (Exception e)
            {
                // The error is logged and the method falls through to the empty string, so the row
                // shows nothing instead of failing.
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogError(e.ToString());
            }

            return string.Empty;
        }

        private static string FormatValue(float value)
        {
            // Uses the current culture, so the decimal separator may be a comma; the same helper
            // fills handle texts and number fields.
            return value.ToString("0.0##", CultureInfo.CurrentCulture);
        }

        // Built-in runtime font first, then Arial.
        private static Font LoadBuiltinFont()
        {
            string[] names =
            {
                "LegacyRuntime.ttf",
                "Arial.ttf"
            };
            // The names are tried in order. A name that this Unity build lacks may throw, and the
            // empty catch moves on to the next.
            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    Font font = Resources.GetBuiltinResource<Font>(names[i]);
                    if (font != null) return font;
                }
                catch (Exception)
                {
                }
            }
            // When neither font loads, Font stays null, IsReady is false, and the next read of
            // Font tries again.
            return null;
        }
    }
}
