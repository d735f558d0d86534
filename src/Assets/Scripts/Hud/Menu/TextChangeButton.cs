/*
 * Swaps a label to ChangeText while the pointer hovers over a non-interactable button and restores
 * the old text when the pointer leaves.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Game.Hud.Menu
{
	public class TextChangeButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
	{
		public TextMeshProUGUI Text;
		public string ChangeText = "Change it";
		public Button Button;
		private string previousText;

		public void OnPointerEnter(PointerEventData eventData)
		{
			if (Button.interactable) { return; }

			previousText = Text.text;
			Text.SetText(ChangeText);
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			// previousText is null unless a swap happened, so exit restores only text that enter
			// replaced.
			if (previousText == null) { return; }

			Text.SetText(previousText);
			previousText = null;
		}
	}
}
