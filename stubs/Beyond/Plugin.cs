// Stand-in for Beyond, a mod of trader realms, rifts and quests: its plug-in, its words, and what
// the player is doing in it (Session, set as the game's world would: travelling, a rift warming
// up, waiting in the trader realm's hub, a quest map, typing in its chat). Each frame the plug-in
// drives its HUD pieces from that state, as the mod does.
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin
{
    [BepInPlugin("brom8.beyond", "Beyond", "1.3.0")]
    public class BeyondPlugin : BaseUnityPlugin
    {
        internal static Transform Hud;
        Integration.GlobalChatView _globalChatView;
        Runtime.RiftLoadingHud _rift;
        Runtime.TrialPresentation _trial;
        Runtime.RiftMapHud _map;
        Runtime.TrialClient _client;

        void Awake()
        {
            var canvas = new GameObject("Beyond HUD", typeof(RectTransform));
            canvas.AddComponent<Canvas>();
            Hud = canvas.transform;
            _globalChatView = new Integration.GlobalChatView(Hud);
            _rift = new Runtime.RiftLoadingHud(Hud);
            _trial = new Runtime.TrialPresentation(Hud);
            _map = new Runtime.RiftMapHud(Hud);
            _client = new Runtime.TrialClient(_trial);
            Integration.BeyondShop.Patch(new Harmony("brom8.beyond"));
            var ruby = new GameObject("modmaker.beyond.trader-data").AddComponent<Trader>();
            ruby.m_name = "$npc_ruby";
            new Integration.BeyondShop(ruby);
            Runtime.QuestPreviewService.Register();
        }

        void Update()
        {
            Runtime.BeyondTravelScreen.Update(global::Hud.instance, Player.m_localPlayer);
            _rift.Update(Runtime.Session.RiftTitle, Runtime.Session.RiftDetail);
            _trial.Update(Runtime.Session.Hub, Time.deltaTime, Runtime.Session.LocalPreparing, Player.m_localPlayer);
            _map.Tick(Runtime.Session.QuestRoom != null);
            _globalChatView.Tick(Runtime.Session.Typing);
            _client.Tick();
            _client.PollMenuShortcut();
            Runtime.ProphecyView.Tick();
            Runtime.QuestPreviewService.Tick();
            Runtime.MarketplaceView.Tick();
            Integration.PrivateAnvilPurchaseView.Tick();
        }
    }

    /// <summary>Beyond's words by key (its own English where no table says otherwise).</summary>
    public static class L
    {
        public static readonly Dictionary<string, string> Words = new Dictionary<string, string>();
        /// <summary>The language the words are in (0: its own English).</summary>
        public static int Language;
        public static string Text(string key) => key != null && Words.TryGetValue(key, out string w) ? w : key;
        public static string Format(string key, object[] args) => string.Format(Text(key), args);
    }

    /// <summary>Making Beyond's pieces: UI objects with legacy text.</summary>
    internal static class Parts
    {
        internal static RectTransform Make(Transform parent, string name)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            return rt;
        }

        internal static UnityEngine.UI.Text Text(Transform parent, string name, string text = "")
        {
            var t = Make(parent, name).gameObject.AddComponent<UnityEngine.UI.Text>();
            t.text = text;
            return t;
        }

        internal static UnityEngine.UI.Button Button(Transform parent, string name, string label, Action click)
        {
            var b = Make(parent, name).gameObject.AddComponent<UnityEngine.UI.Button>();
            Text(b.transform, "Text", label);
            b.onClick.AddListener(() => click());
            return b;
        }
    }
}

namespace Beyond.Plugin.Runtime
{
    /// <summary>What the player is doing in Beyond, as its world sets it.</summary>
    public static class Session
    {
        public static string Destination, TravelStatus;
        public static string RiftTitle, RiftDetail;
        public static TrialState Hub;
        public static bool LocalPreparing;
        public static string QuestRoom, QuestObjective;
        public static bool Typing;
    }
}
