namespace Game.Contract
{
    /// <summary>
    /// Where a contracted train comes from and where it goes: ARRIVE_* enters from the border, SPAWN_* appears in its
    /// origin station; *_EXIT leaves across the border, *_DISAPPEAR vanishes at its destination, ARRIVE_KEEP stays at
    /// its terminus to be reused, REUSE_EXIT takes over such a kept train and leaves across the border.
    /// </summary>
    public enum ReuseMode
    {
        /// <summary>
        /// Declaration order fixes the underlying values, ARRIVE_EXIT 0 through REUSE_EXIT 5.
        /// </summary>
        ARRIVE_EXIT,
        ARRIVE_DISAPPEAR,
        ARRIVE_KEEP,
        SPAWN_EXIT,
        SPAWN_DISAPPEAR,
        REUSE_EXIT
    }
}
