// Stand-in for Unity's RectTransform and RectTransformUtility: anchor/offset relations, rect sizes derived from the parent rect (the canvas root takes the screen size over the canvas scale), and screen-space mapping for overlay canvases. Rotation is not taken into account.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        Vector2 aMin = new Vector2(0.5f, 0.5f), aMax = new Vector2(0.5f, 0.5f), piv = new Vector2(0.5f, 0.5f);
        Vector2 size = new Vector2(100f, 100f), pos = new Vector2(0f, 0f);

        public Vector2 anchorMin { get => aMin; set => aMin = value; }
        public Vector2 anchorMax { get => aMax; set => aMax = value; }
        public Vector2 pivot { get => piv; set => piv = value; }
        public Vector2 sizeDelta { get => size; set => size = value; }
        public Vector2 anchoredPosition { get => pos; set => pos = value; }

        public Vector2 offsetMin
        {
            get => new Vector2(pos.x - size.x * piv.x, pos.y - size.y * piv.y);
            set
            {
                var cur = offsetMin;
                float dx = value.x - cur.x, dy = value.y - cur.y;
                size = new Vector2(size.x - dx, size.y - dy);
                pos = new Vector2(pos.x + dx * (1f - piv.x), pos.y + dy * (1f - piv.y));
            }
        }
        public Vector2 offsetMax
        {
            get => new Vector2(pos.x + size.x * (1f - piv.x), pos.y + size.y * (1f - piv.y));
            set
            {
                var cur = offsetMax;
                float dx = value.x - cur.x, dy = value.y - cur.y;
                size = new Vector2(size.x + dx, size.y + dy);
                pos = new Vector2(pos.x + dx * piv.x, pos.y + dy * piv.y);
            }
        }

        public Rect rect { get { var s = RectSize; return new Rect(-piv.x * s.x, -piv.y * s.y, s.x, s.y); } }

        RectTransform ParentRect => parent as RectTransform;

        /// <summary>Scale of a root rect: its CanvasScaler's factor, else 1.</summary>
        internal float RootScale
        {
            get
            {
                var scaler = GetComponent<UnityEngine.UI.CanvasScaler>();
                return scaler != null && scaler.enabled ? scaler.ScaleFactor : 1f;
            }
        }

        internal Vector2 RectSize
        {
            get
            {
                var p = ParentRect;
                // Here every parentless rect takes the screen size over the root scale. In Unity
                // only a screen-space canvas drives its root rect that way, and other root rects
                // keep sizeDelta as their size.
                if (p == null) { float s = RootScale; return new Vector2(Screen.width / s, Screen.height / s); }
                var ps = p.RectSize;
                return new Vector2(ps.x * (aMax.x - aMin.x) + size.x, ps.y * (aMax.y - aMin.y) + size.y);
            }
        }

        /// <summary>Screen position of this rect's pivot and the screen pixels per local unit.</summary>
        internal void ScreenFrame(out Vector2 pivotOnScreen, out Vector2 scale)
        {
            var p = ParentRect;
            if (p == null)
            {
                float s = RootScale;
                pivotOnScreen = new Vector2(piv.x * Screen.width, piv.y * Screen.height);
                scale = new Vector2(s, s);
                return;
            }
            p.ScreenFrame(out var pp, out var ps);
            var psz = p.RectSize;
            var pv = p.pivot;
            float lx = -pv.x * psz.x + psz.x * (aMin.x + (aMax.x - aMin.x) * piv.x) + pos.x;
            float ly = -pv.y * psz.y + psz.y * (aMin.y + (aMax.y - aMin.y) * piv.y) + pos.y;
            pivotOnScreen = new Vector2(pp.x + lx * ps.x, pp.y + ly * ps.y);
            var ls = localScale;
            scale = new Vector2(ps.x * ls.x, ps.y * ls.y);
        }
    }

    public static class RectTransformUtility
    {
        // The camera is ignored: every canvas is treated as a screen-space overlay.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = new Vector2(0f, 0f);
            if (rect == null) return false;
            rect.ScreenFrame(out var p, out var s);
            if (s.x == 0f || s.y == 0f) return false;
            localPoint = new Vector2((screenPoint.x - p.x) / s.x, (screenPoint.y - p.y) / s.y);
            return true;
        }
    }
}
