/*
 * Vehicle subtype whose HasControlPost always returns true, unlike both car types.
 */
using UnityEngine;

namespace Game.Train {
public class Locomotive : Vehicle {
	public Locomotive() {}
	
	public override bool HasControlPost { get { return true; } }
}
}
