namespace Game.Train
{
    /// <summary> Why a train is held at speed zero; a train moves only while it has none. </summary>
    public enum StopReason
    {
        Station,
        Semaphore,
        TrackEnd,
        AutoBlock,
        Train,
        /// <summary>
        /// Set while too fast to turn; Move turns and clears it.
        /// </summary>
        Reversing
    }
}
