/*
 * Gives fixed properties for each TrainType: display name, short prefix, cargo and passenger car
 * counts, maximum speed, a duration factor and whether the train runs both ways. Each property is
 * a separate switch, so a new TrainType has to be added to every method. A type left out of a
 * switch falls to its default: null text, zero cars, speed 0, factor 1 or one direction.
 */
namespace Game.Contract {
    /// <summary>
    /// modular train definition
    /// </summary>
    public static class TrainTypeConfig {
        public static string Name(TrainType type) {
            switch (type) {
                case TrainType.FREIGHT:
                    return "Freight";
                case TrainType.IC:
                    return "InterCity";
                case TrainType.REG:
                    return "Regional";
                case TrainType.COMMUTER:
                    return "Commuter";
                default:
                    return null;
            }
        }

        public static string Prefix(TrainType type) {
            switch (type) {
                case TrainType.FREIGHT:
                    return "Fr";
                case TrainType.IC:
                    return "IC";
                case TrainType.REG:
                    return "Reg";
                case TrainType.COMMUTER:
                    return "Com";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Only freight trains have cargo cars, four of them; the passenger types have none.
        /// </summary>
        public static int CargoCars(TrainType type) {
            switch (type) {
                case TrainType.FREIGHT:
                    return 4;
                case TrainType.IC:
                    return 0;
                case TrainType.REG:
                    return 0;
                case TrainType.COMMUTER:
                    return 0;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Freight has no passenger cars; InterCity, Regional and Commuter have 5, 4 and 3.
        /// </summary>
        public static int PassengerCars(TrainType type) {
            switch (type) {
                case TrainType.FREIGHT:
                    return 0;
                case TrainType.IC:
                    return 5;
                case TrainType.REG:
                    return 4;
                case TrainType.COMMUTER:
                    return 3;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// A type not listed gets speed 0.
        /// </summary>
        public static int MaxSpeed(TrainType type) {
            switch (type) {
                case TrainType.FREIGHT:
                    return 80;
                case TrainType.IC:
                    return 200;
                case TrainType.REG:
                    return 160;
                case TrainType.COMMUTER:
                    return 120;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// InterCity is the only type whose factor differs from the default of 1.
        /// </summary>
        public static double DurationFactor(TrainType type) {
            switch (type) {
                case TrainType.FREIGHT:
                    return 1;
                case TrainType.IC:
                    return 1.63;
                case TrainType.REG:
                    return 1;
                case TrainType.COMMUTER:
                    return 1;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Commuter is the only type that returns true.
        /// </summary>
        public static bool Bidirectional(TrainType type) {
            switch (type) {
                case TrainType.FREIGHT:
                    return false;
                case TrainType.IC:
                    return false;
                case TrainType.REG:
                    return false;
                case TrainType.COMMUTER:
                    return true;
                default:
                    return false;
            }
        }
    }
}
