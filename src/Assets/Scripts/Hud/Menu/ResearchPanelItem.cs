/*
 * One research entry that redraws its title, description, progress text and slider from its Item
 * every frame and colours its background by state; clicking it starts that research.
 */
using Game.Board;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Hud.Menu
{
	public class ResearchPanelItem : MonoBehaviour
	{
		public TextMeshProUGUI Title;
		public TextMeshProUGUI Description;
		public TextMeshProUGUI ProgressText;
		public Slider Slider;
		public Colors Colors;
		public Image Background;
		public ResearchController ResearchController;
		public ResearchController.ResearchItem Item;

		private void Awake()
		{
			// Both references come from the current GameController, replacing any values set in
			// the inspector.
			Colors = GameController.Current.Colors;
			ResearchController = GameController.Current.ResearchController;
		}

		private void Update()
		{
			// An entry with no research assigned shows nothing.
			if (Item == null)
			{
				return;
			}

			Title.text = Item.Title;
			Description.text = Item.Description;
			ProgressText.text = string.Format("{0} / {1}", Item.Points, Item.PointsNeeded);
			Slider.minValue = 0;
			Slider.maxValue = Item.PointsNeeded;
			Slider.value = Item.Points;

			// Background priority is finished, then the research in progress, then unavailable,
			// else white.
			if (Item.IsFinished())
			{
				Background.color = Colors.PanelCompletedColor;
			}
			else if (ResearchController.CurrentResearch != null && ResearchController.CurrentResearch == Item)
			{
				Background.color = Colors.PanelSelectedColor;
			}
			else if (!ResearchController.IsAvailable(Item))
			{
				Background.color = Colors.PanelDisabledColor;
			}
			else
			{
				Background.color = Color.white;
			}
		}


		[UsedImplicitly]
		public void ResearchButtonClicked()
		{
			ResearchController.StartResearch(Item);
		}
	}
}
