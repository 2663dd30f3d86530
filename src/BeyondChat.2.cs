using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UI = UnityEngine.UI;
namespace LanlaNia.PovSkills;

// Beyond's group-chat panel in the TalmeVik look: a glass frame with a brass rule, and restyled lettering over the stock labels.
//
// Only a Tick Postfix. The panel is built lazily, so the work waits until it exists; each message row's header and body get an overlay once, and every tick copies changed text across. The stock look is restored when the look is switched off or the panel changes.
internal static class BeyondChat
{
	private const string Name = "Beyond chat TalmeVik look";
	private const string BeyondGuid = "brom8.beyond";
	private const string Ns = "Beyond.Plugin.Integration.";
	private const float AutoMin = 8, RuleInset = 12, RuleY = 35;
	private static AccessTools.FieldRef<object, GameObject> _panelOf, _conversationOf;
	private static AccessTools.FieldRef<object, UI.Text> _roomOf;
	private static AccessTools.FieldRef<object, UI.Text> _hintOf, _emptyOf, _headerOf, _bodyOf;
	private static AccessTools.FieldRef<object, IList> _rowsOf;
	private static object _view;
	private static GameObject _for;
	private static bool _broken;
	private static readonly List<Copy> Copies = [];
	private static readonly HashSet<UI.Text> Skinned = [];
	private static readonly List<UI.Graphic> Saved = [];
	private static readonly List<Color> Colors = [];
	private static readonly List<GameObject> Made = [];

	internal static string Patch(Harmony harmony)
	{
		// Beyond not loaded is not a failure: null, nothing patched.
		if (!Chainloader.PluginInfos.ContainsKey(BeyondGuid)) return null;
		Reflect.Begin();
		var view = Reflect.Type(Ns + "GlobalChatView");
		var tick = Reflect.Method(view, "Tick", [typeof(bool)]);
		_panelOf = Reflect.Field<GameObject>(view, "_panel");
		_conversationOf = Reflect.Field<GameObject>(view, "_conversation");
		_roomOf = Reflect.Field<UI.Text>(view, "_room");
		_hintOf = Reflect.Field<UI.Text>(view, "_openingHint");
		_emptyOf = Reflect.Field<UI.Text>(view, "_empty");
		_rowsOf = Reflect.Field<IList>(view, "_rows");
		var row = Reflect.Inner(view, "MessageRow");
		_headerOf = Reflect.Field<UI.Text>(row, "_header");
		_bodyOf = Reflect.Field<UI.Text>(row, "_body");
		if (Reflect.Missing != null) return Reflect.Missing;
		harmony.Patch(tick, postfix: new(typeof(BeyondChat), nameof(TickPostfix)));
		return null;
	}

	private static void TickPostfix(object __instance)
	{
		if (_broken) return;
		// Stored because Tick and Undo are parameterless Actions that Plugin.Guard runs.
		_view = __instance;
		Plugin.Guard(ref _broken, Name, Tick, Undo);
	}

	private static readonly Action Tick = () =>
	{
		// Runs every tick while the look is off. It also clears _for, so turning the look back on
		// rebuilds.
		if (!LanlaNia.Plugin.Active || !Fonts.Ready) { Undo(); return; }
		var panel = _panelOf(_view);
		if (!panel || !panel.activeInHierarchy) return;
		// Overlays made for an old panel are thrown away before building on the new one.
		if (panel != _for) { Undo(); Build(panel); }
		var rows = _rowsOf(_view);
		for (var i = 0; i < rows.Count; i++)
		{
			var header = _headerOf(rows[i]);
			// Keyed by the header label. The body is overlaid in the same step, so each row gets
			// its overlays once.
			if (!header || Skinned.Contains(header)) continue;
			Skinned.Add(header);
			Overlay(header, TextStyles.RowSub, TextAlignmentOptions.TopLeft, TextWrappingModes.NoWrap);
			Overlay(_bodyOf(rows[i]), TextStyles.TextBody, TextAlignmentOptions.TopLeft, TextWrappingModes.Normal);
		}
		// Pairs whose stock label or overlay is gone are dropped; the rest copy the stock text when it changed.
		for (var i = Copies.Count - 1; i >= 0; i--)
		{
			var copy = Copies[i];
			if (!copy.From || !copy.To)
			{
				// Forgetting the label lets a reused row label be skinned again.
				Skinned.Remove(copy.From);
				Copies.RemoveAt(i);
				continue;
			}
			// A reference check only. A new string with the same content just copies again, which
			// changes nothing on screen.
			if (ReferenceEquals(copy.From.text, copy.Last)) continue;
			copy.To.text = copy.Last = copy.From.text;
		}
	};

