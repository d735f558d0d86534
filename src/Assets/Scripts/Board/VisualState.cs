/*
 * Names the states in which a board element can be drawn, from hidden and normal to highlighted
 * for buying, routing or speed.
 */
namespace Game.Board
{
    public enum VisualState
    {
        Normal,
        Hidden,
        Selected,
        PossibleToBuy,
        HighlightedForBuy,
        PossibleRouteDestination,
        HighlightedForRouteDestination,
        BySpeed,
        HighlightedBySpeed
    }
}
