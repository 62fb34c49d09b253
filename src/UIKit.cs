/*
 * Builds uGUI hierarchies entirely in code, from a shared palette, fonts and sprites. Init must
 * run first, because it loads the fonts and creates the sprites that every widget builder reads.
 * Rect, Fill and Box create parented RectTransforms. Img, Panel, Label, Button, Row, Bar, Slider,
 * Cycler and Scroll then put components on them. The zero-anchored builders (Button, Row, Slider)
 * get their size from a LayoutElement, so they belong inside a VList or HList.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Talsaro
{
    /// <summary>Assets are optional: if a font/texture is missing we fall back to built-ins,
    /// so the game always boots with placeholders and never depends on a missing asset.</summary>
    public static class UIKit
    {
        // Palette: near-black blue, warm gold, pale cyan, bone white.
        public static readonly Color Ink = new Color(0.03f, 0.035f, 0.07f, 0.92f);
        public static readonly Color InkSoft = new Color(0.06f, 0.07f, 0.12f, 0.85f);
        public static readonly Color Gold = new Color(0.95f, 0.78f, 0.42f);
        public static readonly Color GoldDim = new Color(0.62f, 0.50f, 0.30f);
        public static readonly Color Cyan = new Color(0.45f, 0.88f, 1f);
        public static readonly Color Bone = new Color(0.92f, 0.89f, 0.82f);
        public static readonly Color Muted = new Color(0.62f, 0.64f, 0.72f);
        public static readonly Color Crimson = new Color(0.88f, 0.22f, 0.32f);

        /// <summary>
        /// These stay null until Init runs; Label, LabelAt and Row use Body whenever no font is
        /// passed.
        /// </summary>
        public static Font Body, BodyBold, Heading;

        /// <summary>
        /// Until Init runs every sprite here is null, so a builder such as Img, which uses white
        /// when no sprite is given, would get no sprite at all.
        /// </summary>
        static Sprite white, soft, ring, star, sigil, gradient;
        public static void Init()
        {
            // Resources.Load returns null for a missing asset, so Body falls back to Unity's
            // built-in font and BodyBold to Body.
            Body = Resources.Load<Font>("Fonts/Inter-Regular") ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            BodyBold = Resources.Load<Font>("Fonts/Inter-SemiBold") ?? Body;
            // Creates a 48-point dynamic font from the first of these OS fonts that is installed.
            // If that throws or returns null, Heading falls back to BodyBold.
            try { Heading = Font.CreateDynamicFontFromOSFont(new[] { "Palatino Linotype", "Book Antiqua", "Georgia", "Constantia" }, 48); }
            catch { Heading = null; }
            if (Heading == null) Heading = BodyBold;

            // white must be created before the SpriteOf calls on the next line, because SpriteOf
            // returns it whenever a texture is missing.
            white = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4), Vector2.one * 0.5f);
            soft = SpriteOf("soft"); ring = SpriteOf("ring"); star = SpriteOf("star"); sigil = SpriteOf("sigil");

            // 1D horizontal fade strip, built once.
            var tex = new Texture2D(256, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int x = 0; x < 256; x++)
            {
                // SmoothStep eases alpha from 1 at the left to 0 at the right, and squaring it
                // makes the fade steeper. At x = 0 the alpha is 1, near the middle SmoothStep
                // gives about 0.5 and so alpha about 0.25, and at x = 255 it is 0.
                float a = Mathf.SmoothStep(1f, 0f, x / 255f);
                tex.SetPixel(x, 0, new Color(1f, 1f, 1f, a * a));
            }
            tex.Apply();
            gradient = Sprite.Create(tex, new Rect(0, 0, 256, 1), Vector2.one * 0.5f);
        }
        public static Sprite Gradient => gradient;

        static Sprite SpriteOf(string tex)
        {
            // When the lookup gives nothing, the plain white sprite is used in its place, so Soft,
            // Ring, Star and Sigil are never null after Init.
            var t = Mats.Tex(tex);
            if (!t) return white;
            return Sprite.Create(t, new Rect(0, 0, t.width, t.height), Vector2.one * 0.5f);
        }

        public static Sprite Soft => soft;
        public static Sprite Ring => ring;
        public static Sprite Star => star;
        public static Sprite Sigil => sigil;

        public static Sprite White => white;

        // ---------- rect builders ----------
        public static RectTransform Rect(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax,
                                         Vector2 offMin, Vector2 offMax)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // Passing false for worldPositionStays keeps the new transform in the parent's local
            // space, so the anchors and offsets set next mean what they say.
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin; rt.anchorMax = anchorMax;
            rt.offsetMin = offMin; rt.offsetMax = offMax;
            return rt;
        }
        public static RectTransform Fill(Transform parent, string name = "Fill")
            => Rect(parent, name, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        public static RectTransform Box(Transform parent, string name, Vector2 anchor, Vector2 pos, Vector2 size, Vector2? pivot = null)
        {
            // Both anchors sit on one point, and the pivot defaults to that same point, so pos is
            // an offset from that corner. For example, anchor (1,1) with pos (-20,-20) puts the
            // box's top-right corner 20 units in from the parent's top-right.
            var rt = Rect(parent, name, anchor, anchor, Vector2.zero, Vector2.zero);
            rt.pivot = pivot ?? anchor;
            rt.sizeDelta = size; rt.anchoredPosition = pos;
            return rt;
        }

        // ---------- widgets ----------
        public static Image Img(Transform parent, Color c, Sprite s = null, string name = "Image")
        {
            var rt = Fill(parent, name);
            var img = rt.gameObject.AddComponent<Image>();
            // raycastTarget is off, so decorative images never block clicks meant for widgets
            // beneath them.
            img.sprite = s ?? white; img.color = c; img.raycastTarget = false;
            return img;
        }
        public static Image Panel(RectTransform rt, Color? bg = null, bool border = true)
        {
            var img = rt.gameObject.AddComponent<Image>();
            // Adds the Image to the given RectTransform rather than making a child, so the panel's
            // size is whatever the caller already set.
            img.sprite = white; img.color = bg ?? Ink;
            if (border)
            {
                var o = rt.gameObject.AddComponent<Outline>();
                o.effectColor = new Color(Gold.r, Gold.g, Gold.b, 0.45f);
                o.effectDistance = new Vector2(1.2f, -1.2f);
            }
            return img;
        }
        public static Text Label(Transform parent, string text, int size, Color c,
                                 TextAnchor align = TextAnchor.UpperLeft, Font font = null, string name = "Text")
        {
            var rt = Fill(parent, name);
            var t = rt.gameObject.AddComponent<Text>();
            // The label stretches over its whole parent. Text wraps across the width but may run
            // past the bottom, because vertical overflow is allowed.
            t.font = font ?? Body; t.text = text; t.fontSize = size; t.color = c;
            t.alignment = align; t.supportRichText = true; t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Wrap; t.verticalOverflow = VerticalWrapMode.Overflow;
            var sh = rt.gameObject.AddComponent<Shadow>();
            sh.effectColor = new Color(0, 0, 0, 0.7f); sh.effectDistance = new Vector2(1.5f, -1.5f);
            return t;
        }
        public static Text LabelAt(Transform parent, string text, int size, Color c, Vector2 anchor,
                                   Vector2 pos, Vector2 boxSize, TextAnchor align, Font font = null)
        {
            // Same text setup as Label, but inside a fixed-size Box with its own anchor and
            // position instead of filling the parent.
            var rt = Box(parent, "Text", anchor, pos, boxSize);
            var t = rt.gameObject.AddComponent<Text>();
            t.font = font ?? Body; t.text = text; t.fontSize = size; t.color = c;
            t.alignment = align; t.supportRichText = true; t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Wrap; t.verticalOverflow = VerticalWrapMode.Overflow;
            var sh = rt.gameObject.AddComponent<Shadow>();
            sh.effectColor = new Color(0, 0, 0, 0.75f); sh.effectDistance = new Vector2(1.5f, -1.5f);
            return t;
        }
        public static Button Button(Transform parent, string label, Action onClick, int size = 22, float height = 52f, bool primary = false)
        {
            // Anchors and offsets are zero, so the button has no size of its own. A parent layout
            // group sizes it, and the LayoutElement pins its height.
            var rt = Rect(parent, "Btn_" + label, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            var le = rt.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = height; le.minHeight = height;

            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = white;
            img.color = primary ? new Color(0.22f, 0.16f, 0.06f, 0.95f) : new Color(0.08f, 0.09f, 0.14f, 0.9f);
            var btn = rt.gameObject.AddComponent<Button>();
            var cb = btn.colors;
            cb.normalColor = Color.white;
            // Selectable scales each state tint by colorMultiplier. With 2, highlighted becomes
            // (3.2, 2.8, 2.0) and pressed becomes (4, 3.4, 2.2) before it is applied.
            cb.highlightedColor = new Color(1.6f, 1.4f, 1.0f);
            cb.selectedColor = new Color(1.6f, 1.4f, 1.0f);
            cb.pressedColor = new Color(2f, 1.7f, 1.1f);
            cb.colorMultiplier = 2f; cb.fadeDuration = 0.08f;
            btn.colors = cb;

            var o = rt.gameObject.AddComponent<Outline>();
            o.effectColor = new Color(Gold.r, Gold.g, Gold.b, primary ? 0.8f : 0.3f);
            o.effectDistance = new Vector2(1f, -1f);

            var t = Label(rt, label, size, primary ? Gold : Bone, TextAnchor.MiddleCenter,
                          primary ? Heading : BodyBold);
            // Pulls the label 14 units in from each side so the text does not touch the outline.
            t.rectTransform.offsetMin = new Vector2(14, 0); t.rectTransform.offsetMax = new Vector2(-14, 0);

            // The click sound plays before the callback. A null onClick still makes the sound and
            // does nothing else.
            btn.onClick.AddListener(() => { AudioManager.Play2D("click", 0.6f); onClick?.Invoke(); });
            var trig = rt.gameObject.AddComponent<EventTrigger>();
            var enter = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
            enter.callback.AddListener(_ => AudioManager.Play2D("hover", 0.25f));
            trig.triggers.Add(enter);

            // keyboard/gamepad focus sound
            var sel = new EventTrigger.Entry { eventID = EventTriggerType.Select };
            // Select fires when keyboard or gamepad navigation moves focus to the button, so focus
            // gets a slightly quieter hover sound.
            sel.callback.AddListener(_ => AudioManager.Play2D("hover", 0.2f));
            trig.triggers.Add(sel);
            return btn;
        }

        public static VerticalLayoutGroup VList(RectTransform rt, float spacing = 8f, int pad = 0, TextAnchor align = TextAnchor.UpperCenter)
        {
            var v = rt.gameObject.AddComponent<VerticalLayoutGroup>();
            v.spacing = spacing; v.padding = new RectOffset(pad, pad, pad, pad);
            // Children get full width but keep their own heights. The LayoutElement heights set by
            // Button, Row and Slider therefore decide how tall each row is.
            v.childAlignment = align; v.childControlHeight = true; v.childControlWidth = true;
            v.childForceExpandHeight = false; v.childForceExpandWidth = true;
            return v;
        }
        public static HorizontalLayoutGroup HList(RectTransform rt, float spacing = 8f, int pad = 0)
        {
            var h = rt.gameObject.AddComponent<HorizontalLayoutGroup>();
            h.spacing = spacing; h.padding = new RectOffset(pad, pad, pad, pad);
            h.childAlignment = TextAnchor.MiddleLeft; h.childControlHeight = true; h.childControlWidth = true;
            // This is the reverse of VList: children fill the row's height, and each width comes
            // from the child's own preferred size.
            h.childForceExpandHeight = true; h.childForceExpandWidth = false;
            return h;
        }
        public static Text Row(Transform parent, string text, int size, Color c, float height = 30f, Font font = null,
                               TextAnchor align = TextAnchor.MiddleLeft)
        {
            // A layout-sized text line with no Shadow. Unlike Label, it is meant as a direct child
            // of a VList.
            var rt = Rect(parent, "Row", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            var le = rt.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = height; le.minHeight = height;
            var t = rt.gameObject.AddComponent<Text>();
            t.font = font ?? Body; t.text = text; t.fontSize = size; t.color = c;
            t.alignment = align; t.supportRichText = true; t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Wrap; t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }
        public static Image Bar(RectTransform rt, Color fill, Color back, out Image ghost)
        {
            var bg = rt.gameObject.AddComponent<Image>();
            bg.sprite = white; bg.color = back;
            // The ghost is created before the fill, so it draws behind it. Each has its own
            // fillAmount from 0 to 1. The caller updates the returned fill and the ghost passed
            // out, which both start full.
            ghost = Img(rt, new Color(1f, 1f, 1f, 0.55f), null, "Ghost");
            ghost.type = Image.Type.Filled; ghost.fillMethod = Image.FillMethod.Horizontal; ghost.fillAmount = 1f;
            var img = Img(rt, fill, null, "Fill");
            img.type = Image.Type.Filled; img.fillMethod = Image.FillMethod.Horizontal; img.fillAmount = 1f;
            var o = rt.gameObject.AddComponent<Outline>();
            o.effectColor = new Color(0f, 0f, 0f, 0.8f); o.effectDistance = new Vector2(1f, -1f);
            return img;
        }
        public static Slider Slider(Transform parent, string label, float min, float max, float value,
                                    Action<float> onChange, Func<float, string> fmt = null)
        {
            var row = Rect(parent, "Slider_" + label, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            var le = row.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = 44f; le.minHeight = 44f;
            var labelText = Label(row, label, 20, Bone, TextAnchor.MiddleLeft);
            labelText.rectTransform.anchorMax = new Vector2(0.42f, 1f);
            var valueText = Label(row, "", 20, Gold, TextAnchor.MiddleRight);
            valueText.rectTransform.anchorMin = new Vector2(0.86f, 0f);

            // The row is split by anchors: label from 0 to 0.42 of the width, track from 0.44 to
            // 0.84, value text from 0.86 to 1.
            var track = Rect(row, "Track", new Vector2(0.44f, 0.35f), new Vector2(0.84f, 0.65f), Vector2.zero, Vector2.zero);
            var bg = track.gameObject.AddComponent<Image>();
            bg.sprite = white; bg.color = new Color(0.15f, 0.16f, 0.22f);
            var fill = Img(Rect(track, "FillArea", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero), new Color(Gold.r, Gold.g, Gold.b, 0.85f), null, "Fill");
            // The handle sits in its own full-size area so the Slider can move it along the track.
            // It is a 16 by 26 box centred vertically at the left edge.
            var handle = Box(Rect(track, "HandleArea", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero),
                             "Handle", new Vector2(0f, 0.5f), Vector2.zero, new Vector2(16, 26));
            var himg = handle.gameObject.AddComponent<Image>();
            himg.sprite = white; himg.color = Bone;

            var s = track.gameObject.AddComponent<Slider>();
            s.fillRect = fill.rectTransform; s.handleRect = handle; s.targetGraphic = himg;
            // minValue and maxValue are set before value, so value is clamped to the caller's
            // range rather than to the default 0 to 1.
            s.minValue = min; s.maxValue = max; s.value = value;
            // Without a formatter the value shows two decimals, so 0.5 reads "0.50".
            fmt = fmt ?? (v => v.ToString("0.00"));
            valueText.text = fmt(value);
            // The listener is added after the initial value is set, so onChange is not called
            // during construction. onChange must be non-null, because it is invoked directly.
            s.onValueChanged.AddListener(v => { valueText.text = fmt(v); onChange(v); });
            return s;
        }
        public static Button Cycler(Transform parent, string label, string[] options, int index, Action<int> onChange)
        {
            int i = Mathf.Clamp(index, 0, options.Length - 1);
            // b is declared before the call so the click lambda can capture it. The lambda only
            // runs on a click, by which time b holds the button.
            Button b = null;
            b = Button(parent, $"{label}:  <color=#F2C66B>{options[i]}</color>", () =>
            {
                // The index wraps around: with three options, a click at index 2 goes back to 0.
                // Then the label is rewritten and the new index is reported.
                i = (i + 1) % options.Length;
                b.GetComponentInChildren<Text>().text = $"{label}:  <color=#F2C66B>{options[i]}</color>";
                onChange(i);
            }, 20, 44f);
            b.GetComponentInChildren<Text>().alignment = TextAnchor.MiddleLeft;
            return b;
        }

        public static ScrollRect Scroll(RectTransform area, out RectTransform content)
        {
            var sr = area.gameObject.AddComponent<ScrollRect>();
            var viewport = Fill(area, "Viewport");
            viewport.gameObject.AddComponent<RectMask2D>();
            // An almost invisible Image gives the viewport a raycast target, so dragging over
            // empty space between items still scrolls.
            viewport.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.01f);
            content = Rect(viewport, "Content", new Vector2(0, 1), new Vector2(1, 1), Vector2.zero, Vector2.zero);
            content.pivot = new Vector2(0.5f, 1f);
            // Content is pinned to the top edge, and its height follows its preferred size. It
            // only grows if the caller gives it a layout group or sized children.
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            sr.viewport = viewport; sr.content = content;
            sr.horizontal = false; sr.scrollSensitivity = 30f; sr.movementType = ScrollRect.MovementType.Clamped;
            return sr;
        }

        public static void Clear(Transform t)
        {
            // Destroy is deferred to the end of the frame, so the children are still present and
            // counted right after Clear returns.
            for (int i = t.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(t.GetChild(i).gameObject);
        }

        /// <summary>
        /// Only RGB is written and alpha is dropped, which gives the form that rich-text color tags
        /// take.
        /// </summary>
        public static string Hex(Color c) => "#" + ColorUtility.ToHtmlStringRGB(c);
    }
}
