// Stand-in for Unity's UI components (namespace UnityEngine.UI): plain values that the player's part reads and clicks.
using System;

namespace UnityEngine.UI;

public class Text : Component
{
    public string text;
}

public class Slider : Component
{
    public float value;
}

public class Button : Component
{
    public bool interactable = true;
    public ButtonClickedEvent onClick = new ButtonClickedEvent();

    public class ButtonClickedEvent
    {
        private Action listeners;

        public void AddListener(Action listener)
        {
            listeners += listener;
        }

        public void RemoveAllListeners()
        {
            listeners = null;
        }

        public void Invoke()
        {
            listeners?.Invoke();
        }
    }
}
