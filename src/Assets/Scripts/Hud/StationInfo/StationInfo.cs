/*
 * Shows the selected station's name and auto-accept toggle, and passes the station to the timeline
 * every frame. The name and toggle value are refreshed only when the station changes, so a
 * player's edit to the toggle is not overwritten each frame. Reset clears the selection and hides
 * the panel.
 */
using System;
using Game.Hud.Menu;
using Game.Railroad;
using Game.Schedule;
using Game.Train;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Game.Hud.StationInfo
{
	[RequireComponent(typeof(CanvasGroup))]
	public class StationInfo : MonoBehaviour
	{
		[NonSerialized]
		public Station Station;

		public TextMeshProUGUI StationName;
		public Toggle AutoAcceptToggle;

		public ResearchController ResearchController;
		public Timeline Timeline;

		private Station displayedStation;

		public void Update()
		{
			// Assigned before the null check so the timeline is cleared too.
			Timeline.Station = Station;
			if (Station == null)
			{
				return;
			}

			if (Station != displayedStation)
			{
				StationName.text = "Station " + Station.Name;
				AutoAcceptToggle.isOn = Station.AutoAccept;
				displayedStation = Station;
			}

			// The toggle is editable only in Routing mode and shown only once AutomationAutoAccept
			// is researched.
			var switchEnabled = GameController.Current.CurrentGameMode == GameController.GameMode.Routing;
			AutoAcceptToggle.interactable = switchEnabled;
			AutoAcceptToggle.gameObject.SetActive(ResearchController.HasResearched(ResearchController.Research.AutomationAutoAccept));
		}

		public ScheduledTrain MostImportantDisplayedTrain
		{
			get { return Timeline.MostImportantDisplayedTrain; }
		}

		public void Reset()
		{
			this.Station = null;
			// Clearing displayedStation forces a full refresh even if the same station is selected
			// again.
			this.displayedStation = null;
			var rectTransform = GetComponent<RectTransform>();
			// Only x is reset to 0; y and z are kept.
			rectTransform.localPosition = new Vector3(0, rectTransform.localPosition.y, rectTransform.localPosition.z);
			this.gameObject.SetActive(false);
		}

		[UsedImplicitly]
		public void AutoAcceptContractsChanged()
		{
			this.Station.AutoAccept = AutoAcceptToggle.isOn;
		}
	}
}
