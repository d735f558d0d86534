/*
 * Presents an Image through Colorable: the current color is the image's own, the default is the
 * color the image had at construction, and the alternative is the shared highlight color.
 */
using Game.Board;
using UIElements;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Hud
{
    public class ColorableImage : Colorable
    {
        readonly Image image;
        readonly Colors Colors;

        public ColorableImage(Image image, Colors colors)
        {
            this.image = image;
            Colors = colors;
            DefaultColor = image.color;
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
