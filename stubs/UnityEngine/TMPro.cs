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

        [field: SerializeField]
        public int value { get; set; }

        public List<OptionData> options => m_Options;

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
