using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UI = UnityEngine.UI;
namespace LanlaNia.PovSkills;

// Beyond's free-travel screen.
//
// Its three labels - the title, the destination and the status line - are lettered over with styled copies, and every frame re-copies text and size onto them. Beyond's own labels come back when the look is off or the guard trips.
internal static class BeyondTravel
{
	private const string Name = "Beyond travel screen lettering";
	private const string BeyondGuid = "brom8.beyond";
	private const float DestSize = 26, DestSpacing = 8, StatusSize = 19;
	private static AccessTools.FieldRef<UI.Text> _destField, _statusField;
	private static UI.Text _title, _dest, _status;
	private static TextMeshProUGUI _titleUi, _destUi, _statusUi;
	private static bool _broken;

	internal static string Patch(Harmony harmony)
	{
		// Beyond not loaded is not a failure: null, nothing patched.
		if (!Chainloader.PluginInfos.ContainsKey(BeyondGuid)) return null;
		Reflect.Begin();
		var screen = Reflect.Type("Beyond.Plugin.Runtime.BeyondTravelScreen");
		// Checked early because the lookups below need the type.
		if (Reflect.Missing != null) return Reflect.Missing;
		var update = Reflect.Method(screen, "Update", [typeof(global::Hud), typeof(Player)]);
		_destField = Reflect.Static<UI.Text>(screen, "_destination");
		_statusField = Reflect.Static<UI.Text>(screen, "_status");
		if (Reflect.Missing != null) return Reflect.Missing;
		// After the screen's own writes, so the copies read this frame's text.
		harmony.Patch(update, postfix: new(typeof(BeyondTravel), nameof(UpdatePostfix)));
		return null;
	}

	private static void UpdatePostfix() => Plugin.Guard(ref _broken, Name, Tick, Cleanup);

	private static void Build(UI.Text dest, UI.Text status)
	{
		// The title is the one Text under the parent that is neither the destination nor the status.
		UI.Text title = null;
		// Inactive children and the parent itself are searched too. The copies are
		// TextMeshProUGUI, so they never count as a title.
		foreach (var t in dest.transform.parent.GetComponentsInChildren<UI.Text>(true))
			if (t != dest && t != status)
			{
				// A layout with any extra label fails here rather than lettering over the wrong
				// one.
				if (title != null) throw new InvalidOperationException("Beyond's travel screen has more than one title");
				title = t;
			}
		if (title == null) throw new InvalidOperationException("Beyond's travel screen title is missing");
		_title = title; _dest = dest; _status = status;
		_titleUi = Copy(title, TextStyles.Banner);
		_destUi = Copy(dest, TextStyle.Display(DestSize, Palette.Parchment, DestSpacing));
		_statusUi = Copy(status, TextStyle.Body(StatusSize, Palette.Linen));
		Show(true);
	}

	private static TextMeshProUGUI Copy(UI.Text beyond, TextStyle style)
	{
		// Stretched over Beyond's label, so the copy takes its exact rect.
		var ui = beyond.transform.Stretch("LanlaNia_PovLettering", 0).Text(style, TextAlignmentOptions.Center);
		Kit.OneLine(ui);
		return ui;
	}

	// Either Beyond's labels or the copies show, never both.
	private static void Show(bool ours)
	{
		if (_title) _title.enabled = !ours;
		if (_dest) _dest.enabled = !ours;
		if (_status) _status.enabled = !ours;
		// SetActive is called only on a change, because this runs every frame.
		if (_titleUi && _titleUi.gameObject.activeSelf != ours) _titleUi.gameObject.SetActive(ours);
		if (_destUi && _destUi.gameObject.activeSelf != ours) _destUi.gameObject.SetActive(ours);
		if (_statusUi && _statusUi.gameObject.activeSelf != ours) _statusUi.gameObject.SetActive(ours);
	}

	private static void Destroy(TextMeshProUGUI ui) { if (ui) UnityEngine.Object.Destroy(ui.gameObject); }

	private static readonly Action Tick = () =>
	{
		var dest = _destField();
		var status = _statusField();
		// While the screen is hidden or its labels are missing, nothing is touched, not even Show.
		if (!dest || !status || !dest.gameObject.activeInHierarchy) return;
		// With the look off, Beyond's labels show and the copies are hidden but kept.
		if (!LanlaNia.Plugin.Active) { Show(false); return; }
		// A new destination label means a new screen, and a destroyed copy needs replacing. Either
		// one rebuilds all three.
		if (!ReferenceEquals(dest, _dest) || !_destUi) Build(dest, status);
		else Show(true);
		Kit.Copy(_titleUi, _title);
		Kit.Copy(_destUi, _dest);
		Kit.Copy(_statusUi, _status);
	};

	private static readonly Action Cleanup = () =>
	{
		// Beyond's labels are re-enabled first. The destroyed copies then read as null, so Show
		// skips them later.
		Show(false);
		Destroy(_titleUi); Destroy(_destUi); Destroy(_statusUi);
	};
}
