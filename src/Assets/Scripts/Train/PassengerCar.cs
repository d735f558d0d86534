/*
 * Vehicle subtype whose HasControlPost always returns false.
 */
namespace Game.Train {
public class PassengerCar : Vehicle {
	public PassengerCar() { }
	public override bool HasControlPost { get { return false; } }
}
}
