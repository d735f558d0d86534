/*
 * Holds the bought stations and decides which inactive connections may be bought, showing each
 * one's price and status on the board and making purchases through the wallet.
 * DisplayPlatformsForBuying checks every connection, labels the ones that could be bought now or
 * after more research or money, and enables station signs, recording them so they can be turned
 * off later. BuyNode checks a node, buys a station track or autoblock, activates its endpoints and
 * redraws the display. Station prices depend on how many stations are already bought, so the count
 * is read before a station is added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Board;
using Game.Railroad;
using Game.Score;

namespace Game
{
    class Buying
    {
        /// <summary>
        /// Shared with BuyController, which reads, replaces and clears this set when saving,
        /// loading and leaving a level.
        /// </summary>
        public HashSet<Station> boughtStations = new HashSet<Station>();

        /// <summary>
        /// Signs turned on by the last display. A bought station's sign is removed from this list,
        /// so later clean-ups leave it on.
        /// </summary>
        private readonly List<StationSign> possibleSigns = new List<StationSign>();
        private readonly BuyController parent;
        public Buying(BuyController parent)
        {
            this.parent = parent;
        }

        public void DisplayPlatformsForBuying()
        {
            // Signs from the previous display are turned off first, so a station that can no
            // longer be bought does not keep its sign.
            possibleSigns.ForEach(sign => { sign.SignEnabled = false; });
            possibleSigns.Clear();

            GameController.NodeRepository.GetNodes().OfType<Connection>().ForEach(connection =>
            {
                switch (ConnectionBuyingAbilityCheck(connection))
                {
                    // Connections blocked only by research or funds still get a price and a label,
                    // so the player sees what is out of reach and why.
                    case ConnectionBuyingAbility.OK:
                    case ConnectionBuyingAbility.NOK_EXCEEDS_RESEARCHED_STATION_COUNT:
                    case ConnectionBuyingAbility.NOK_INSUFFICIENT_FUNDS:
                        var price = string.Format("${0,0}", ConnectionBuyPrice(connection));
                        connection.BoardConnection.DisplayBuyingPossible(price, ConnectionBuyingDetailLabel(connection));
                        PossibleToBuyEnpoints(connection);
                        // The SignEnabled test stops a station with several buyable tracks from
                        // being added to possibleSigns more than once.
                        if (connection is Track track && track.Station != null && !track.Station.StationSign.SignEnabled)
                        {
                            track.Station.StationSign.SignEnabled = true;
                            possibleSigns.Add(track.Station.StationSign);
                        }
                        break;
                    case ConnectionBuyingAbility.NOK_NULL:
                    case ConnectionBuyingAbility.NOK_ALREADY_BOUGHT:
                    case ConnectionBuyingAbility.NOK_OUTSIDE_NEIGHBOURS:
                        connection.GetBoardNode().Deselect();
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            });
        }

        private static void PossibleToBuyEnpoints(Connection connection)
        {
            connection.EndPoints.Where(point => point != null && point.GetBoardNode() != null).ForEach(point =>
            {
                point.GetBoardNode().PossibleToBuy();
            });
        }


        /// <summary>
        /// Checks run in this order and the first failure wins: null, already active, track without
        /// a station, outside the neighbourhood, research limit, then funds.
        /// </summary>
        private ConnectionBuyingAbility ConnectionBuyingAbilityCheck(Connection conneciton) {
            if (conneciton == null)
            {
                return ConnectionBuyingAbility.NOK_NULL;
            }

            if (conneciton.Active)
            {
                return ConnectionBuyingAbility.NOK_ALREADY_BOUGHT;
            }

            if (conneciton is Track track)
            {
                if (track.Station == null)
                {
                    return ConnectionBuyingAbility.NOK_NULL;
                }
            
                //check if this station really neighbours with one of bought stations
                IEnumerable<Station> neighbours = parent.GameBoard.StationsTopology.Neighbours(track.Station);
                // With no stations bought, both Contains and Intersect fail, so every new station
                // is refused here. The first station has to be bought with the check turned off.
                if (!boughtStations.Contains(track.Station) &&
                    !boughtStations.Intersect(neighbours).Any())
                {
                    return ConnectionBuyingAbility.NOK_OUTSIDE_NEIGHBOURS;
                }

                var researchedStationCount = parent.ResearchController.ResearchedValue(ResearchController.Research.StationCount);
                // A new station is allowed only while the researched count is above the bought
                // count. For example, 3 researched with 2 bought passes, but 3 researched with 3
                // bought is refused. Tracks of a station already bought skip this limit.
                if (!boughtStations.Contains(track.Station) &&
                    researchedStationCount <= boughtStations.Count)
                {
                    return ConnectionBuyingAbility.NOK_EXCEEDS_RESEARCHED_STATION_COUNT;
                }

            }

            if (conneciton is AutoBlock autoBlock)
            {
                //check if this autoblock really neighbours with one of bought stations

                List<AutoBlock> processedConnections = boughtStations
                    .SelectMany(station => parent.GameBoard.StationsTopology.NeighboursConnectionValues(station)).ToList();
                if (!processedConnections.Contains(autoBlock))
                {
                    return ConnectionBuyingAbility.NOK_OUTSIDE_NEIGHBOURS;
                }
            }


            // Any inactive connection that is neither a station track nor an autoblock reaches
            // ConnectionBuyPrice and makes it throw.
            int price = ConnectionBuyPrice(conneciton);

            if (parent.CryptoCurrencyWallet.MoneyAmount < price)
            {
                return ConnectionBuyingAbility.NOK_INSUFFICIENT_FUNDS;
            }

            return ConnectionBuyingAbility.OK;
        }

        private int ConnectionBuyPrice(Connection connection) {
            if (connection is Track track && track.Station != null)
            {
                // The cost comes from the number of stations bought so far. BuyStationTrack passes
                // the same count to the wallet, so the shown price matches the charge.
                return CryptoCurrencyWallet.NextStationCost(boughtStations.Count);
            }

            if (connection is AutoBlock)
            {
                return CryptoCurrencyWallet.ConnectionBuyPrice(connection);
            }

            throw new ArgumentException("neither station track nor autoblock: " + connection);
        }


        private string ConnectionBuyingDetailLabel(Connection connection)
        {
            // The check runs again here. DisplayPlatformsForBuying calls this only for the OK,
            // research and funds cases, so the throwing cases are not reached from there.
            switch (ConnectionBuyingAbilityCheck(connection))
            {
                case ConnectionBuyingAbility.OK:
                    return string.Format("Buy for ${0:0}", ConnectionBuyPrice(connection));
                case ConnectionBuyingAbility.NOK_ALREADY_BOUGHT:
                    return null;
                case ConnectionBuyingAbility.NOK_EXCEEDS_RESEARCHED_STATION_COUNT:
                    return "Not researched";
                case ConnectionBuyingAbility.NOK_INSUFFICIENT_FUNDS:
                    return "Insufficient funds";
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public void BuyNode(Node node, bool performCheck)
        {
            var connection = node as Connection;

            // A node that is not a Connection becomes null here and fails the check as NOK_NULL.
            if (performCheck && ConnectionBuyingAbilityCheck(connection) != ConnectionBuyingAbility.OK)
            {
                return;
            }

            // These guards apply even with the check off: active tracks, tracks without a station
            // and active autoblocks are not bought.
            if (node is Track track && !track.Active && track.Station != null)
            {
                BuyStationTrack(track);
            }

            if (node is AutoBlock block && !block.Active)
            {
                BuyAutoBlock(block);
            }

            //refresh
            DisplayPlatformsForBuying();
        }

        private void BuyAutoBlock(AutoBlock autoBlock) {
            // If the wallet refuses, nothing changes.
            if (!parent.CryptoCurrencyWallet.BuyAutoBlock(autoBlock))
            {
                return;
            }

            autoBlock.Active = true;
            DeselectEnpoints(autoBlock);
            ActivateEndpoints(autoBlock);
        }

        private void BuyStationTrack(Track track) {
            // The wallet gets the count before the station is added, matching the price shown by
            // ConnectionBuyPrice.
            if (!parent.CryptoCurrencyWallet.BuyStation(boughtStations.Count))
            {
                return;
            }

            track.Active = true;
            possibleSigns.Remove(track.Station.StationSign);

            // The set ignores a station that is already in it, so buying another track of that
            // station leaves the count unchanged.
            boughtStations.Add(track.Station);
            // The endpoints lose their buying highlight and become active, so the next display
            // treats them as part of the bought network.
            DeselectEnpoints(track);
            ActivateEndpoints(track);
        }

        private static void DeselectEnpoints(Connection connection)
        {
            connection.EndPoints.Where(point => point != null && point.GetBoardNode() != null).ForEach(point =>
            {
                point.GetBoardNode().Deselect();
            });
        }

        private static void ActivateEndpoints(Connection connection)
        {
            connection.EndPoints.ForEach(point =>
            {
                point.Active = true;
            });
        }

        public void DisableSigns()
        {
            // Turns off every sign still recorded and forgets them. Signs of stations bought since
            // the last display were removed earlier and stay on.
            possibleSigns.ForEach(sign => { sign.SignEnabled = false; });
            possibleSigns.Clear();
        }

        private enum ConnectionBuyingAbility
        {
            OK,
            NOK_NULL,
            NOK_ALREADY_BOUGHT,
            NOK_OUTSIDE_NEIGHBOURS,
            NOK_EXCEEDS_RESEARCHED_STATION_COUNT,
            NOK_INSUFFICIENT_FUNDS,
        }
    }
}
