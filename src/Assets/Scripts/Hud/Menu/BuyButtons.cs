/*
 * Two buy tools, platform and connection upgrade: a click resets both buttons to enabled and
 * white, then disables the clicked one, tints it with the highlight color and passes the choice to
 * BuyController, so only the last clicked button shows as active.
 */
using Game.Board;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace Game.Hud.Menu
{
    public class BuyButtons : MonoBehaviour
    {
        [FormerlySerializedAs("Colors")] public Colors Colors;
        [FormerlySerializedAs("BuyPlatformButton")] public Button BuyPlatformButton;
        [FormerlySerializedAs("BuyTrackUpgradeButton")] public Button BuyTrackUpgradeButton;
        [FormerlySerializedAs("BuyController")] public BuyController BuyController;

        public void BuyPlatform()
        {
            ResetButtons();

            BuyPlatformButton.enabled = false;
            BuyPlatformButton.image.color = Colors.HighlightedColor;
            BuyController.SetTypeToBuy(BuyController.TypeToBuy.Platform);
        }

        [UsedImplicitly]
        public void BuyConnectionUpgrade()
        {
            ResetButtons();
            BuyTrackUpgradeButton.enabled = false;
            BuyTrackUpgradeButton.image.color = Colors.HighlightedColor;
            BuyController.SetTypeToBuy(BuyController.TypeToBuy.ConnectionUpgrade);
        }

        /// <summary>
        /// Restores both buttons so that the previously active one can be clicked again.
        /// </summary>
        private void ResetButtons()
        {
            BuyPlatformButton.image.color = Color.white;
            BuyTrackUpgradeButton.image.color = Color.white;
            BuyPlatformButton.enabled = true;
            BuyTrackUpgradeButton.enabled = true;
        }
    }
}
