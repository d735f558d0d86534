namespace Game.Railroad
{
    /// <summary>
    /// Direction of travel on the board. East = 0 and West = 1 index the eastgoing/westgoing graphs in DistanceMatrix.
    /// </summary>
    public enum RailroadDirection
    {
        East = 0,
        West = 1,

        A = East,
        B = West,
        Forward = East,
        Backward = West,
        Even = East,
        Odd = West
    }
}
