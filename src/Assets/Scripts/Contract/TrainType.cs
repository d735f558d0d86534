namespace Game.Contract
{
    /// <summary> Kind of train; the order is the order of the weight columns in a level's station table. </summary>
    public enum TrainType
    {
        FREIGHT,
        IC,
        REG,
        COMMUTER
    }
}
