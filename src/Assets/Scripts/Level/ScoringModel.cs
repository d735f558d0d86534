/*
 * Lists the three ways a level can score the player.
 */
namespace Game.Level
{
    public enum ScoringModel
    {
        NONE,
        DECREASING_SCORE,
        ECONOMY
    }
}
