/*
 * Holds the level name LevelController.Start loads; static, mutable, default campaign.
 */
namespace Game
{
    public static class LevelConfiguration
    {
        public static string CurrentLevel = "campaign";
    }
}
