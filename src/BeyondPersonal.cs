/*
 * Detects whether the Beyond plugin is loaded and, once, binds through reflection to its station
 * checks, anvil view fields, translator and chest surface table, keeping each as a delegate or
 * field reference. Kind sorts a container into anvil, chest or neither, using Beyond's own checks
 * when they bound and otherwise the schema, service and prefab on the container's network object.
 * The text, title and frame accessors hand back Beyond's live objects, or null whenever a binding
 * was not found, so callers must handle null. Veil and Panel build overlays that ignore raycasts,
 * at a chosen sibling index. Patch must run before the lookups can report Beyond's stations.
 */
using System;
using System.Collections;
using BepInEx.Bootstrap;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.PovSkills
{
    // Beyond's viewers rebound to a personal station, from the inside.
    internal static class BeyondPersonal
    {
        /// <summary>
        /// Checked against the loaded plugins in Patch; if it is absent nothing else is bound, Kind
        /// gives None and Known gives true.
        /// </summary>
        private const string BeyondGuid = "brom8.beyond";
        private const string Ns = "Beyond.Plugin.Integration.";
        private const string SchemaKey = "brom8.beyond.pov6.island.schema";
        private const string ServiceKey = "brom8.beyond.pov6.island.service";
        /// <summary>
        /// Compared with the ZDO's prefab only in the fallback path of Kind, together with the
        /// stored service name.
        /// </summary>
        private static readonly int AnvilPrefab = "PT_RunicAnvil".GetStableHashCode();
        private static readonly int VaultPrefab = "PT_RuneVault".GetStableHashCode();
        // Beyond's _currentSurface, started on Runes in the chest view's constructor.
        private static readonly object Runes = true;

        internal static readonly Color Violet = new Color(0.55f, 0.32f, 0.76f);
        internal static readonly Color Gold = new Color(0.94f, 0.80f, 0.49f);

        // Runes are inscribed over the water, so words that shone through a PLAIN panel must
        // read at once through a TINTED one - the owner line is neon and shines truest.
        internal static readonly Color Owner = new Color(0.94f, 0.91f, 1f);
        /// <summary>
        /// Each Violet channel is scaled by TintDark and the result drawn at TintAlpha, so the veil
        /// is a dark violet at 35% opacity.
        /// </summary>
        private const float TintAlpha = 0.35f;
        private const float TintDark = 0.26f;
        /// <summary>
        /// Built once when the type initialises, so every Panel call reuses the same flat style.
        /// </summary>
        private static readonly BoxStyle Flat = Flatten(Styles.Panel);

        // ReSharper disable InconsistentNaming
        private static bool _patched, _beyond;
        /// <summary>
        /// Each binding stays null until Patch finds it; the two station checks are only ever set
        /// together, as are _surfaces and _surfaceFrame.
        /// </summary>
        private static Func<Container, bool> _isAnvil;
        private static Func<Container, bool> _isChest;
        private static AccessTools.FieldRef<Text> _owner;
        private static AccessTools.FieldRef<RectTransform> _badge;
        private static AccessTools.FieldRef<string> _ownedTitle;
        private static Func<string, string> _localise;
        private static Func<string, object[], string> _format;
        private static AccessTools.FieldRef<IDictionary> _surfaces;
        private static AccessTools.FieldRef<object, RectTransform> _surfaceFrame;
        // ReSharper restore InconsistentNaming

        internal enum Station { None, Anvil, Chest }

        internal static void Patch()
        {
            // Latched before the plugin check, so the reflection runs at most once even when
            // Beyond isn't loaded.
            if (_patched) return;
            _patched = true;
            _beyond = Chainloader.PluginInfos.ContainsKey(BeyondGuid);
            if (!_beyond) return;

            // The real IsStation, called - never the surface, which would move the
            // server's runes. Beyond's own schema keys are the fallback.
            var island = Reflect.Type(Ns + "PrivateBeyondAnvil");
            var vault = Reflect.Type(Ns + "PrivateRunicChest");
            var anvil = Reflect.Type(Ns + "PrivateBeyondAnvilView");
            var anvilIs = island == null
                ? null : Reflect.Call<Func<Container, bool>>(island, "IsStation", new[] { typeof(Container) });
            var vaultIs = vault == null
                ? null : Reflect.Call<Func<Container, bool>>(vault, "IsStation", new[] { typeof(Container) });
            // Both checks must bind or neither is kept, since Kind calls _isChest without a null
            // check whenever _isAnvil is set.
            if (anvilIs != null && vaultIs != null)
            {
                _isAnvil = anvilIs;
                _isChest = vaultIs;
            }
            else
            {
                Plugin.Log.LogWarning("Beyond personal stations: Beyond's IsStation is missing;"
                    + " the stations are told apart by their island keys.");
            }

            // Without the view type the three refs stay null, and OwnerText, Title and StorageText
            // read null or fall back.
            if (anvil != null)
            {
                _owner = Reflect.Static<Text>(anvil, "_owner");
                _badge = Reflect.Static<RectTransform>(anvil, "_badge");
                _ownedTitle = Reflect.Static<string>(anvil, "_ownedTitle");
            }

            // Their words, from their key tables.
            var translator = Reflect.Type("Beyond.Plugin.L");
            if (translator != null)
                _localise = Reflect.Call<Func<string, string>>(translator, "Text", new[] { typeof(string) });
            if (translator != null)
                _format = Reflect.Call<Func<string, object[], string>>(translator,
                    "Format", new[] { typeof(string), typeof(object[]) });

            var chest = Reflect.Type(Ns + "PrivateRunicSessionView");
            var surface = chest != null ? Reflect.Inner(chest, "Surface") : null;
            var surfaces = chest != null ? Reflect.Static<IDictionary>(chest, "Surfaces") : null;
            var frame = Reflect.Field<RectTransform>(surface, "Frame");
            // Both the table and the frame field must bind before either is stored, because
            // ChestFrame calls _surfaceFrame whenever the table was found.
            if (surfaces != null && frame != null)
            {
                _surfaces = surfaces;
                _surfaceFrame = frame;
            }
            else
            {
                Plugin.Log.LogWarning("Beyond personal stations: Beyond's chest frame is missing;"
                    + " at the personal anvil the chest keeps Beyond's look.");
            }
        }

        // The words, relayed only so far as Beyond will speak them.
        internal static string Text(string key) { return _localise == null ? null : _localise(key); }

        /// <summary>
        /// Returns null when Beyond's formatter wasn't bound, so callers need their own wording.
        /// </summary>
        internal static string Format(string key, params object[] args)
        {
            return _format == null ? null : _format(key, args);
        }

        internal static Station Kind(Container c)
        {
            // Unity's object truthiness makes a destroyed container count as missing, just like
            // null.
            if (!_beyond || !(bool)c) return Station.None;
            if (_isAnvil != null) return _isAnvil(c) ? Station.Anvil : _isChest(c) ? Station.Chest : Station.None;
            // Beyond itself couldn't be reached - its own island keys are the fallback.
            var nv = c.GetComponent<ZNetView>();
            var zdo = nv && nv.IsValid() ? nv.GetZDO() : null;
            // Only a schema value of exactly 1 is recognised; any other value, a missing ZDO or an
            // invalid view gives None.
            if (zdo == null || zdo.GetInt(SchemaKey, 0) != 1) return Station.None;
            var service = zdo.GetString(ServiceKey, "");
            var prefab = zdo.GetPrefab();
            // An anvil needs the service name, the prefab hash and a false pt.anvil.cache flag at
            // once; a PT_RunicAnvil with that flag set is reported as None.
            if (service == "anvil" && prefab == AnvilPrefab && !zdo.GetBool("pt.anvil.cache", false)) return Station.Anvil;
            if (service == "runechest" && prefab == VaultPrefab) return Station.Chest;
            return Station.None;
        }

        // Whether the chest has a valid network view.
        internal static bool Known(Container c)
        {
            // Without Beyond every container counts as known; with it, one lacking a ZNetView or
            // holding an invalid one does not.
            if (!_beyond) return true;
            var nv = c ? c.GetComponent<ZNetView>() : null;
            return nv && nv.IsValid();
        }

        // The line already sitting over the chest, fonts and colours and all.
        internal static Text OwnerText { get { return _owner == null ? null : _owner(); } }
        internal static string Title
        {
            get
            {
                var t = _ownedTitle != null ? _ownedTitle() : null;
                // A null or empty owned title falls back to Beyond's translation of the anvil
                // name, and to null when no translator was bound.
                return string.IsNullOrEmpty(t) ? _localise == null ? null : _localise("Private Beyond Anvil") : t;
            }
        }

        // A translucent screen over the water: it turns the black view violet in one step
        // and mutes what's beneath it. It takes no clicks.
        internal static Image Veil(RectTransform parent, string name, int sibling)
        {
            // Worked example: 0.55, 0.32 and 0.76 times 0.26 give about 0.143, 0.083 and 0.198,
            // drawn at alpha 0.35.
            var tint = new Color(Violet.r * TintDark, Violet.g * TintDark, Violet.b * TintDark, TintAlpha);
            var style = new BoxStyle(10f, tint, Palette.Clear, 1f);
            var veil = Ui.Stretch(parent, name).Img(Skin.Sliced(64, style), Color.white);
            veil.type = Image.Type.Sliced;
            // With raycasts off, the veil never takes clicks meant for the controls beneath it.
            veil.raycastTarget = false;
            // The sibling index sets draw order: the veil draws over lower siblings and under
            // higher ones.
            veil.transform.SetSiblingIndex(sibling);
            return veil;
        }

        private static BoxStyle Flatten(BoxStyle panel)
        {
            var flat = panel.Clone();
            // Dropping the shadows is the only change made to the panel style.
            flat.Shadows = new Theme.Shadow[0];
            return flat;
        }

        // A sibling panel with a flat, shadowless box.
        internal static RectTransform Panel(RectTransform parent, string name, int sibling)
        {
            var tree = Ui.Stretch(parent, name);
            tree.SetSiblingIndex(sibling);
            // As with the veil, the panel image ignores raycasts.
            tree.Panel(Skin.Sliced(64, Flat, -1), Flat, false).raycastTarget = false;
            return tree;
        }

        // The chest frame, so it can be reclaimed from under a violet panel.
        internal static RectTransform ChestFrame()
        {
            var surfaces = _surfaces == null ? null : _surfaces();
            // Beyond's surface table is keyed by the boxed true in Runes; when no table was found
            // the frame is null.
            var runes = surfaces != null ? surfaces[Runes] : null;
            return runes == null ? null : _surfaceFrame(runes);
        }

        // Beyond's own storage line at the anvil, found the only place it lives: its badge's
        // first child. Read fresh each time.
        internal static Text StorageText
        {
            get
            {
                var badge = _badge == null ? null : _badge();
                // Null when the badge is unbound, destroyed or has no children yet.
                if (!badge || badge.childCount <= 0) return null;
                // The first child may carry no Text, and then null is returned as well.
                return badge.GetChild(0).GetComponent<Text>();
            }
        }
    }
}
