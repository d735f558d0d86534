/*
 * Returns the opposite of East or West, and throws ArgumentOutOfRangeException for any other
 * direction value.
 */
using System;

namespace Game.Railroad {
    internal static class RailroadDirectionExtension {
        public static RailroadDirection Opposite(this RailroadDirection direction) {
            switch (direction) {
                case RailroadDirection.East: return RailroadDirection.West;
                case RailroadDirection.West: return RailroadDirection.East;
                default: throw new ArgumentOutOfRangeException(nameof(direction), direction, null);
            }
        }
    }
}
