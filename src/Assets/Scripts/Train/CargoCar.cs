/*
 * Vehicle subtype whose HasControlPost always returns false.
 */
namespace Game.Train {
public class CargoCar : Vehicle {
	public CargoCar() { }
	public override bool HasControlPost { get { return false; } }
}
}
