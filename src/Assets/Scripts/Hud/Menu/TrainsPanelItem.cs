/*
 * Shows one train row in a menu list. Every frame it copies the number, destination and speed of
 * its DisplayableItem into text fields. Clicks go through a detector that calls either the item's
 * OnClick or its OnDoubleClick.
 */
using System;
using Game.Schedule;
using Game.Train;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;

namespace Game.Hud.Menu
{
	public class TrainsPanelItem : MonoBehaviour
	{
		public TextMeshProUGUI ReportingNumber;
		public TextMeshProUGUI Destination;
		public TextMeshProUGUI Speed;

		public DisplayableItem Displayable;
		private SecondClickDetector secondClickDetector;

		private void Awake()
		{
			secondClickDetector = new SecondClickDetector();
		}

		private void Update()
		{
			ReportingNumber.text = Displayable.ReportingNumber;
			// Speed is multiplied by 3.6 and rounded, so 10 is shown as "36 kmph"; a null speed
			// leaves the field blank.
			Speed.text = Displayable.CurrentSpeed == null ? string.Empty : string.Format("{0:0} kmph",Displayable.CurrentSpeed*3.6);
			this.Destination.text = Displayable.Destination == null? string.Empty : string.Format("to {0}", Displayable.Destination);
		}

		public void Clear()
		{
			// Destroys the whole row GameObject, so this item cannot be used afterwards.
			Destroy(gameObject);
		}

		[UsedImplicitly]
		public void OnClick()
		{
			secondClickDetector.ButtonClicked(Displayable);
		}

		public interface DisplayableItem
		{
			string Id { get; }

			string ReportingNumber { get; }

			string Destination { get; }

			double? CurrentSpeed { get; }
			Action OnClick { get; }
			Action OnDoubleClick { get; }
		}

		private class SecondClickDetector
		{
			private object lastClicked;
			private float lastClick;

			public void ButtonClicked(DisplayableItem clicked)
			{
				// A click on any item other than the last one fires OnClick. A repeat click on the
				// same item fires OnDoubleClick and resets, so a third click counts as a first
				// click again.
				if (lastClicked == null || lastClicked != clicked)
				{
					clicked.OnClick();
					lastClicked = clicked;
					return;
				}

				clicked.OnDoubleClick();
				lastClicked = null;
			}
		}
	}
}
