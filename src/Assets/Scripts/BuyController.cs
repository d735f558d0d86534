/*
 * Drives the board's buy mode. It hides switch signs, then shows either platforms to buy or
 * connections to upgrade, depending on the chosen TypeToBuy, and routes each purchase request to
 * Buying or Upgrades. The set of bought stations lives inside Buying and is reached through
 * BoughtStations, which the nested save class copies out and restores. Awake must create Buying
 * and Upgrades before any other member is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Board;
using Game.Railroad;
using Game.Score;
using UnityEngine;

namespace Game
{
    public class BuyController : MonoBehaviour
    {

        [Serializable]
        public class SavedBuyController
        {
            private readonly List<SavedStationReference> boughtStations;

            public SavedBuyController(BuyController buyController)
            {
                // Each bought station is stored as a station reference. Load turns them back into
                // stations and replaces the whole set, so a station loaded twice appears once.
                boughtStations = buyController.BoughtStations.Select(station => new SavedStationReference(station)).ToList();
            }

            public void Load(BuyController buyController) {
                buyController.BoughtStations = new HashSet<Station>(boughtStations.Select(saved => saved.Load()));
            }
        }

        public enum TypeToBuy {
            ConnectionUpgrade, 
            Platform,
        }
        
        
        public GameBoard GameBoard;
        public CryptoCurrencyWallet CryptoCurrencyWallet;
        public ResearchController ResearchController;
        private Upgrades upgrades;
        private Buying buying;
        private TypeToBuy typeToBuy;

        /// <summary>
        /// Reads and writes go straight to Buying's set, so Clear and Load change the same data
        /// that Buying's checks and prices use.
        /// </summary>
        private HashSet<Station> BoughtStations {
            get {
                return buying.boughtStations;
            }
            set {
                buying.boughtStations = value;
            }
        }
        
        void Awake()
        {
            upgrades = new Upgrades(this);
            buying = new Buying(this);
        }

        public void SwitchToBuyMode()
        {
            GameController.NodeRepository.GetNodes().OfType<Switch>().ForEach(swich =>
            {
                //hide signs
                swich.BoardSwitch.Hide();
            });

            if (typeToBuy == TypeToBuy.Platform)
            {
                //buy points
                buying.DisplayPlatformsForBuying();
            }

            // In upgrade mode the semaphores are hidden too, which the platform branch does not
            // do.
            if (typeToBuy == TypeToBuy.ConnectionUpgrade)
            {
                //research:
                upgrades.DisplayConnectionsForUpgrade();
                GameController.NodeRepository.GetNodes().OfType<Semaphore>().ForEach(semaphore =>
                {
                    //hide semaphores
                    semaphore.BoardSemaphore.Hide();
                });
            }

        }

        public void SwitchFromBuyMode()
        {
            // Every node that has a board object is deselected, and then the station signs enabled
            // for buying are turned off.
            GameController.NodeRepository.GetNodes().ForEach(node =>
            {
                if (node.GetBoardNode() != null)
                {
                    node.GetBoardNode().Deselect();
                }
            });

            buying.DisableSigns();
        }

        /// <summary>
        /// Buys the given track of the named station without checks and returns the track
        /// </summary>
        public Track BuyStationTrack(string stationName, int trackNr) {
            Track track = GameController.StationRepository.GetStationByName(stationName).Tracks[trackNr];
            // The track must still be inactive and belong to a station, and the wallet must accept
            // the purchase. The track is returned even when nothing was bought, and the buying
            // display is refreshed whatever mode is set.
            buying.BuyNode(track, false);
            return track;
        }

        public void BuyNode(Node node, bool performCheck = true)
        {
            // Any mode other than ConnectionUpgrade buys. Passing false for performCheck skips the
            // neighbourhood, research and funds checks.
            if (typeToBuy == TypeToBuy.ConnectionUpgrade)
            {
                upgrades.UpgradeNode(node, performCheck);
            }
            else
            {
                buying.BuyNode(node, performCheck);
            }
        }

        /// <summary> Forgets the bought stations, which belong to the level left. </summary>
        public void Clear()
        {
            BoughtStations.Clear();
        }

        public void SetTypeToBuy(TypeToBuy typeToBuy)
        {
            // The old mode is left before the new one is set, so its selections and signs are
            // cleared and do not carry into the new display.
            SwitchFromBuyMode();
            this.typeToBuy = typeToBuy;
            SwitchToBuyMode();
        }
    }
}
