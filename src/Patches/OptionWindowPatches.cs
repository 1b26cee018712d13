/*
 * Harmony postfix on UIOptionWindow._OnCreate, which the game runs once when it builds its UI. It
 * adopts the stock theme from the window's "details", adds a tab button to the window's "tab-line"
 * and a hidden page under "details" holding a scroll view, fills the scroll content through
 * SctOptionsPage.Build and sizes it to Build's height, and shows the page when the button is
 * clicked and hides it when a stock tab is clicked. Update keeps the page's controls current through
 * SctOptionsPage.SyncControls.
 */
using System;
using System.Globalization;
using DSP_Speed_and_Consumption_Tweaks.Integration;
using DSP_Speed_and_Consumption_Tweaks.Settings;
using HarmonyLib;
using UnityEngine;

namespace DSP_Speed_and_Consumption_Tweaks.Patches
{
    internal static class OptionWindowPatches
    {
        /// <summary>
        /// The rows reach 864 px (the derived figure starts at 704 and is 160 wide), so the page is
        /// 880 wide. The scroll view starts 8 px down, under a 2 px divider.
        /// </summary>
        private const float PageWidth = 880f;
        private const float PageHeight = 640f;
        private const float ScrollTop = 8f;
        /// <summary>
        /// The button goes after the stock tabs, one 160 px step per tab already on the line: with
        /// two stock tabs it starts at x = 320.
        /// </summary>
        private const float TabStep = 160f;
        private const float TabWidth = 220f;
        private const float TabHeight = 40f;

        [HarmonyPatch(typeof(UIOptionWindow), "_OnCreate")]
        [HarmonyPostfix]
        internal static void Postfix_OnCreate(UIOptionWindow __instance)
        {
            try
            {
                Transform tabLine = __instance.transform.Find("tab-line");
                RectTransform details = __instance.transform.Find("details") as RectTransform;
                if (tabLine == null || details == null)
                {
                    DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogWarning("[SCT] options page: no tab-line or details in the Option Window");
                    return;
                }

                // The theme is adopted before IsReady is read, because reading it loads a built-in
                // font, and AdoptTheme keeps a font already set instead of the stock one.
                UiFactory.AdoptTheme(details);
                if (!UiFactory.IsReady)
                {
                    DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogWarning("[SCT] options page: no font, page not built");
                    return;
                }

                RectTransform page = UiFactory.Panel(details, "SCT page", 0f, 0f, PageWidth, PageHeight, true);
                UiFactory.SolidImage(page, "divider", 0f, 0f, PageWidth, 2f, UiFactory.ButtonActiveColor);
                UiFactory.ScrollView(page, "scroll", 0f, ScrollTop, PageWidth, PageHeight - ScrollTop, out RectTransform content);
                // The content is stretched across the view's width, so only its height is set:
                // everything Build placed, e.g. 9 headers and 39 rows give 9 * 48 + 39 * 40 = 1992.
                float height = SctOptionsPage.Build(content);
                content.sizeDelta = new Vector2(0f, height);

                // The page stays hidden behind the stock pages until its tab is clicked.
                page.gameObject.SetActive(false);
                // The stock tabs already on the line hide it again, so it does not stay over their pages.
                foreach (var stockTab in tabLine.GetComponentsInChildren<UnityEngine.UI.Button>(true))
                    stockTab.onClick.AddListener(() => page.gameObject.SetActive(false));
                UiFactory.Button(tabLine, SettingsRegistry.TitleLabel, tabLine.childCount * TabStep, 0f, TabWidth, TabHeight,
                    () => page.gameObject.SetActive(true));

                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogInfo("[SCT] options page: built, content height " + height.ToString(CultureInfo.InvariantCulture) + " px");
            }
            catch (Exception e)
            {
                // A failure leaves the game's own window working.
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogError("[SCT] options page failed: " + e);
            }
        }
    }
}
