/*
 * Debug shortcuts wired to buttons: add 10000 to the wallet, finish the research in progress,
 * finish every defined research, or skip the steps of the current level when it is a campaign.
 */
using Game.Automation;
using Game.Level;
using Game.Score;
using JetBrains.Annotations;
using UnityEngine;

namespace Game.Hud.Menu
{
	public class DebugPanel : MonoBehaviour
	{
		public CryptoCurrencyWallet CryptoCurrencyWallet;
		public ResearchController ResearchController;
		public GameController GameController;

		[UsedImplicitly]
		public void MoneyClicked()
		{
			CryptoCurrencyWallet.Plus(10000);
		}

		[UsedImplicitly]
		public void ResearchClicked()
		{
			if (ResearchController.CurrentResearch != null)
			{
				ResearchController.CompleteResearch(ResearchController.CurrentResearch.Research);
				return;
			}
		}

		[UsedImplicitly]
		public void ResearchAllClicked()
		{
			ResearchController.ResearchDefinitions.ForEach(item =>
			{
				ResearchController.CompleteResearch(item.Research);
			});
		}

		[UsedImplicitly]
		public void SkipCampaignClicked()
		{
			// The cast yields null for any other level type, and then nothing happens.
			var campaign = (GameController.LevelController.CurrentLevel as Campaign);
			if (campaign == null) return;

			campaign.SkipSteps();
		}
	}
}
