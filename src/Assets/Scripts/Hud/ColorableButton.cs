/*
 * Presents a Button's Image through Colorable: the current color reads and writes the image, the
 * default is the button's normal color captured at construction, and the alternative is the shared
 * highlight color.
 */
using Game.Board;
using UIElements;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Hud
{
    public class ColorableButton : Colorable
    {
        readonly Image image;
        readonly Colors Colors;

        public ColorableButton(Button button, Colors colors)
        {
            image = button.GetComponent<Image>();
            Colors = colors;
            DefaultColor = button.colors.normalColor;
        }

        public Color CurrentColor
        {
            get { return image.color; }
            set { image.color = value; }
        }

        public Color DefaultColor { get; }
        public Color AlternativeColor { get { return Colors.HighlightedColor; } }
    }
}
