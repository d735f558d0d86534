/*
 * Copies vehicles by turning each into a serializable record that keeps only its kind, then
 * building a fresh instance of that kind, so any other per-vehicle state is not carried over.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Game.Train {
    public abstract class Vehicle {
        /// <summary>
        /// The result has the input's order and length, and every element is a new object.
        /// </summary>
        public static List<Vehicle> DeepCopy(List<Vehicle> prototypeVehicles)
            => prototypeVehicles.Select(vehicle => new SavedVehicle(vehicle).Load()).ToList();
        public abstract bool HasControlPost { get; }

        [Serializable]
        public class SavedVehicle {
            public SavedVehicle(Vehicle vehicle) {
                // A vehicle matching none of these checks throws, which aborts the whole DeepCopy.
                if (vehicle is PassengerCar) {
                    this.type = VehicleType.Passenger;
                } else if (vehicle is CargoCar) {
                    this.type = VehicleType.Cargo;
                } else if (vehicle is Locomotive) {
                    this.type = VehicleType.Locomotive;
                } else {
                    throw new Exception("Cannot save type " + vehicle);
                }
            }
            public Vehicle Load() {
                // The default arm is reached only if type holds a value outside the enum.
                return type switch {
                    VehicleType.Cargo => new CargoCar(),
                    VehicleType.Passenger => new PassengerCar(),
                    VehicleType.Locomotive => new Locomotive(),
                    _ => throw new Exception("Cannoed load vehicel type " + this.type),
                };
            }

            private enum VehicleType {
                Passenger,
                Cargo,
                Locomotive
            }
            /// <summary>
            /// This is the only state saved, and it is set once in the constructor.
            /// </summary>
            private readonly VehicleType type;
        }
    }
}