	private static readonly Action Undo = () =>
	{
		// Colors[i] belongs to Saved[i], because Hide adds to both together.
		for (var i = 0; i < Saved.Count; i++)
			if (Saved[i]) Saved[i].color = Colors[i];
		for (var i = 0; i < Made.Count; i++)
			if (Made[i]) UnityEngine.Object.Destroy(Made[i]);
		Saved.Clear(); Colors.Clear(); Made.Clear(); Copies.Clear(); Skinned.Clear();
		_for = null;
	};

	private static void Build(GameObject panel)
	{
		_for = panel;
		var conversation = _conversationOf(_view);
		// Throwing hands the failure to Plugin.Guard instead of building a half-made frame.
		if (!conversation) throw new InvalidOperationException("Beyond's chat conversation is missing");
		// `_conversation` is the scrolling area; the frame and its rule go behind it.
		var frame = conversation.transform.Stretch("LanlaNia_chat_frame", 0);
		// First among the conversation's children, so it draws behind the messages.
		frame.SetAsFirstSibling();
		Made.Add(frame.gameObject);
		var bg = frame.Panel(Skin.Sliced(48, Styles.Glass78, -1), Styles.Glass78, false);
		// The sliced tiles are sized for the reference canvas; scale them to the panel's root canvas.
		var canvas = bg.canvas ? bg.canvas.rootCanvas : null;
		// Example: a reference of 100 pixels per unit with a Skin.Ppu of 50 gives a multiplier of
		// 2.
		if (canvas) bg.pixelsPerUnitMultiplier = canvas.referencePixelsPerUnit / Skin.Ppu;
		var rule = Ui.Node(frame, "rule");
		rule.anchorMin = new(0, 1); rule.anchorMax = new(1, 1);
		// Spans from 35 to 36 units below the top edge, a 1-unit line, inset 12 from each side.
		rule.offsetMin = new(RuleInset, -(RuleY + 1)); rule.offsetMax = new(-RuleInset, -RuleY);
		rule.Img(Skin.HGradient(128, Palette.Brass55, Palette.Clear), Color.white);
		Hide(conversation.GetComponent<UI.Image>());
		Overlay(_roomOf(_view), TextStyles.MapTitle, TextAlignmentOptions.Left, TextWrappingModes.NoWrap);
		Overlay(_hintOf(_view), TextStyles.Hint, TextAlignmentOptions.Right, TextWrappingModes.NoWrap);
		Overlay(_emptyOf(_view), TextStyles.PanelDesc, TextAlignmentOptions.TopLeft, TextWrappingModes.Normal);
	}

	private static void Overlay(UI.Text from, TextStyle style, TextAlignmentOptions align, TextWrappingModes mode)
	{
		if (!from) return;
		var node = from.transform.Stretch("LanlaNia_chat", 0);
		Made.Add(node.gameObject);
		var ui = node.Text(style, align);
		// The copied text is shown exactly as written, and markup in messages is not interpreted.
		ui.richText = false;
		ui.textWrappingMode = mode;
		// The text shrinks from the style's size down to 8 to fit the stock label's rect instead
		// of overflowing it.
		ui.enableAutoSizing = true;
		ui.fontSizeMax = style.Size;
		ui.fontSizeMin = AutoMin;
		// Last starts null, so the first tick always copies.
		Copies.Add(new() { From = from, To = ui });
		Hide(from);
	}

	// Alpha only, so the stock element keeps its layout slot; Undo restores the saved colour.
	private static void Hide(UI.Graphic g)
	{
		if (!g) return;
		var color = g.color;
		Saved.Add(g);
		Colors.Add(color);
		g.color = new(color.r, color.g, color.b, 0f);
	}

	// A stock label and the overlay that mirrors its text.
	private sealed class Copy
	{
		internal UI.Text From;
		internal TextMeshProUGUI To;
		internal string Last;
	}
}
