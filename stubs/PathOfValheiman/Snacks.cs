// Stand-in for Path of Valheiman: its Craft Snack talent's running snacks (a snack eaten runs for its
// length beside the game's foods) and the layer its own snack badges sit on, one badge a running snack.
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static class CraftSnack
    {
        sealed class Snack
        {
            public ItemDrop.ItemData Item;
            public float Until;
            public float Length;
        }

        static readonly List<Snack> snacks = new List<Snack>();
        static GameObject layer;

        /// <summary>Starts a snack of <paramref name="item"/> for <paramref name="length"/> seconds; those run out go, with their badges.</summary>
        public static void Eat(ItemDrop.ItemData item, float length)
        {
            snacks.RemoveAll(s => s.Until <= Time.time);
            snacks.Add(new Snack { Item = item, Until = Time.time + length, Length = length });
            if (!layer) layer = new GameObject("PoV Snacks", typeof(RectTransform));
            foreach (Transform badge in layer.transform) Object.Destroy(badge.gameObject);
            foreach (Snack s in snacks) new GameObject(s.Item.m_shared.m_name, typeof(RectTransform)).transform.SetParent(layer.transform, false);
        }
    }
}
