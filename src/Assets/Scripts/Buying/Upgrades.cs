/*
 * Drives the purchase of faster track in buy mode. One check grades each connection node, in this
 * order: not upgradable (missing, inactive or already at the last entry of Connection.Speeds),
 * next speed above the researched track speed, or too little money. DisplayConnectionsForUpgrade
 * then shows the price and reason on the board, or deselects the node. UpgradeNode pays through
 * the parent's wallet, raises the speed and redraws everything, since the remaining money changes
 * the verdict for other connections.
 */
using System;
using System.Linq;
using Game.Railroad;
using Game.Score;

namespace Game
{
    /// <summary> Track speed upgrades in buy mode: each step raises a connection to the next of Connection.Speeds. </summary>
    class Upgrades
    {
        /// <summary>
        /// Supplies the wallet and the research controller that every check uses.
        /// </summary>
        private readonly BuyController parent;

        public Upgrades(BuyController parent)
        {
            this.parent = parent;
        }

        public void DisplayConnectionsForUpgrade()
        {
            GameController.NodeRepository.GetNodes().OfType<Connection>().ForEach(connection =>
            {
                switch (ConnectionUpgradeAbilityCheck(connection))
                {
                    case ConnectionUpgradeAbility.OK:
                    case ConnectionUpgradeAbility.NOK_NOT_RESEARCHED:
                    case ConnectionUpgradeAbility.NOK_INSUFFICIENT_FUNDS:
                        var price = string.Format("${0,0}", CryptoCurrencyWallet.ConnectionUpgradePrice(connection));
                        connection.BoardConnection.DisplayPossibleUpgrade(price, ConnectionUpgradeDetailLabel(connection));
                        break;
                    case ConnectionUpgradeAbility.NOK_NOT_UPGRADABLE:
                        connection.GetBoardNode().Deselect();
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            });
        }

        public void UpgradeNode(Node node, bool performCheck)
        {
            var connection = node as Connection;

            // With performCheck false the ability check is skipped, but the wallet must still
            // accept the purchase.
            if (performCheck && ConnectionUpgradeAbilityCheck(connection) != ConnectionUpgradeAbility.OK)
            {
                return;
            }

            // A false result from the wallet stops here, before the speed changes.
            if (!parent.CryptoCurrencyWallet.UpgradeConnection(connection))
            {
                return;
            }

            connection.UpgradeSpeed();

            //refresh
            DisplayConnectionsForUpgrade();
        }

        private ConnectionUpgradeAbility ConnectionUpgradeAbilityCheck(Connection connection)
        {
            // MaxSpeedIdx at the last index means no faster speed exists, and returning here also
            // keeps NextSpeed from indexing past the list.
            if (connection == null || !connection.Active || connection.MaxSpeedIdx == Connection.Speeds.Count - 1)
            {
                return ConnectionUpgradeAbility.NOK_NOT_UPGRADABLE;
            }

            var researchedSpeed = parent.ResearchController.ResearchedValue(ResearchController.Research.TrackSpeed);
            if (NextSpeed(connection) > researchedSpeed)
            {
                return ConnectionUpgradeAbility.NOK_NOT_RESEARCHED;
            }

            if (parent.CryptoCurrencyWallet.MoneyAmount < CryptoCurrencyWallet.ConnectionUpgradePrice(connection))
            {
                return ConnectionUpgradeAbility.NOK_INSUFFICIENT_FUNDS;
            }

            return ConnectionUpgradeAbility.OK;
        }

        private string ConnectionUpgradeDetailLabel(Connection connection)
        {
            // Runs the check again; a connection that is not upgradable has no label here and
            // throws, so callers pass only the other three states.
            switch (ConnectionUpgradeAbilityCheck(connection))
            {
                case ConnectionUpgradeAbility.OK:
                    return string.Format("Upgrade to {0} kmph for ${1:0}", NextSpeed(connection),
                        CryptoCurrencyWallet.ConnectionUpgradePrice(connection));
                case ConnectionUpgradeAbility.NOK_NOT_RESEARCHED:
                    return "Not researched";
                case ConnectionUpgradeAbility.NOK_INSUFFICIENT_FUNDS:
                    return "Insufficient funds";
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// The entry after the current index, for example Speeds[2] when MaxSpeedIdx is 1.
        /// </summary>
        private static int NextSpeed(Connection connection) => Connection.Speeds[connection.MaxSpeedIdx + 1];

        private enum ConnectionUpgradeAbility
        {
            OK,
            NOK_NOT_UPGRADABLE,
            NOK_NOT_RESEARCHED,
            NOK_INSUFFICIENT_FUNDS,
        }
    }
}
