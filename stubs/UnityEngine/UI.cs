// Stand-in for the Unity engine: UI widgets as plain data holders.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        [field: SerializeField]
        public Color color { get; set; } = Color.white;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
    }

    [Serializable]
    public struct ColorBlock
    {
        [field: SerializeField]
        public Color normalColor { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour
    {
        [field: SerializeField]
        public Image image { get; set; }

        [field: SerializeField]
        public bool interactable { get; set; } = true;

        [field: SerializeField]
        public ColorBlock colors { get; set; } = new ColorBlock { normalColor = Color.white };
    }

    public class Button : Selectable
    {
        [field: SerializeField]
        public Events.UnityEvent onClick { get; set; } = new Events.UnityEvent();
    }

    public class Toggle : Selectable
    {
        [SerializeField]
        private bool m_IsOn;

        [field: SerializeField]
        public Events.UnityEvent<bool> onValueChanged { get; set; } = new Events.UnityEvent<bool>();

        // as in Unity, a change of value calls the listeners
        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn == value)
                {
                    return;
                }
                m_IsOn = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public class Slider : Selectable
    {
        [SerializeField]
        private float m_Value;

        [field: SerializeField]
        public float minValue { get; set; }

        [field: SerializeField]
        public float maxValue { get; set; } = 1f;

        public float value
        {
            get => m_Value;
            // Only clamps; Unity's setter also raises onValueChanged, which this stub lacks.
            // Math.Clamp throws when minValue is greater than maxValue, where Unity's clamp does
            // not throw.
            set => m_Value = Math.Clamp(value, minValue, maxValue);
        }
    }

    // finds a canvas's graphics under the pointer for the event system (which here never sees the pointer)
    public class GraphicRaycaster : UIBehaviour
    {
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        [field: SerializeField]
        public float preferredWidth { get; set; } = -1f;
    }
}
