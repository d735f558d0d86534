/*
 * Presents a TextMeshProUGUI through Colorable: the current color is the text's own, the default
 * is the color the text had at construction, and the alternative is the shared highlight color.
 */
using Game.Board;
using TMPro;
using UIElements;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Hud
{
    public class ColorableText : Colorable
    {
        readonly TextMeshProUGUI text;
        readonly Colors Colors;

        public ColorableText(TextMeshProUGUI text, Colors colors)
        {
            this.text = text;
            Colors = colors;
            DefaultColor = text.color;
        }

        public Color CurrentColor
        {
            get { return text.color; }
            set { text.color = value; }
        }

        public Color DefaultColor { get; }
        public Color AlternativeColor { get { return Colors.HighlightedColor; } }
    }
}
