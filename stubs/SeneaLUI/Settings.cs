// Stand-in for SeneaL UI: the rows other mods add to its Settings window (SeneaL.API.ModSettings),
// and the window's Mods tab, which shows them under each group's title, each row a control bound
// to its config entry (a toggle for a switch, a slider for a number).
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using LanlaNia.Hud;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SeneaL.API
{
    public static class ModSettings
    {
        internal sealed class Row
        {
            internal string Group, Title;
            internal ConfigEntryBase Entry;
            internal Func<string> Label, Tip;
        }

        internal static readonly List<Row> Rows = new List<Row>();

        /// <summary>Adds a row for <paramref name="entry"/> to the group <paramref name="group"/>, titled <paramref name="title"/>.</summary>
        public static void Add(string group, string title, ConfigEntryBase entry, Func<string> label, Func<string> tip)
        {
            Rows.Add(new Row { Group = group, Title = title, Entry = entry, Label = label, Tip = tip });
        }
    }
}

namespace LanlaNia.Components
{
    /// <summary>SeneaL UI's Settings window; only its Mods tab is built here.</summary>
    public static class SettingsWindow
    {
        const float W = 720f, RowH = 32f;
        public static RectTransform Root { get; private set; }

        /// <summary>Opens the window on its Mods tab, built afresh from the rows mods have added.</summary>
        public static void Open()
        {
            Close();
            Root = Ui.TL(HudRoot.Root, "SeneaL Settings", 100f, 60f, W, 900f);
            var tab = Ui.TL(Root, "Mods", 0f, 0f, W, 900f);
            float y = 0f;
            foreach (var group in SeneaL.API.ModSettings.Rows.GroupBy(r => r.Group))
            {
                var box = Ui.TL(tab, group.Key, 0f, y, W, 40f + group.Count() * RowH);
                Ui.Label(box, "title", TextStyles.CardLabel, 0f, 0f, 8f, W, TextAlignmentOptions.TopLeft).text = group.First().Title;
                float rowY = 40f;
                foreach (var row in group)
                {
                    var line = Ui.TL(box, row.Entry.Definition.Key, 0f, rowY, W, RowH);
                    Ui.Label(line, "label", TextStyles.Pickup, 0f, 12f, 6f, W * 0.6f, TextAlignmentOptions.TopLeft).text = row.Label();
                    Control(Ui.TL(line, "control", W * 0.65f, 4f, W * 0.3f, RowH - 8f), row.Entry);
                    rowY += RowH;
                }
                y += rowY;
            }
        }

        public static void Close()
        {
            if (Root) UnityEngine.Object.Destroy(Root.gameObject);
            Root = null;
        }

        static void Control(RectTransform at, ConfigEntryBase entry)
        {
            if (entry.SettingType == typeof(bool))
            {
                var toggle = at.gameObject.AddComponent<Toggle>();
                toggle.SetIsOnWithoutNotify((bool)entry.BoxedValue);
                toggle.onValueChanged.AddListener(v => entry.BoxedValue = v);
                return;
            }
            var slider = at.gameObject.AddComponent<Slider>();
            if (entry.Description.AcceptableValues is AcceptableValueRange<float> range)
            {
                slider.minValue = range.MinValue;
                slider.maxValue = range.MaxValue;
            }
            slider.SetValueWithoutNotify(Convert.ToSingle(entry.BoxedValue));
            slider.onValueChanged.AddListener(v => entry.BoxedValue = Convert.ChangeType(v, entry.SettingType));
        }
    }
}
