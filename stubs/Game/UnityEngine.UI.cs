/*
 * Stand-in for Unity's UI library (UnityEngine.UI), which can't be had here: plain data holders for
 * the image, text, input field and button that src/ and the host example use. Nothing is drawn.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite;
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Type type;
        public bool preserveAspect;
    }

    public class Text : Behaviour
    {
        public string text = "";
        public Color color = Color.white;
    }

    public class InputField : Behaviour
    {
        public string text = "";
        public int caretPosition;
    }

    public class Button : Behaviour
    {
        public class ButtonClickedEvent
        {
            readonly List<Action> m_calls = new List<Action>();
            public void AddListener(Action call) => m_calls.Add(call);
            public void Invoke() { foreach (Action call in m_calls.ToArray()) call(); }
        }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }
}
