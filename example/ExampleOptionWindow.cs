/*
 * The game's Option Window in the example: made from the stand-in prefab and created once, as the
 * game does when it builds its UI, which runs the plug-in's patch that adds its tab and page. During
 * the run a user works the page (Program calls UseOptionsPage after each frame): opens the tab,
 * moves the drone taxi speed slider, types a value, types text that is not a number, then edits the
 * .cfg from outside back to the value it started with and waits until the page's controls follow.
 * The summary counts the page's rows and controls and lists what each step did.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using DSP_Speed_and_Consumption_Tweaks;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    public sealed partial class ExampleGame
    {
        private static UIOptionWindow _optionWindow;

        /// <summary>The setting the user works, by its row label, and its value before the run.</summary>
        private const string TaxiLabel = "Drone taxi speed";
        private double _taxiStart;
        /// <summary>Frame of the outside .cfg edit; the page is watched from then on.</summary>
        private int _outsideEditFrame = -1;
        private readonly List<string> _optionNotes = new List<string>();

        /// <summary>The Option Window, made under "Top Windows" and created on first use only.</summary>
        public static UIOptionWindow OptionWindow
        {
            get
            {
                if (_optionWindow == null)
                {
                    _optionWindow = UIOptionWindow.LoadPrefab(new GameObject("Top Windows").transform);
                    _optionWindow._Create();
                }
                return _optionWindow;
            }
        }

        /// <summary>The plug-in's page under the window's details, or null when none was built.</summary>
        public static RectTransform OptionsPage => (RectTransform)OptionWindow.transform.Find("details/SCT page");

        /// <summary>The scroll content holding the page's headers and rows.</summary>
        public static RectTransform OptionsContent => (RectTransform)OptionsPage?.Find("scroll/viewport/content");

        /// <summary>The plug-in's tab button, the last one on the tab-line.</summary>
        public static Button OptionsTab
        {
            get
            {
                Transform tabLine = OptionWindow.transform.Find("tab-line");
                return tabLine.GetChild(tabLine.childCount - 1).GetComponent<Button>();
            }
        }

        /// <summary>
        /// A numeric row is four objects in a row under the content: its label, slider, number
        /// field and derived figure; this finds them by the label's text.
        /// </summary>
        public static (Slider slider, InputField field, Text derived) OptionsRow(string label)
        {
            Transform content = OptionsContent;
            for (int i = 0; i + 3 < content.childCount; i++)
            {
                var text = content.GetChild(i).GetComponent<Text>();
                if (text != null && text.fontStyle == FontStyle.Normal && text.text == label)
                    return (content.GetChild(i + 1).GetComponent<Slider>(),
                        content.GetChild(i + 2).GetComponent<InputField>(),
                        content.GetChild(i + 3).GetComponent<Text>());
            }
            return (null, null, null);
        }

        /// <summary>One step of the user on the options page, after frame's Update.</summary>
        public void UseOptionsPage(int frame)
        {
            var entry = DSP_Config.Logistic_DRONE_CONFIG.DroneTaxiSpeed;
            var row = frame == 0 ? default : OptionsRow(TaxiLabel);
            switch (frame)
            {
                case 0:
                    _taxiStart = entry.Value;
                    Note("Option Window created, page built: " + (OptionsPage != null));
                    return;
                case 30:
                    OptionsTab.onClick.Invoke();
                    Note("tab clicked, page shown: " + OptionsPage.gameObject.activeSelf);
                    return;
                case 60:
                    row.slider.value = (float)(_taxiStart + 4.0);
                    return;
                case 90:
                    Type(row.field, (_taxiStart + 2.0).ToString(CultureInfo.CurrentCulture));
                    return;
                case 120:
                    Type(row.field, "fast");
                    Note("typed 'fast': setting " + entry.Value + ", field restored to '" + row.field.text + "'");
                    return;
                case 150:
                    // The user edits the .cfg back to the starting value, as an editor would. The
                    // short wait keeps the edit's file stamp apart from the plug-in's last save
                    // (file stamps can be a few milliseconds coarse), so it is seen as newer.
                    Thread.Sleep(50);
                    string path = entry.ConfigFile.ConfigFilePath;
                    string key = Regex.Escape(entry.Definition.Key);
                    File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), "(?m)^" + key + " = .*$",
                        entry.Definition.Key + " = " + _taxiStart.ToString(CultureInfo.InvariantCulture)));
                    _outsideEditFrame = frame;
                    return;
            }
            if (frame == 61) Note("slider moved: setting " + entry.Value + ", field '" + row.field.text + "', derived '" + row.derived.text + "'");
            if (frame == 91) Note("typed value: setting " + entry.Value + ", slider " + row.slider.value + ", derived '" + row.derived.text + "'");
            if (_outsideEditFrame >= 0)
            {
                // The plug-in reloads an outside edit once it has settled (about half a second of
                // real time), so the frames wait a little real time each until the slider follows,
                // for at most 100 frames (2 s).
                if (row.slider.value == (float)_taxiStart)
                {
                    Note("outside .cfg edit: slider " + row.slider.value + ", field '" + row.field.text + "', derived '" + row.derived.text + "' after " + (frame - _outsideEditFrame) + " frames");
                    _outsideEditFrame = -1;
                }
                else if (frame - _outsideEditFrame > 100)
                {
                    Note("outside .cfg edit: the page did not follow");
                    _outsideEditFrame = -1;
                }
                else Thread.Sleep(20);
            }
        }

        /// <summary>Ends an edit of the field with text, as a user pressing Enter does.</summary>
        private static void Type(InputField field, string text)
        {
            field.text = text;
            field.onEndEdit.Invoke(text);
        }

        private void Note(string line) => _optionNotes.Add("  " + line);

        /// <summary>The page's headers, rows and controls, and what each step of the user did.</summary>
        public string OptionWindowSummary()
        {
            var s = new StringBuilder();
            RectTransform content = _optionWindow == null ? null : OptionsContent;
            if (content == null) return "options page: not built" + System.Environment.NewLine;
            var texts = Enumerable.Range(0, content.childCount).Select(i => content.GetChild(i).GetComponent<Text>()).Where(t => t != null).ToList();
            s.AppendLine("options page: " + texts.Count(t => t.fontStyle == FontStyle.Bold) + " headers, "
                + content.GetComponentsInChildren<Slider>(true).Length + " sliders, "
                + content.GetComponentsInChildren<InputField>(true).Length + " number fields, "
                + content.GetComponentsInChildren<Toggle>(true).Length + " toggles, content "
                + content.sizeDelta.y + " px");
            foreach (var line in _optionNotes) s.AppendLine(line);
            return s.ToString();
        }
    }
}
