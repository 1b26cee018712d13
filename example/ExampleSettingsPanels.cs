/*
 * The two other plug-ins' settings screens in the example host. Both stand-ins (DSP_mod_settings and
 * UXAssist) are referenced by the example, so they sit beside the plug-in in the host's folder, where
 * the bridges' Type.GetType finds them by assembly name, as BepInEx's loader finds its plug-ins'
 * assemblies. After the plug-in's Start the host raises UXAssist's UI once, which is when the plug-in
 * adds its page; Listing tells what each screen then holds.
 */
using System.Linq;
using System.Text;
using DSP_Mod_Settings;
using UnityEngine;
using UnityEngine.UI;
using UXAssist.UI;

namespace Example
{
    public static class ExampleSettingsPanels
    {
        /// <summary>UXAssist's config window, once RaiseUxAssistUi has made it.</summary>
        public static MyConfigWindow UxAssistWindow { get; private set; }

        /// <summary>Makes UXAssist's config window, which raises its OnUICreated hook.</summary>
        public static void RaiseUxAssistUi() => UxAssistWindow = MyConfigWindow.CreateInstance();

        /// <summary>
        /// DSP_mod_settings' tabs in order with each group's control count, then UXAssist's tabs
        /// with their buttons and panels (rows = sliders and checkboxes, the shown panel marked).
        /// </summary>
        public static string Listing()
        {
            var s = new StringBuilder();
            s.AppendLine("== DSP_mod_settings panel ==");
            foreach (var tab in ModSettingsApi.Tabs)
            {
                s.AppendLine($"  {tab.Title}: " + string.Join(", ", tab.Groups.Select(g => $"{g.Title} ({g.Controls.Count})")));
            }
            s.AppendLine("== UXAssist config window ==");
            var root = UxAssistWindow == null ? null : UxAssistWindow.transform;
            for (int i = 0; root != null && i < root.childCount; i++)
            {
                var tab = root.GetChild(i);
                var buttons = tab.GetComponentsInChildren<Button>(true);
                if (buttons.Length == 0) continue;
                s.AppendLine($"  tab {tab.name}: buttons " + string.Join(", ", buttons.Select(b => b.GetComponentInChildren<Text>(true).text)));
                for (int p = 0; p < tab.childCount; p++)
                {
                    var panel = tab.GetChild(p);
                    if (panel.childCount == 0 || panel.GetComponent<Button>() != null) continue;
                    int rows = panel.GetComponentsInChildren<Slider>(true).Length + panel.GetComponentsInChildren<Toggle>(true).Length;
                    s.AppendLine($"    {panel.name}: rows {rows}" + (panel.gameObject.activeSelf ? " (shown)" : ""));
                }
            }
            return s.ToString();
        }
    }
}
