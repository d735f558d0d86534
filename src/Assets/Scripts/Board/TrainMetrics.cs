/*
 * Holds shared train sizes; SafetyMargin and Elevator copy PieceLength and Elevation once, at type
 * initialization.
 */
using UnityEngine;

namespace Game.Board
{
    public static class TrainMetrics
    {
        public static float TrainHeight = 40;
        public static float Elevation = .5f;
        public static float PieceLength = 40;
        public static float SafetyMargin = PieceLength;
        public static Vector3 Elevator = new Vector3(0, Elevation, 0);
    }
}
