// Stand-in for Unity's UI package (UnityEngine.UI), which can't be had here: components that
// hold what is set on them; the host program plays the event system that delivers clicks.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    /// <summary>
    /// Setting these scales nothing here, while Unity's CanvasScaler resizes the canvas from them.
    /// </summary>
    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode
        {
            ScaleWithScreenSize
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight
        }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : Behaviour
    {
    }

    public class Graphic : Behaviour
    {
        public Color color { get; set; }
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
    }

    public class Text : Graphic
    {
        public string text { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public class Selectable : Behaviour
    {
        public enum Transition
        {
            None
        }

        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; }
    }

    public class Button : Selectable
    {
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public class ButtonClickedEvent
        {
            private readonly List<Action> _listeners = new List<Action>();

            public void AddListener(Action call) => _listeners.Add(call);

            public void Invoke() => _listeners.ForEach(listener => listener());
        }
    }
}
