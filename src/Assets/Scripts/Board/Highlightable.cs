using UnityEngine;

namespace Game.Board
{
    /// <summary>
    /// The drawn side of a node on the board.
    /// </summary>
    public interface Highlightable
    {
        void PossibleToBuy();
        void PossibleToRoute();
        void HighlightForRoute();
        void Deselect();
        void Refresh();
        Vector3 GetPosition();
        void Clear();
        void SetName(string nodeName);
        Bounds GetBounds();
    }
}
