/*
 * Flips the slider's value on pointer press, so 0 becomes 1 and 0.3 becomes 0.7.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Game.Hud
{
	public class SliderClickChange : MonoBehaviour, IPointerDownHandler {
		public Slider Slider;

		public void OnPointerDown(PointerEventData eventData) {
			Slider.value = 1 - Slider.value;
		}
	}
}
