/*
 * Checks how the bridge starts: each part is logged once as on or off, the config is written with
 * every switch true and both sliders at their defaults, and the settings rows are bound to those
 * entries. Several tests read the output of the "off" run in a separate process, shared through
 * one Lazy value. The settings test puts the entries back to their defaults before it ends.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using LanlaNia.Components;
using LanlaNia.PovSkills;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Xunit;

namespace PovSkills.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Lazy, so the isolated "off" run happens only once and its output serves each test that
        /// reads it.
        /// </summary>
        static readonly Lazy<string> OffRun = new Lazy<string>(() => Isolated.Run("off"));

        public StartTests() => Host.Start();

        /// <summary>
        /// The display names of the boolean entries in Plugin.Options, which are the part switches;
        /// the non-boolean entries are the sliders.
        /// </summary>
        static string[] Switches => Plugin.Options.Where(o => o.Key.SettingType == typeof(bool)).Select(o => o.Value).ToArray();

        [Fact]
        public void Start_logs_each_part_and_writes_every_switch_and_slider()
        {
            Assert.NotEmpty(Switches);
            foreach (string part in Switches)
                Assert.Single(Host.Log, l => l.EndsWith("] " + part + ": on") || l.Contains("] " + part + ": off ("));
            string cfg = File.ReadAllText(Host.ConfigFile);
            Assert.Contains("[Parts]", cfg);
            foreach (var o in Plugin.Options.Where(o => o.Key.SettingType == typeof(bool)))
                Assert.Contains(o.Key.Definition.Key + " = true", cfg);
            Assert.Contains("[Tooltips]", cfg);
            // Written defaults: ShowDelay 0.03 and StationRange 35.
            Assert.Contains("ShowDelay = 0.03", cfg);
            Assert.Contains("[QuickStack]", cfg);
            Assert.Contains("StationRange = 35", cfg);
        }

        [Fact]
        public void A_switched_off_part_is_not_patched_and_the_sliders_keep_their_range()
        {
            string run = OffRun.Value;
            Assert.Contains("[Info:SeneaL PoV Bridge] tooltip show delay: off (switched off in the config)", run);
            // The off run wrote ShowDelay 0.5 and StationRange 50, which come back as 0.12 and 35.
            // Tooltip.Tick carries no prefix.
            Assert.Contains("Tick prefixes: 0", run);
            Assert.Contains("ShowDelay read as 0.12", run);
            Assert.Contains("StationRange read as 35", run);
        }

        [Fact]
        public void A_part_whose_lookup_misses_is_off_and_the_parts_after_it_run()
        {
            string run = OffRun.Value;
            // The empty OldBeyond plug-in lacks the rift hud type, so that part is logged off as
            // an error naming the type. The parts set up after it still log on.
            Assert.Contains("[Error:SeneaL PoV Bridge] Beyond's rift warm-up text: off (type Beyond.Plugin.Runtime.RiftLoadingHud)", run);
            Assert.Contains("[Info:SeneaL PoV Bridge] PoV station quick stack: on", run);
            Assert.Contains("[Info:SeneaL PoV Bridge] options in SeneaL UI's settings: on", run);
        }

        [Fact]
        public void TooltipDelay_shows_the_tip_after_ShowDelay_and_SeneaLs_wait_when_off()
        {
            TooltipDelay.Delay.Value = 0.03f;
            Assert.InRange(Host.TooltipWait(), 0.025f, 0.045f);
            // Substring(14) skips "tooltip after ". With the delay part off, the wait must fall
            // between 0.115 and 0.135 seconds.
            string off = OffRun.Value.Split('\n').First(l => l.StartsWith("tooltip after "));
            Assert.InRange(float.Parse(off.Substring(14), System.Globalization.CultureInfo.InvariantCulture), 0.115f, 0.135f);
        }

        [Fact]
        public void SettingsRows_lists_the_switches_and_sliders_under_their_titles()
        {
            SettingsWindow.Open();
            Transform mods = SettingsWindow.Root.Find("Mods");
            Transform parts = mods.Find("synedor.lanlania.povskills.parts"), sliders = mods.Find("synedor.lanlania.povskills");
            Assert.Equal("SeneaL PoV Bridge parts · after a restart", parts.Find("title").GetComponent<TextMeshProUGUI>().text);
            Assert.Equal("SeneaL PoV Bridge", sliders.Find("title").GetComponent<TextMeshProUGUI>().text);
            Assert.Equal("Tooltip show delay", parts.Find("TooltipDelay/label").GetComponent<TextMeshProUGUI>().text);
            Assert.Equal("Tooltip show delay (seconds)", sliders.Find("ShowDelay/label").GetComponent<TextMeshProUGUI>().text);
            // One child per switch, plus the title.
            Assert.Equal(Switches.Length + 1, parts.childCount);

            var entry = (ConfigEntry<bool>)Plugin.Options.First(o => o.Key.Definition.Key == "SettingsRows").Key;
            // Turning the toggle off updates the entry and the config file at once. The entry is
            // then set back to true, and StationRange back to 35, so later tests see the defaults.
            parts.Find("SettingsRows/control").GetComponent<Toggle>().isOn = false;
            Assert.False(entry.Value);
            Assert.Contains("SettingsRows = false", File.ReadAllText(Host.ConfigFile));
            entry.Value = true;
            sliders.Find("StationRange/control").GetComponent<Slider>().value = 20f;
            Assert.Equal(20f, QuickStackStations.Range.Value);
            QuickStackStations.Range.Value = 35f;
            SettingsWindow.Close();
        }
    }
}
