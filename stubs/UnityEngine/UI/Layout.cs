// Stand-in for Unity's uGUI layout components: they hold their settings; children are not arranged (nothing in the game reads laid-out positions back).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public TextAnchor childAlignment { get; set; } = TextAnchor.UpperLeft;

        internal override void OnStandInAdded() { UIUtil.EnsureRect(this); }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class LayoutElement : UIBehaviour
    {
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained = 0, PreferredSize = 2 }
        /// <summary>
        /// PreferredSize leaves the rect's size alone in this stub, while Unity's ContentSizeFitter
        /// resizes the rect to its content's preferred height.
        /// </summary>
        public FitMode verticalFit { get; set; } = FitMode.Unconstrained;

        internal override void OnStandInAdded() { UIUtil.EnsureRect(this); }
    }
}
