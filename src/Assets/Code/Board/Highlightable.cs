using UnityEngine;

namespace Game.Board
{
    /// <summary>
    /// The drawn side of a node on the board.
    /// </summary>
    public interface Highlightable
    {
        void Hide();
        void PossibleToBuy();
        void PossibleToRoute();
        void HighlightForRoute();
        void HighlightForBuild();
        void Deselect();
        void Select();
        void Refresh();
        bool IsHighlighted();
        Vector3 GetPosition();
        void Clear();
        void SetName(string nodeName);
        Bounds GetBounds();
    }
}
