using System;
using System.Collections;
using System.Linq;
using Game.Board;
using Game.Contract;
using Game.Hud;
using Game.Railroad;
using Game.Schedule;
using Game.Train;
using UnityEngine;
using static Game.Railroad.Semaphore;

namespace Game.Score
{
    /// <summary>
    /// Holds money and experience points. Charges and payments take effect only while the economy
    /// is enabled; train and contract events are handled only between Enable and Disable.
    /// </summary>
    public class CryptoCurrencyWallet : MonoBehaviour
    {
        private const int ConnectionBuyUnitPrice = 4000;
        public const int TrackBuyUnitPrice = 1000;
        public const int SemaphoreManualBuyUnitPrice = 2000;
        public const int SemaphoreAutoBuyUnitPrice = 10000;
        public const int SemaphoreShuntingBuyUnitPrice = 1000;

        public ScoreInfo ScoreInfo;
        public ResearchController ResearchController;
        public ScrollText ScrollTextPrefab;

        private int experiencePoints;
        private bool economyEnabled;
        
        public int MoneyAmount { get; private set; }

        public void InitWallet(int initialAmount)
        {
            MoneyAmount = initialAmount;
            ScoreInfo.ClearMessages();
            UpdateText();
        }

        public void Enable()
        {
            economyEnabled = true;
            ScoreInfo.Enable();
            
            EventManager.StartListening("trainStopped", TrainStopped);
            EventManager.StartListening("trainAtTerminus", TrainScheduleFinished);
            EventManager.StartListening("trainDisposed", TrainDisposed);
            
            EventManager.StartListening("ActiveContractRejected", ActiveContractRejected);
            EventManager.StartListening("RunThrough", RunThrough);
        }

        public void Disable()
        {
            economyEnabled = false;
            
            ScoreInfo.Disable();

            EventManager.StopListening("trainStopped", TrainStopped);
            EventManager.StopListening("trainAtTerminus", TrainScheduleFinished);
            EventManager.StopListening("trainDisposed", TrainDisposed);
            EventManager.StopListening("ActiveContractRejected", ActiveContractRejected);
            EventManager.StopListening("RunThrough", RunThrough);
        }

        /// <summary>
        /// Affordability is checked only with the economy enabled. When it is disabled Minus is a
        /// no-op, so the purchase is free and always succeeds.
        /// </summary>
        public bool BuyStation(int boughtStationCount)
        {
            var price = NextStationCost(boughtStationCount);

            if (economyEnabled && MoneyAmount < price)
            {
                return false;
            }

            Minus(price);
            
            return true;
        }

        /// <summary>
        /// Grows by 500 per station already bought: 0 bought costs 0, 2 bought costs 1000.
        /// </summary>
        public static int NextStationCost(int boughtStationCount)
        {
            return 500 * boughtStationCount;
        }
        
        public bool BuyAutoBlock(AutoBlock autoBlock)
        {
            var price = ConnectionBuyPrice(autoBlock);

            if (economyEnabled && MoneyAmount < price)
            {
                return false;
            }

            Minus(price);
            
            return true;
        }
        
        /// <summary>
        /// Rounds up to whole hundreds. Example: length 12345 gives 4000 × 12345 / 100000 = 493.8,
        /// ceiling 494, price 49400.
        /// </summary>
        public static int ConnectionBuyPrice(Connection connection)
        {
            return (int) Math.Ceiling(ConnectionBuyUnitPrice * connection.Length / 100000.0f) * 100;
        }
        
        /// <summary>
        /// The unit price depends on MaxSpeedIdx, which must be 0–3 or the array index throws.
        /// Rounding is the same as ConnectionBuyPrice.
        /// </summary>
        public static int ConnectionUpgradePrice(Connection connection)
        {
            return (int) Math.Ceiling(ConnectionUpgradeUnitPrice[connection.MaxSpeedIdx] * connection.Length / 100000.0f) * 100;
        }

        private static readonly int[] ConnectionUpgradeUnitPrice = new int[] {3000, 5000, 7000, 12000};
        
        public bool UpgradeConnection(Connection connection)
        {
            var price = ConnectionUpgradePrice(connection);

            if (economyEnabled && MoneyAmount < price)
            {
                return false;
            }

            Minus(price);
            
            return true;
        }

        /// <summary>
        /// Buy and CanBuy are separate: BuyTracks does not check funds, so callers check first.
        /// Three tracks cost 3000.
        /// </summary>
        public bool CanBuyTracks(int tracksCount)
        {
            return !economyEnabled || !(MoneyAmount < tracksCount * TrackBuyUnitPrice);
        }

