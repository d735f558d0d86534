using System;
using UnityEngine;

namespace Game.Board.Build
{
    /// <summary>
    /// Colours of the grid cells in the build mode.
    /// </summary>
    [Serializable]
    public class GridColors
    {
        public Color DefaultColor = new Color(1f, 1f, 1f, 0.1f);
        public Color HighlighColor = new Color(1f, 1f, 1f, 0.5f);
        public Color SelectedColor = new Color(1f, 0.8f, 0f, 0.6f);
        public Color PossibleBuildColor = new Color(0f, 0.8f, 0.3f, 0.4f);
    }
}
