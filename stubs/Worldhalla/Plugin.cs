// Stand-in for Worldhalla, a mod of world generators: its plug-in, the generators registered with it
// (two of its own), and its New World step on the game's title screen. When the title screen wakes,
// Worldhalla puts its panel into the game's New World panel: the generator choice, the chosen
// generator's description and settings (edited in a settings dialog of its own, checked on Apply),
// and a map preview grown from the seed over a few frames (hidden on request, and shown large in a
// details panel). The name and seed stay in the game's fields; when the game makes the world,
// Worldhalla records it with the generator and settings it is made with.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Worldhalla
{
    [BepInPlugin("dev.gurebu.worldhalla", "Worldhalla", "1.2.0")]
    public class WorldhallaPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            var harmony = new Harmony("dev.gurebu.worldhalla");
            harmony.Patch(AccessTools.Method(typeof(FejdStartup), "Awake"), postfix: new HarmonyMethod(typeof(NewWorld), nameof(NewWorld.Build)));
            harmony.Patch(AccessTools.Method(typeof(FejdStartup), "OnNewWorldDone"), postfix: new HarmonyMethod(typeof(NewWorld), nameof(NewWorld.Record)));
        }
    }

    /// <summary>One setting of a generator: one of its Choices, or else a whole number from Min to Max.</summary>
    public sealed class Setting
    {
        public string Name, Value;
        public string[] Choices;
        public int Min, Max;
    }

    public sealed class Generator
    {
        public string Name, Description;
        public List<Setting> Settings = new List<Setting>();
        public string Summary => string.Join(", ", Settings.Select(s => s.Name + ": " + s.Value));
    }

    public static class Generators
    {
        public static readonly List<Generator> All = new List<Generator>
        {
            new Generator { Name = "Vanilla", Description = "The game's own world, as the game grows it from the seed." },
            new Generator
            {
                Name = "Continents", Description = "A few great landmasses parted by open sea.",
                Settings =
                {
                    new Setting { Name = "Continents", Choices = new[] { "Two", "Three", "Five" }, Value = "Three" },
                    new Setting { Name = "Sea level", Min = 0, Max = 100, Value = "40" }
                }
            }
        };

        public static void Register(Generator generator) => All.Add(generator);
    }

    /// <summary>A world made through Worldhalla.</summary>
    public sealed class MadeWorld
    {
        public string Name, Seed, Generator, Settings;
    }

    /// <summary>Worldhalla's panel in the game's New World panel.</summary>
    public sealed class NewWorld : MonoBehaviour
    {
        const int Size = 64, RowsPerFrame = 8;
        /// <summary>The worlds made through Worldhalla, in order.</summary>
        public static readonly List<MadeWorld> Worlds = new List<MadeWorld>();
        static World _recorded;

        FejdStartup _f;
        TMP_Dropdown _drop;
        TMP_Text _desc, _sum, _tip, _label, _percent, _formTitle, _error;
        Button _edit, _hide, _zoom;
        RawImage _preview, _big;
        Transform _spinner, _rows;
        GameObject _progress, _details, _form;
        Image _fill;
        Texture2D _map;
        Color[] _pixels;
        string _key;
        int _row;
        bool _hidden;

        public Generator Current => Generators.All[_drop.value];

        internal static void Build(FejdStartup __instance) =>
            Node(__instance.m_createWorldPanel.transform, "WorldhallaPanel").gameObject.AddComponent<NewWorld>().Init(__instance);

        /// <summary>The world the game just made, recorded with the generator chosen and its settings.</summary>
        internal static void Record(FejdStartup __instance)
        {
            World world = __instance.m_world;
            if (world == null || world == _recorded) return;
            _recorded = world;
            Generator g = __instance.m_createWorldPanel.GetComponentInChildren<NewWorld>(true).Current;
            Worlds.Add(new MadeWorld { Name = world.m_name, Seed = world.m_seedName, Generator = g.Name, Settings = g.Summary });
        }

        void Init(FejdStartup f)
        {
            _f = f;
            Transform wh = transform, split = wh.parent;
            Text(wh, "topic", "New world");
            Btn(wh, "Cancel", "Back", f.OnNewWorldBack);
            Text(wh, "name", "Name");
            _tip = Text(wh, "name_tip", "A world needs a name.");
            Text(wh, "seed", "Seed");
            Text(wh, "generator", "Generator");
            _drop = Node(wh, "GeneratorDropdown").gameObject.AddComponent<TMP_Dropdown>();
            _drop.options = Generators.All.Select(g => new TMP_Dropdown.OptionData(g.Name)).ToList();
            _desc = Text(wh, "GeneratorDescription", "");
            Text(wh, "generatorSettings", "Settings");
            _sum = Text(wh, "GeneratorSettingsSummary", "");
            _edit = Btn(wh, "generatorSettingsEdit", "Edit", OpenSettings);

            Transform preview = Node(wh, "Preview");
            _preview = preview.gameObject.AddComponent<RawImage>();
            preview.gameObject.AddComponent<Button>().onClick.AddListener(() => _hidden = false);
            _label = Text(preview, "Label", "");
            _spinner = Node(preview, "Spinner");
            _spinner.gameObject.AddComponent<RawImage>().texture = new Texture2D(32, 32);
            Transform progress = Node(preview, "Progress");
            _progress = progress.gameObject;
            Node(progress, "Track").gameObject.AddComponent<RawImage>().texture = new Texture2D(48, 48);
            _fill = Node(progress, "Fill").gameObject.AddComponent<Image>();
            _fill.type = Image.Type.Filled;
            _percent = Text(progress, "Percent", "");
            _hide = Btn(wh, "HidePreview", "Hide", () => _hidden = true);
            _zoom = Btn(wh, "PreviewDetails", "Details", () => _details.SetActive(true));

            Transform details = Node(split, "WorldhallaPreviewDetails");
            _details = details.gameObject;
            Transform frame = Node(details, "Frame");
            Text(frame, "topic", "Map preview");
            _big = Node(frame, "Map").gameObject.AddComponent<RawImage>();
            Btn(frame, "Close", "Close", () => _details.SetActive(false)).gameObject.AddComponent<ButtonTextColor>();
            _details.SetActive(false);

            frame = Node(Node(split, "WorldhallaSettings"), "Frame");
            _form = frame.parent.gameObject;
            _formTitle = Text(frame, "topic", "");
            _rows = Node(frame, "Rows");
            _error = Text(frame, "error", "");
            Btn(frame, "Ok", "Apply", ApplySettings);
            Btn(frame, "Cancel", "Cancel", () => _form.SetActive(false));
            _form.SetActive(false);

            _drop.onValueChanged.AddListener(_ => Show());
            f.m_newWorldName.onValueChanged.AddListener(_ => Show());
            Show();
        }

        /// <summary>The chosen generator's text and buttons, and whether the name is missing.</summary>
        void Show()
        {
            Generator g = Current;
            _desc.text = g.Description;
            _sum.text = g.Summary;
            _edit.interactable = g.Settings.Count > 0;
            _tip.gameObject.SetActive(_f.m_newWorldName.text.Trim().Length == 0);
        }

        void OpenSettings()
        {
            while (_rows.childCount > 0) DestroyImmediate(_rows.GetChild(0).gameObject);
            foreach (Setting s in Current.Settings)
            {
                Text(_rows, "head", s.Name);
                Transform row = Node(_rows, s.Name);
                if (s.Choices != null)
                {
                    var drop = row.gameObject.AddComponent<TMP_Dropdown>();
                    drop.options = s.Choices.Select(c => new TMP_Dropdown.OptionData(c)).ToList();
                    drop.value = Array.IndexOf(s.Choices, s.Value);
                }
                else row.gameObject.AddComponent<TMP_InputField>().text = s.Value;
            }
            _formTitle.text = Current.Name + " settings";
            _error.text = "";
            _form.SetActive(true);
        }

        /// <summary>Takes the dialog's values when every number is in its range; else says which is not and stays open.</summary>
        void ApplySettings()
        {
            List<Setting> settings = Current.Settings;
            var values = new string[settings.Count];
            for (int i = 0; i < settings.Count; i++)
            {
                Setting s = settings[i];
                Transform row = _rows.GetChild(2 * i + 1);
                if (s.Choices != null) { values[i] = s.Choices[row.GetComponent<TMP_Dropdown>().value]; continue; }
                string typed = row.GetComponent<TMP_InputField>().text.Trim();
                if (!int.TryParse(typed, out int n) || n < s.Min || n > s.Max)
                {
                    _error.text = s.Name + " is a whole number from " + s.Min + " to " + s.Max + ".";
                    return;
                }
                values[i] = n.ToString();
            }
            for (int i = 0; i < settings.Count; i++) settings[i].Value = values[i];
            _form.SetActive(false);
            Show();
        }

        /// <summary>Grows the preview a few rows a frame, anew whenever the seed, generator or settings change.</summary>
        void Update()
        {
            string key = _hidden ? null : _f.m_newWorldSeed.text + "|" + Current.Name + "|" + Current.Summary;
            if (key != _key)
            {
                _key = key;
                _row = 0;
                _map = null;
                _pixels = new Color[Size * Size];
            }
            if (!_hidden && _map == null)
            {
                for (int end = Math.Min(Size, _row + RowsPerFrame); _row < end; _row++)
                    for (int x = 0; x < Size; x++) _pixels[_row * Size + x] = Height(x, _row) >= SeaLevel() ? new Color(0.35f, 0.55f, 0.25f) : new Color(0.15f, 0.3f, 0.6f);
                if (_row == Size)
                {
                    _map = new Texture2D(Size, Size);
                    _map.SetPixels(_pixels);
                    _map.Apply(false, false);
                }
            }
            bool growing = !_hidden && _map == null;
            _preview.texture = _hidden ? null : _map;
            _big.texture = _preview.texture;
            _label.text = _hidden ? "Preview hidden. Click to show it." : "";
            _spinner.gameObject.SetActive(growing);
            float turn = -Time.unscaledTime * Mathf.PI;
            _spinner.localRotation = new Quaternion { z = (float)Math.Sin(turn), w = (float)Math.Cos(turn) };
            _progress.SetActive(growing);
            _fill.fillAmount = (float)_row / Size;
            _percent.text = _row * 100 / Size + "%";
            _hide.interactable = !_hidden;
            _zoom.interactable = _map != null;
        }

        int SeaLevel()
        {
            Setting sea = Current.Settings.FirstOrDefault(s => s.Name == "Sea level");
            return sea == null ? 50 : int.Parse(sea.Value);
        }

        /// <summary>The land's height from 0 to 99 at a pixel: the seed's value for its 8-pixel block.</summary>
        int Height(int x, int y)
        {
            uint h = 2166136261;
            foreach (char c in _f.m_newWorldSeed.text + "/" + x / 8 + "/" + y / 8) h = (h ^ c) * 16777619;
            return (int)(h % 100);
        }

        static Transform Node(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.transform;
        }

        static TMP_Text Text(Transform parent, string name, string text)
        {
            var t = Node(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
            t.text = text;
            return t;
        }

        static Button Btn(Transform parent, string name, string label, UnityAction click)
        {
            Transform t = Node(parent, name);
            Text(t, "Text", label);
            var b = t.gameObject.AddComponent<Button>();
            b.onClick.AddListener(click);
            return b;
        }
    }
}
