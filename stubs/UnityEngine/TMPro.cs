// Stand-in for the Unity engine: TextMesh Pro texts and dropdown as plain data holders.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        [field: SerializeField]
        public string text { get; set; }

        [field: SerializeField]
        public TextAlignmentOptions alignment { get; set; }

        /// <summary>
        /// Always an empty box at the origin here, as no text is laid out; TextMesh Pro gives the
        /// extent of the rendered text.
        /// </summary>
        public Bounds textBounds => new Bounds();

        public void SetText(string sourceText) => text = sourceText;

        public void ForceMeshUpdate()
        {
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text
    {
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        TopRight = 260
    }

    public class TMP_Dropdown : Selectable
    {
        [SerializeField]
        private List<OptionData> m_Options = new List<OptionData>();

        [SerializeField]
        private int m_Value;

        [field: SerializeField]
        public UnityEngine.Events.UnityEvent<int> onValueChanged { get; set; } = new UnityEngine.Events.UnityEvent<int>();

        public List<OptionData> options => m_Options;

        // as in Unity, a change of value (kept within the options) calls the listeners
        public int value
        {
            get => m_Value;
            set
            {
                if (value == m_Value || m_Options.Count == 0)
                {
                    return;
                }
                m_Value = Math.Clamp(value, 0, m_Options.Count - 1);
                onValueChanged.Invoke(m_Value);
            }
        }

        [Serializable]
        public class OptionData
        {
            [SerializeField]
            private string m_Text;

            public OptionData(string text)
            {
                m_Text = text;
            }

            public string text => m_Text;
        }
    }
}
