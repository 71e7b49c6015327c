// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements), which can't be had here: a real
// element tree whose bounds and resolved style the game (the host program) sets.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum DisplayStyle
    {
        Flex,
        None
    }

    public enum Visibility
    {
        Visible,
        Hidden
    }

    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        Visibility visibility { get; }
        float opacity { get; }
    }

    public interface IPanel
    {
        VisualElement visualTree { get; }
    }

    public class VisualElement
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly List<string> _classes = new List<string>();
        private IPanel _rootOf;

        public string name { get; set; }
        public VisualElement parent { get; private set; }
        public IPanel panel => parent != null ? parent.panel : _rootOf;
        public int childCount => _children.Count;
        /// <summary>
        /// This is settable here; in Unity worldBound is read-only and comes from layout.
        /// </summary>
        public Rect worldBound { get; set; }
        public Style style { get; } = new Style();
        /// <summary>
        /// This returns the inline style itself, so a change shows at once; Unity's resolved values
        /// change only after layout.
        /// </summary>
        public IResolvedStyle resolvedStyle => style;

        public VisualElement ElementAt(int index) => _children[index];

        public void Add(VisualElement child)
        {
            child.RemoveFromHierarchy();
            child.parent = this;
            _children.Add(child);
        }

        public void RemoveFromHierarchy()
        {
            parent?._children.Remove(this);
            parent = null;
        }

        public void AddToClassList(string className) => _classes.Add(className);

        public IEnumerable<string> GetClasses() => _classes;

        public sealed class Style : IResolvedStyle
        {
            public DisplayStyle display { get; set; }
            public Visibility visibility { get; set; }
            public float opacity { get; set; } = 1f;
        }

        internal sealed class Panel : IPanel
        {
            public Panel()
            {
                visualTree = new VisualElement { _rootOf = this };
            }

            public VisualElement visualTree { get; }
        }
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; }
    }

    public class UIDocument : MonoBehaviour
    {
        public UIDocument()
        {
            new VisualElement.Panel().visualTree.Add(rootVisualElement);
        }

        public VisualElement rootVisualElement { get; } = new VisualElement();
    }
}
