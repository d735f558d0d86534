/*
 * Keeps one TrainsPanelItem per Id returned by ItemGetter, which must be assigned before the first
 * Update. Each frame new Ids get items, Ids no longer returned are cleared, and the empty-list
 * text shows when the getter returns nothing.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Game.Hud.Menu
{
	public class TrainList : MonoBehaviour
	{
		public TrainsPanelItem TrainsPanelItem;
		public GameObject Content;
		public TextMeshProUGUI ZeroText;
		public Func<IEnumerable<TrainsPanelItem.DisplayableItem>> ItemGetter;

		private readonly Dictionary<string, TrainsPanelItem> items = new Dictionary<string, TrainsPanelItem>();

		private void Update()
		{
			var nonUpdatedTrains = new List<string>(items.Keys);

			var any = false;

			ItemGetter().ForEach(trainLike =>
			{
				CheckOrCreate(trainLike, Content);
				nonUpdatedTrains.Remove(trainLike.Id);
				any = true;
			});
			
			nonUpdatedTrains.ForEach(id =>
			{
				items[id].Clear();
				items.Remove(id);
			});
			
			ZeroText.gameObject.SetActive(!any);
		}

		private void CheckOrCreate(TrainsPanelItem.DisplayableItem displayable, GameObject contentPanel)
		{
			// Existing items keep the Displayable they were created with; only new Ids are
			// instantiated.
			if (items.ContainsKey(displayable.Id))
			{
				return;
			}

			var newItem = Object.Instantiate(TrainsPanelItem);
			newItem.Displayable = displayable;
			newItem.transform.SetParent(contentPanel.transform, false);
			items[displayable.Id] = newItem;
		}
	}
}