        public int BuyTracks(int trackCount)
        {
            var price = TrackBuyUnitPrice * trackCount;
            Minus(price);
            return price;
        }

        /// <summary>
        /// As with tracks, BuySemaphore charges without checking funds.
        /// </summary>
        public bool CanBuySempahore(SemaphoreType semaphoreType)
        {
            return !economyEnabled || !(MoneyAmount < SemaphorePrice(semaphoreType));
        }

        public int BuySemaphore(SemaphoreType semaphoreType)
        {
            var price = SemaphorePrice(semaphoreType);
            Minus(price);
            return price;
        }

        /// <summary>
        /// Unknown types fall back to the manual price.
        /// </summary>
        private int SemaphorePrice(SemaphoreType semaphoreType)
        {
            switch (semaphoreType)
            {
                case SemaphoreType.Manual:
                    return SemaphoreManualBuyUnitPrice;
                
                case SemaphoreType.Auto:
                    return SemaphoreAutoBuyUnitPrice;
                
                case SemaphoreType.Shunting:
                    return SemaphoreShuntingBuyUnitPrice;
                
                default:
                    return SemaphoreManualBuyUnitPrice;
            }
        }

        /// <summary>
        /// Pays the contract's per-train amount. An experience point is gained and research
        /// advances only if no stop was marked late.
        /// </summary>
        private void TrainScheduleFinished(object[] args)
        {
            var train = (Train.Train) args[0];

            if (!IsEligible(train))
            {
                return;
            }

            PayForFinishedTrain(train);
            
            if (train.AllVisitsOnTime)
            {
                experiencePoints += 1;
                ResearchController.Advance();
                UpdateText();
            }
        }

        public void PayForFinishedTrain(Train.Train train)
        {
            var payment = train.Schedule.Contract.PaymentPerTrain;
            // Award points
            StartCoroutine(NewMessage(train, $"Complete: +{payment}"));
            Plus(payment);
        }

        /// <summary>
        /// A train with no next station finished its schedule and is not penalized. Otherwise it
        /// left before finishing and costs the missed-stop penalty, named after the next station.
        /// </summary>
        private void TrainDisposed(object[] args)
        {
            var train = (Train.Train) args[0];

            if (train.NextStation() == null)
            {
                // Completed train, do nothing with it
                return;
            }

            if (train.Schedule == null || train.Schedule.IsPrototype || train.Schedule.Contract == null)
            {
                return;
            }

            var missedStopPenalization = train.Schedule.Contract.MissedStopPenalization;
            
            StartCoroutine(NewMessage(train, $"Missed: -{missedStopPenalization} ({train.NextStation().Station.Name})"));
            Minus(missedStopPenalization);
        }

        private void UpdateText()
        {
            ScoreInfo.Text = $"Money: {MoneyAmount:n0}\tPoints: {experiencePoints:n0}";
        }

        /// <summary>
        /// Compares the actual stop with the scheduled visit. Any delay also clears
        /// AllVisitsOnTime, which blocks the experience point at the terminus.
        /// </summary>
        private void TrainStopped(object[] args)
        {
            var train = (Train.Train) args[0];

            if (!IsEligible(train))
            {
                return;
            }

            var scheduledStop = train.LastStationBySchedule();
            if (scheduledStop == null)
            {
                // It is not on any schedule visit if not in station bounds
                return;
            }
            
            var actualStop = train.LastStation;
            var delayPenalty = ComputeDelayPenalty(train, actualStop, scheduledStop);
            if (delayPenalty > 0)
            {
                StartCoroutine(NewMessage(train, $"Delay: -{delayPenalty}"));
                train.AllVisitsOnTime = false;
            }
            
            var badPlatformPenalty = ComputeBadPlatformPenalty(train, actualStop, scheduledStop);
            if (badPlatformPenalty > 0)
            {
                StartCoroutine(NewMessage(train, $"Bad platform: -{badPlatformPenalty}"));
            }

            var penalty = delayPenalty + badPlatformPenalty;
            if (penalty > 0)
            {
                Minus(penalty);
            }
        }

        /// <summary>
        /// Assumes train.Schedule is not null; only contracted, non-prototype trains are scored.
        /// </summary>
        private bool IsEligible(Train.Train train)
        {
            if (!economyEnabled)
            {
                return false;
            }

            if (train.Schedule.Contract == null)
            {
                return false;
            }

            if (train.Schedule.IsPrototype)
            {
                return false;
            }

            return true;
        }

