/*
 * Small UI builders the phone screens share. ButtonWithLabel makes a button with a background
 * Image and a centred label child; AddFresh hangs an action on an event this code created itself.
 */
using System;
using S1API.Internal.Utils;
using S1API.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Schedule2.Game
{
    internal static class S2Ui
    {
        /// <summary>
        /// The button is w by h under parent, its Image tinted color; the label fills it.
        /// </summary>
        public static (GameObject go, Button button, Text label) ButtonWithLabel(string name, string label, Transform parent, Color color, float w, float h)
        {
            var go = new GameObject(name);
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.sizeDelta = new Vector2(w, h);
            go.AddComponent<Image>().color = color;
            var button = go.AddComponent<Button>();
            var txt = UIFactory.Text("Label", label, go.transform, 14, TextAnchor.MiddleCenter);
            var lr = txt.rectTransform;
            lr.anchorMin = new Vector2(0, 0);
            lr.anchorMax = new Vector2(1, 1);
            return (go, button, txt);
        }

        public static void AddFresh(Action action, UnityEvent evt) => EventHelper.AddListener(action, evt);
    }
}
