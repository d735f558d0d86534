/*
 * Names the two operation modes of a train; Regular is zero, so it is the enum's default value.
 */
namespace Game.Train
{
    public enum OperationMode
    {
        Regular = 0,
        Shunting
    }
}
