/*
 * Layout helpers for the phone screens. Body and Title create text pinned to the top edge, Btn
 * creates a fixed-height button pinned to the bottom-left corner, and Icon paints a ring sprite.
 * Offsets passed in are relative to those anchors. Text positions therefore count down from the
 * top and button positions count up from the bottom.
 */
using System;
using MelonLoader;
using S1API.Internal.Utils;
using S1API.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Schedule2.Game
{
    // Plain screens and buttons the date phone draws.

    internal static class AppUi
    {
        /// <summary>
        /// Spans the parent's width minus 16 px on each side. Top is a downward offset from the top
        /// edge, and lines that run past height are cut off. Rich text is on, so colour and size
        /// tags render.
        /// </summary>
        public static Text Body(Transform parent, float top, float height, int size = 15)
        {
            var txt = UIFactory.Text("Body", "", parent, size, TextAnchor.UpperLeft);
            txt.supportRichText = true;
            txt.horizontalOverflow = HorizontalWrapMode.Wrap;
            txt.verticalOverflow = VerticalWrapMode.Truncate;
            var rt = txt.rectTransform;
            rt.anchorMin = new Vector2(0, 1);
            rt.anchorMax = new Vector2(1, 1);
            rt.pivot = new Vector2(0.5f, 1);
            rt.sizeDelta = new Vector2(-32, height);
            rt.anchoredPosition = new Vector2(0, -top);
            return txt;
        }

        /// <summary>
        /// A centred 40 px strip that starts 8 px below the parent's top.
        /// </summary>
        public static Text Title(Transform parent, string s)
        {
            var txt = UIFactory.Text("Title", s, parent, 26, TextAnchor.UpperCenter, FontStyle.Bold);
            var rt = txt.rectTransform;
            rt.anchorMin = new Vector2(0, 1);
            rt.anchorMax = new Vector2(1, 1);
            rt.pivot = new Vector2(0.5f, 1);
            rt.sizeDelta = new Vector2(0, 40);
            rt.anchoredPosition = new Vector2(0, -8);
            txt.color = new Color(0.45f, 0.83f, 0.38f);
            return txt;
        }

        /// <summary>
        /// The height is always 34; x and y run from the parent's bottom-left corner to the
        /// button's bottom-left corner.
        /// </summary>
        public static Button Btn(Transform parent, string label, float x, float y, float w, Color c, Action onClick)
        {
            var pair = UIFactory.ButtonWithLabel("Btn_" + label, label, parent, c, w, 34);
            var rt = pair.go.GetComponent<RectTransform>();
            rt.anchorMax = rt.anchorMin = new Vector2(0, 0);
            rt.pivot = new Vector2(0, 0);
            rt.anchoredPosition = new Vector2(x, y);
            // An exception from the action is logged as a warning prefixed with the button label
            // and does not escape the click handler.
            EventHelper.AddListener(() => { try { onClick(); } catch (Exception ex) { MelonLogger.Warning(label + ": " + ex.Message); } }, pair.button.onClick);
            return pair.button;
        }

        /// <summary>
        /// Fills a 128 by 128 texture with bg and draws a light grey ring of radius 50 around the
        /// centre.
        /// </summary>
        public static Sprite Icon(string letters, Color bg)
        {
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            var px = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                // 63.5 is the exact centre of a grid indexed 0 to 127.
                float dx = x - 63.5f, dy = y - 63.5f;
                // Pixels whose distance from the centre lies between 45 and 55 form the ring,
                // which is 10 px thick.
                bool ring = Mathf.Abs(Mathf.Sqrt(dx * dx + dy * dy) - 50) < 5f;
                px[y * 128 + x] = ring ? new Color(0.92f, 0.92f, 0.92f) : bg;
            }
            tex.SetPixels(px);
            // Apply sends the pixel data to the texture; without it, the SetPixels call has no
            // visible effect.
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
        }
    }
}
