/*
 * Publishes registered settings to an optional external settings panel, reached only through
 * reflection. TryRegister resolves the panel's API and handle types and five methods by exact
 * signature, and stops quietly if any is missing. It buckets SettingsRegistry descriptors into
 * tabs and groups, sorts them, then registers tab, group and control in that order. Each call
 * needs the handle returned by the one before. Every control is wired to a Binding whose delegates
 * read and write the descriptor's config entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using DSP_Speed_and_Consumption_Tweaks.Settings;

namespace DSP_Speed_and_Consumption_Tweaks.Integration
{
    // Optional registration in DSP_mod_settings' panel, bound by name through
    // reflection so the dependency stays optional; registration no-ops when it
    // is absent.
    internal static class ModSettingsBridge
    {
        /// <summary>
        /// Curated tab order: a title matching an entry exactly takes that entry's index as its
        /// order, e.g. Warp gets 2; unlisted titles sort after all of these.
        /// </summary>
        private static readonly string[] TabTitles = { "Land", "Cruise", "Warp", "Dyson Sphere", "Stars", "Drones", "Ships", "Dark Fog", "Debug" };

        /// <summary>
        /// Assembly-qualified, so Type.GetType looks in that assembly and, with throwOnError false,
        /// returns null when the type cannot be found.
        /// </summary>
        private const string ApiTypeName = "DSP_Mod_Settings.ModSettingsApi, DSP_mod_settings";
        private const string TabHandleTypeName = "DSP_Mod_Settings.TabHandle";
        private const string GroupHandleTypeName = "DSP_Mod_Settings.GroupHandle";
        private const string SourceTag = "modsettings";
        private const string OnText = "On";
        private const string OffText = "Off";
        /// <summary>
        /// An unlisted tab's order is this base plus its lowest ControlOrder, which keeps it after
        /// the curated indexes 0 to 8 while control orders are not negative.
        /// </summary>
        private const int UnknownTabOrderBase = 1000;

        /// <summary>
        /// Collects one tab's groups; they keep first-seen order until OrderTabs sorts them.
        /// </summary>
        private sealed class TabBucket
        {
            public string Title;
            public List<GroupBucket> Groups = new List<GroupBucket>();
        }

        private sealed class GroupBucket
        {
            public string Title;
            public List<SettingDescriptor> Items = new List<SettingDescriptor>();
        }

        /// <summary>
        /// Exact parameter lists used to pick each panel method; the types must match one for one,
        /// or ResolveMethod returns null.
        /// </summary>
        private static readonly Type[] RegisterTabParams = { typeof(string), typeof(string), typeof(int) };
        private static readonly Type[] GroupParams = { typeof(string), typeof(int) };
        private static readonly Type[] FloatRangeParams = { typeof(string), typeof(Func<float>), typeof(Action<float>), typeof(float), typeof(float) };
        private static readonly Type[] FloatParams = { typeof(string), typeof(Func<float>), typeof(Action<float>) };
        private static readonly Type[] SelectionParams = { typeof(string), typeof(Func<string>), typeof(Action<string>), typeof(string[]) };

        /// <summary>
        /// Returns after a debug log whenever the panel or a needed type or method is absent;
        /// unexpected exceptions are logged as errors and not rethrown.
        /// </summary>
        public static void TryRegister()
        {
            try
            {
                Type apiType = Type.GetType(ApiTypeName, false);
                if (apiType == null)
                {
                    DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogDebug("[SCT] DSP_mod_settings API not detected");
                    return;
                }

                Type tabHandleType = apiType.Assembly.GetType(TabHandleTypeName, false);
                if (tabHandleType == null)
                {
                    DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogDebug("[SCT] DSP_mod_settings type missing: " + TabHandleTypeName);
                    return;
                }

                Type groupHandleType = apiType.Assembly.GetType(GroupHandleTypeName, false);
                if (groupHandleType == null)
                {
                    DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogDebug("[SCT] DSP_mod_settings type missing: " + GroupHandleTypeName);
                    return;
                }

                MethodInfo registerTab = ResolveMethod(apiType, "RegisterTab", BindingFlags.Static | BindingFlags.Public, RegisterTabParams);
                MethodInfo group = ResolveMethod(tabHandleType, "Group", BindingFlags.Instance | BindingFlags.Public, GroupParams);
                MethodInfo floatRange = ResolveMethod(groupHandleType, "FloatRange", BindingFlags.Instance | BindingFlags.Public, FloatRangeParams);
                MethodInfo floatMethod = ResolveMethod(groupHandleType, "Float", BindingFlags.Instance | BindingFlags.Public, FloatParams);
                MethodInfo selection = ResolveMethod(groupHandleType, "Selection", BindingFlags.Instance | BindingFlags.Public, SelectionParams);
                // All five members are required, and a missing one ends the call before any tab is
                // registered, so the panel never gets a partial layout.
                if (registerTab == null || group == null || floatRange == null || floatMethod == null || selection == null)
                {
                    return;
                }

                IReadOnlyList<SettingDescriptor> all = SettingsRegistry.All;
                if (all == null || all.Count == 0)
                {
                    DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogDebug("[SCT] registry empty; nothing to register in DSP_mod_settings");
                    return;
                }

                List<TabBucket> tabs = new List<TabBucket>();
                for (int i = 0; i < all.Count; i++)
                {
                    SettingDescriptor d = all[i];
                    // Descriptors that are null, marked Unsupported, or missing either label are
                    // left out of the panel.
                    if (d == null || d.Kind == SettingDescriptor.ControlKind.Unsupported ||
                        string.IsNullOrWhiteSpace(d.TabGroupLabel) || string.IsNullOrWhiteSpace(d.TabLabel))
                    {
                        continue;
                    }

                    // Labels are trimmed before bucketing, so " Warp" and "Warp" share one tab and
                    // both match the curated title.
                    string tab = d.TabGroupLabel.Trim();
                    string groupTitle = d.TabLabel.Trim();
                    // TabGroupLabel picks the tab and TabLabel the group inside it; descriptors
                    // sharing both labels collect in one bucket.
                    GroupBucket bucket = FindOrAddGroup(FindOrAddTab(tabs, tab), groupTitle);
                    bucket.Items.Add(d);
                }

                // Sorting runs before any registration, so both the call order and the order
                // values passed below follow the sorted layout.
                OrderTabs(tabs);

                int registered = 0;
                int tabCount = 0;
                for (int i = 0; i < tabs.Count; i++)
                {
                    TabBucket tabBucket = tabs[i];
                    int curated = CuratedIndex(tabBucket.Title);
                    // Example: the curated Cruise tab gets order 1, and an unlisted tab whose
                    // lowest ControlOrder is 7 gets 1007.
                    int order = curated >= 0 ? curated : UnknownTabOrderBase + TabMinOrder(tabBucket);
                    object handle = registerTab.Invoke(null, new object[]
                    {
                        ManifesteInfos.GUID, tabBucket.Title, order
                    });
                    // A null tab handle skips the tab and all its groups, and the tab is not
                    // counted.
                    if (handle == null)
                    {
                        continue;
                    }

                    tabCount++;
                    for (int g = 0; g < tabBucket.Groups.Count; g++)
                    {
                        GroupBucket groupBucket = tabBucket.Groups[g];
                        // A group's order is its lowest ControlOrder; a null handle skips only
                        // this group.
                        object groupHandle = group.Invoke(handle, new object[] { groupBucket.Title, MinOrder(groupBucket.Items) });
                        if (groupHandle == null)
                        {
                            continue;
                        }

                        for (int j = 0; j < groupBucket.Items.Count; j++)
                        {
                            SettingDescriptor d = groupBucket.Items[j];
                            // Each control has its own try, so one failing descriptor is logged
                            // and skipped while the others still register.
                            try
                            {
                                Binding binding = new Binding(d);
                                if (d.Kind == SettingDescriptor.ControlKind.Slider)
                                {
                                    // A range control needs both editor bounds; if either is
                                    // missing, the plain float control is used. Bounds convert
                                    // with the invariant culture, so a string bound such as "0.5"
                                    // parses the same on every locale.
                                    if (d.EditorMin != null && d.EditorMax != null)
                                    {
                                        floatRange.Invoke(groupHandle, new object[]
                                        {
                                            d.DisplayLabel,
                                            CreateBoundDelegate<Func<float>>(binding, "GetNumber"),
                                            CreateBoundDelegate<Action<float>>(binding, "SetNumber"),
                                            Convert.ToSingle(d.EditorMin, CultureInfo.InvariantCulture),
                                            Convert.ToSingle(d.EditorMax, CultureInfo.InvariantCulture)
                                        });
                                    }
                                    else
                                    {
                                        floatMethod.Invoke(groupHandle, new object[]
                                        {
                                            d.DisplayLabel,
                                            CreateBoundDelegate<Func<float>>(binding, "GetNumber"),
                                            CreateBoundDelegate<Action<float>>(binding, "SetNumber")
                                        });
                                    }
                                }
                                else if (d.Kind == SettingDescriptor.ControlKind.Checkbox)
                                {
                                    // Checkbox settings appear as a two-option selection, Off then
                                    // On, which Binding maps to false and true.
                                    selection.Invoke(groupHandle, new object[]
                                    {
                                        d.DisplayLabel,
                                        CreateBoundDelegate<Func<string>>(binding, "GetSelection"),
                                        CreateBoundDelegate<Action<string>>(binding, "SetSelection"),
                                        new string[] { OffText, OnText }
                                    });
                                }
                                registered++;
                            }
                            catch (Exception ex)
                            {
                                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogDebug("[SCT] skipped " + d.LogName + ": " + ex.Message);
                            }
                        }
                    }
                }

                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogInfo("[SCT] registered " + registered + " settings in DSP_mod_settings across " + tabCount + " tabs");
            }
            catch (Exception ex)
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogError(ex.ToString());
            }
        }

        private static MethodInfo ResolveMethod(Type type, string name, BindingFlags flags, Type[] parameterTypes)
        {
            // Matches on name, binding flags and the exact parameter types, using the default
            // binder.
            MethodInfo member = type.GetMethod(name, flags, null, parameterTypes, null);
            if (member == null)
            {
                DSP_Speed_and_Consumption_Tweaks_Plugin.Log.LogDebug("[SCT] DSP_mod_settings member missing: " + name);
            }
            return member;
        }

        private static TDelegate CreateBoundDelegate<TDelegate>(Binding target, string methodName) where TDelegate : class
        {
            // Finds the public instance method on Binding by name and closes a delegate over this
            // one instance. Delegate.CreateDelegate throws if the signature does not fit
            // TDelegate, and the per-item catch then skips that setting.
            MethodInfo method = typeof(Binding).GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public);
            if (method == null)
            {
                return null;
            }
            return Delegate.CreateDelegate(typeof(TDelegate), target, method) as TDelegate;
        }

        /// <summary>
        /// Linear search with an ordinal, case-sensitive title match; a new title is appended, so
        /// tabs stay in first-seen order until sorted.
        /// </summary>
        private static TabBucket FindOrAddTab(List<TabBucket> tabs, string title)
        {
            for (int i = 0; i < tabs.Count; i++)
            {
                if (string.Equals(tabs[i].Title, title, StringComparison.Ordinal))
                {
                    return tabs[i];
                }
            }

            TabBucket bucket = new TabBucket();
            bucket.Title = title;
            tabs.Add(bucket);
            return bucket;
        }

        /// <summary>
        /// Uses the same find-or-append rule as FindOrAddTab, applied to one tab's groups.
        /// </summary>
        private static GroupBucket FindOrAddGroup(TabBucket tab, string title)
        {
            for (int i = 0; i < tab.Groups.Count; i++)
            {
                if (string.Equals(tab.Groups[i].Title, title, StringComparison.Ordinal))
                {
                    return tab.Groups[i];
                }
            }

            GroupBucket bucket = new GroupBucket();
            bucket.Title = title;
            tab.Groups.Add(bucket);
            return bucket;
        }

        private static void OrderTabs(List<TabBucket> tabs)
        {
            for (int t = 0; t < tabs.Count; t++)
            {
                List<GroupBucket> groups = tabs[t].Groups;
                // Groups sort by lowest ControlOrder, with ties broken by ordinal title; e.g.
                // groups with minima 10 and 3 come out 3 then 10.
                groups.Sort(delegate(GroupBucket a, GroupBucket b)
                {
                    int order = MinOrder(a.Items).CompareTo(MinOrder(b.Items));
                    if (order != 0)
                    {
                        return order;
                    }
                    return string.CompareOrdinal(a.Title, b.Title);
                });
                for (int g = 0; g < groups.Count; g++)
                {
                    // Items sort by ControlOrder, then by ordinal Key, which gives a fixed order
                    // when ControlOrder values are equal.
                    groups[g].Items.Sort(delegate(SettingDescriptor a, SettingDescriptor b)
                    {
                        int order = a.ControlOrder.CompareTo(b.ControlOrder);
                        if (order != 0)
                        {
                            return order;
                        }
                        return string.CompareOrdinal(a.Key, b.Key);
                    });
                }
            }

            // Tabs sort by curated index, and any curated tab comes before any unlisted one.
            // Unlisted tabs then sort by lowest ControlOrder and finally by ordinal title.
            tabs.Sort(delegate(TabBucket a, TabBucket b)
            {
                int curatedA = CuratedIndex(a.Title);
                int curatedB = CuratedIndex(b.Title);
                if (curatedA >= 0 && curatedB >= 0 && curatedA != curatedB)
                {
                    // Both indexes fall within 0 to 8, so their difference gives the sign
                    // directly.
                    return curatedA - curatedB;
                }
                if (curatedA >= 0 && curatedB < 0)
                {
                    return -1;
                }
                if (curatedA < 0 && curatedB >= 0)
                {
                    return 1;
                }
                int order = TabMinOrder(a).CompareTo(TabMinOrder(b));
                if (order != 0)
                {
                    return order;
                }
                return string.CompareOrdinal(a.Title, b.Title);
            });
        }

        /// <summary>
        /// Returns the title's position in TabTitles by exact ordinal match, or -1 when the title
        /// is not listed.
        /// </summary>
        private static int CuratedIndex(string title)
        {
            for (int i = 0; i < TabTitles.Length; i++)
            {
                if (string.Equals(TabTitles[i], title, StringComparison.Ordinal))
                {
                    return i;
                }
            }
            return -1;
        }

        private static int MinOrder(List<SettingDescriptor> items)
        {
            // Starting at int.MaxValue means an empty list reports int.MaxValue and sorts after
            // any real order.
            int min = int.MaxValue;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].ControlOrder < min)
                {
                    min = items[i].ControlOrder;
                }
            }
            return min;
        }

        private static int TabMinOrder(TabBucket tab)
        {
            // Lowest ControlOrder across all of the tab's groups, or int.MaxValue when it has
            // none.
            int min = int.MaxValue;
            for (int i = 0; i < tab.Groups.Count; i++)
            {
                int groupMin = MinOrder(tab.Groups[i].Items);
                if (groupMin < min)
                {
                    min = groupMin;
                }
            }
            return min;
        }

        // Reads and writes the setting's config entry; SourceTag marks writes made from the
        // external panel. Checkbox values are shown as On/Off selections, all others as floats.
        private sealed class Binding
        {
            private readonly SettingDescriptor _descriptor;

            public Binding(SettingDescriptor descriptor)
            {
                _descriptor = descriptor;
            }

            /// <summary>
            /// Converts whatever the entry holds using the invariant culture; e.g. an int entry
            /// holding 3 returns 3f.
            /// </summary>
            public float GetNumber()
            {
                return Convert.ToSingle(_descriptor.Entry.BoxedValue, CultureInfo.InvariantCulture);
            }

            public void SetNumber(float value)
            {
                // The panel's float is converted back to the descriptor's ValueType before
                // writing; e.g. 2.7f for an int setting becomes 3, since Convert rounds to the
                // nearest whole number.
                Write(Convert.ChangeType(value, _descriptor.ValueType, CultureInfo.InvariantCulture));
            }

            public string GetSelection()
            {
                // Convert.ToBoolean on the stored value picks On for true and Off for false.
                return Convert.ToBoolean(_descriptor.Entry.BoxedValue, CultureInfo.InvariantCulture) ? OnText : OffText;
            }

            public void SetSelection(string value)
            {
                // Only the exact, case-sensitive On text writes true; any other string writes
                // false.
                Write(string.Equals(value, OnText, StringComparison.Ordinal));
            }

            private void Write(object value)
            {
                // The tag is set just before the assignment and cleared in finally, so it is
                // present while the entry's setter runs and is not left set afterwards, even if
                // the setter throws.
                ConfigChangeRouter.PendingSource = SourceTag;
                try
                {
                    _descriptor.Entry.BoxedValue = value;
                }
                finally
                {
                    ConfigChangeRouter.PendingSource = null;
                }
            }
        }
    }
}
