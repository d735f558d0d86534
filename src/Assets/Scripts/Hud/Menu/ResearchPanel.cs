/*
 * Fills each research category's holder with panel items, reusing children already placed there.
 * Children of a holder alternate between an item and a transition arrow, so item k sits at index
 * 2k and its arrow at 2k+1.
 */
using UnityEngine;

namespace Game.Hud.Menu
{
	public class ResearchPanel : MonoBehaviour
	{
		public ResearchController ResearchController;

		public ResearchPanelItem ResearchPanelItemPrefab;

		public GameObject TransitionArrow;

		public GameObject AutomationResearch;
		public GameObject ShuntingResearch;
		public GameObject TrackSpeedResearch;
		public GameObject StationResearch;
		public GameObject NotificationResearch;

		private void Awake()
		{
			CreateItems(ResearchController.ResearchCategory.Automation, AutomationResearch);
			CreateItems(ResearchController.ResearchCategory.Shunting, ShuntingResearch);
			CreateItems(ResearchController.ResearchCategory.Tracks, TrackSpeedResearch);
			CreateItems(ResearchController.ResearchCategory.Station, StationResearch);
			CreateItems(ResearchController.ResearchCategory.Notification, NotificationResearch);
		}

		private void CreateItems(ResearchController.ResearchCategory category, GameObject categoryHolder)
		{
			var needed = ResearchController.GetResearchByCategory(category).GetEnumerator();
			var wasTransition = false;
			var extraItem = false;
			var items = 0;

			// Walks the existing pairs: each item takes the next needed research, and items beyond
			// the needed count are destroyed together with their arrows. Destroy takes effect at
			// the end of the frame, so child indices stay fixed during this method.
			foreach (Transform child in categoryHolder.transform)
			{
				if (wasTransition)
				{
					wasTransition = false;
					if (extraItem) { Destroy(child.gameObject); }
					continue;
				}

				if(!needed.MoveNext())
				{
					Destroy(child.gameObject);
					extraItem = true;
				}
				else
				{
					var item = child.GetComponent<ResearchPanelItem>();
					if (needed.Current != null && !needed.Current.Equals(item.Item))
					{
						item.Item = needed.Current;
					}
					items++;
				}

				wasTransition = true;
			}

			// Needed research left over after the existing children gets new item and arrow pairs.
			while (needed.MoveNext())
			{
				NewItem(categoryHolder, needed.Current);
				items++;
			}

			// no arrow after the last item (the children beyond it are extra ones)
			if (items > 0)
			{
				// With six existing children and two needed items, items is 2, so index 3, the
				// arrow after the second item, is removed.
				Destroy(categoryHolder.transform.GetChild(2 * items - 1).gameObject);
			}

			needed.Dispose();
		}

		private void NewItem(GameObject parent, ResearchController.ResearchItem item)
		{
			var itemSlot = Instantiate(ResearchPanelItemPrefab);
			itemSlot.transform.SetParent(parent.transform, false);
			itemSlot.Item = item;

			var itemTransition = Instantiate(TransitionArrow);
			itemTransition.transform.SetParent(parent.transform, false);
		}
	}
}
