// Stand-in for Unity's legacy UI Text and TextGenerator: text settings are held, and preferred sizes are plain estimates (a glyph is half the font size wide, a line 1.15 font sizes tall).
using System;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap }
    public enum VerticalWrapMode { Truncate, Overflow }

    public struct TextGenerationSettings
    {
        internal int fontSize;
        internal float lineSpacing;
        internal bool richText;
        internal float scaleFactor;
        internal HorizontalWrapMode horizontalOverflow;
        internal Vector2 generationExtents;
    }

    public sealed class TextGenerator
    {
        internal const float GlyphWidth = 0.5f, LineHeight = 1.15f;
        static readonly Regex Tags = new Regex(@"</?(b|i|size|color|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);

        internal static string Visible(string str, bool richText)
            => string.IsNullOrEmpty(str) ? "" : richText ? Tags.Replace(str, "") : str;

        static float Px(TextGenerationSettings s) => (s.fontSize > 0 ? s.fontSize : 14) * (s.scaleFactor > 0f ? s.scaleFactor : 1f);

        /// <summary>Widest line, in pixels.</summary>
        internal float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            int longest = 0;
            foreach (var line in Visible(str, settings.richText).Split('\n')) longest = Math.Max(longest, line.TrimEnd('\r').Length);
            return longest * Px(settings) * GlyphWidth;
        }

        /// <summary>Height in pixels of the text word-wrapped into the extents' width (when wrapping).</summary>
        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            string text = Visible(str, settings.richText);
            if (text.Length == 0) return 0f;
            float px = Px(settings);
            float width = settings.generationExtents.x * (settings.scaleFactor > 0f ? settings.scaleFactor : 1f);
            int maxChars = settings.horizontalOverflow == HorizontalWrapMode.Wrap && width > 0f
                ? Math.Max(1, (int)(width / (px * GlyphWidth))) : int.MaxValue;
            int lines = 0;
            foreach (var raw in text.Split('\n')) lines += WrappedLines(raw.TrimEnd('\r'), maxChars);
            float spacing = settings.lineSpacing != 0f ? settings.lineSpacing : 1f;
            return lines * px * LineHeight * spacing;
        }

        static int WrappedLines(string para, int maxChars)
        {
            if (para.Length <= maxChars) return 1;
            int lines = 1, col = 0;
            foreach (var word in para.Split(' '))
            {
                int w = word.Length;
                int need = col == 0 ? w : col + 1 + w;
                if (need <= maxChars) { col = need; continue; }
                if (col > 0) { lines++; col = 0; }
                // A word longer than a line breaks across lines.
                while (w > maxChars) { lines++; w -= maxChars; }
                col = w;
            }
            return lines;
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        TextGenerator layoutGen;
        string txt = "";

        public string text { get => txt; set => txt = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;
        public VerticalWrapMode verticalOverflow { get; set; } = VerticalWrapMode.Truncate;
        public bool supportRichText { get; set; } = true;
        public float lineSpacing { get; set; } = 1f;

        public TextGenerator cachedTextGeneratorForLayout => layoutGen ??= new TextGenerator();

        /// <summary>The canvas scale factor: pixels per canvas unit.</summary>
        public float pixelsPerUnit
        {
            get
            {
                // The canvas scale factor is returned whatever the font. Unity does that only for
                // a dynamic font or no font, and for a non-dynamic font it returns the font's own
                // size over fontSize.
                for (var t = transform; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) return c.ScaleFactor;
                }
                return 1f;
            }
        }

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            return new TextGenerationSettings
            {
                fontSize = fontSize, lineSpacing = lineSpacing, richText = supportRichText,
                scaleFactor = pixelsPerUnit, horizontalOverflow = horizontalOverflow, generationExtents = extents,
            };
        }

        public float preferredWidth
            => cachedTextGeneratorForLayout.GetPreferredWidth(text, GetGenerationSettings(new Vector2(0f, 0f))) / pixelsPerUnit;
    }
}