        private void ActiveContractRejected(object[] args)
        {
            var contract = (Contract.Contract) args[0];
            Minus(contract.RejectPenalization);
        }

        /// <summary>
        /// Spaces messages for one train 1.5 s apart. Example: the last message was at 10.0 and now
        /// is 10.5, so LastMessageTime becomes 11.5 and this one waits 1.0 s.
        /// </summary>
        private IEnumerator NewMessage(Train.Train train, string message)
        {
            if (train.LastMessageTime + 1.5f > UnityEngine.Time.fixedUnscaledTime)
            {
                train.LastMessageTime += 1.5f;
                yield return new WaitForSeconds(train.LastMessageTime - UnityEngine.Time.fixedUnscaledTime);
            }
            else
            {
                train.LastMessageTime = UnityEngine.Time.fixedUnscaledTime;
            }
            
            // Shown at the train's first occupied node; with no board node the text is not shown,
            // though the delay slot is still used.
            var targetNode = train.OccupiedNodes.FirstOrDefault();
            
            if (targetNode != null && targetNode.GetBoardNode() != null)
            {
                ScrollText.ShowText(ScrollTextPrefab, message, targetNode.GetBoardNode().GetPosition(), true);            
            }
            
            yield return null;
        }

        /// <summary>
        /// A no-op with the economy disabled, including contract payments.
        /// </summary>
        public void Plus(int addend)
        {
            if (!economyEnabled)
            {
                return;
            }
            MoneyAmount += addend;
            UpdateText();
        }

        private void Minus(int subtrahend)
        {
            if (!economyEnabled)
            {
                return;
            }
            
            MoneyAmount -= subtrahend;
            UpdateText();
        }

        /// <summary>
        /// A flat 500 charge; the text appears even when the economy is disabled and no money is
        /// taken.
        /// </summary>
        private void RunThrough(object[] args)
        {
            Minus(500);
            var @switch = (Switch) args[0];
            ScrollText.ShowText(ScrollTextPrefab, "Run through (-500)", @switch.GetBoardNode().GetPosition(), false);
        }

        /// <summary>
        /// An exact track match is checked first. Passes and termini are never penalized for
        /// platform.
        /// </summary>
        private static int ComputeBadPlatformPenalty(Train.Train train, StationVisit actualStop, StationVisit scheduledStop)
        {
            if (actualStop.Track.Equals(scheduledStop.Track))
            {
                return 0;
            }

            if (scheduledStop.NonStop || scheduledStop.Terminus)
            {
                return 0;
            }

            Debug.Log("Bad platform for train " + train.Schedule.ReportingNumber);
            return train.Schedule.Contract.WrongPlatformPenalization;
        }

        /// <summary>
        /// Delay in whole minutes, cut toward zero; early arrival counts as 0. Example: 150 s late
        /// gives 2 minutes, so 2 × DelayPenalization.
        /// </summary>
        private static int ComputeDelayPenalty(Train.Train train, StationVisit actualStop, StationVisit scheduledStop)
        {
            var realDelta = (int) actualStop.From.Subtract(scheduledStop.From).TotalSeconds / 60;

            Debug.Log("Difference in minutes for train " + train.Schedule.ReportingNumber + " [" +
                      actualStop.Station.Name + "]:" + realDelta);
            var delayInMinutes = realDelta <= 0 ? 0 : realDelta;

            return delayInMinutes * train.Schedule.Contract.DelayPenalization;
        }
        
        /// <summary>
        /// Snapshot of money, points and the enabled flag. Load restores the flag but does not
        /// start or stop event listening.
        /// </summary>
        [Serializable]
        public class SavedWallet
        {
            private readonly int moneyAmount;
            private readonly int experiencePoints;
            private readonly bool economyEnabled;

            public SavedWallet(CryptoCurrencyWallet wallet)
            {
                moneyAmount = wallet.MoneyAmount;
                experiencePoints = wallet.experiencePoints;
                economyEnabled = wallet.economyEnabled;
            }

            public void Load(CryptoCurrencyWallet wallet)
            {
                wallet.MoneyAmount = moneyAmount;
                wallet.experiencePoints = experiencePoints;
                wallet.economyEnabled = economyEnabled;
                wallet.UpdateText();
            }
        }
    }
}
