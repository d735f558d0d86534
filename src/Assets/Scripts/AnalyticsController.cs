/*
 * Sends gameplay analytics for the current level: level start, completion and failure, the first
 * train detach and attach, and a status report every ten minutes of game time. Level events from
 * EventManager drive the state: LevelStarted sets the level name, scoring model and first report
 * time, and completion or failure clears the name, which stops the periodic reports in Update.
 * Events are sent only in non-debug builds, but the state is tracked in every build.
 * SavedAnalyticsController captures and restores that state so a loaded game continues the same
 * schedule and first-interaction flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contract;
using Game.Level;
using Game.Score;
using Game.Time;
using UnityEngine;
using UnityEngine.Analytics;

namespace Game
{
    public class AnalyticsController : MonoBehaviour
    {
        /// <summary>
        /// Serializable snapshot of the controller's private tracking fields; Load writes them back
        /// onto an existing controller.
        /// </summary>
        [Serializable]
        public class SavedAnalyticsController
        {
            private readonly string currentLevel;
            private readonly bool locomotiveDetached;
            private readonly Game.Level.ScoringModel currentLevelScoringModel;
            private readonly bool trainsMerged;
            private readonly TimeSpan nextStatusEvent;

            public SavedAnalyticsController(AnalyticsController analyticsController)
            {
                this.currentLevel = analyticsController.currentLevel;
                this.currentLevelScoringModel = analyticsController.currentLevelScoringModel;
                this.locomotiveDetached = analyticsController.locomotiveDetached;
                this.trainsMerged = analyticsController.trainsMerged;
                this.nextStatusEvent = analyticsController.nextStatusEvent;
            }

            public void Load(AnalyticsController analyticsController)
            {
                analyticsController.currentLevel = this.currentLevel;
                analyticsController.currentLevelScoringModel = this.currentLevelScoringModel;
                analyticsController.locomotiveDetached = this.locomotiveDetached;
                analyticsController.trainsMerged = this.trainsMerged;
                analyticsController.nextStatusEvent = this.nextStatusEvent;
            }
        }

        /// <summary>
        /// Game-time interval between status reports sent from Update.
        /// </summary>
        private static readonly TimeSpan EVENT_PERIOD = TimeSpan.FromMinutes(10);

        public TimeController TimeController;
        public CryptoCurrencyWallet Wallet;
        public ContractController ContractController;
        public DecreasingScore DecreasingScore;

        private string currentLevel;
        private Game.Level.ScoringModel currentLevelScoringModel;
        private bool locomotiveDetached;
        private bool trainsMerged;
        /// <summary>
        /// Game time at or after which the next status report is due; meaningful only while
        /// currentLevel is non-null.
        /// </summary>
        private TimeSpan nextStatusEvent;

        /// <summary>
        /// Builds a fresh dictionary on each read, with the game time truncated to whole minutes,
        /// e.g. 1 day 02:35:40 becomes 1.02:35:00, so callers may add keys without affecting later
        /// events.
        /// </summary>
        private Dictionary<string, object> EventData
        {
            get
            {
                var levelTime = TimeController.CurrentTime;
                return new Dictionary<string, object>()
                {
                    {"gametime", new TimeSpan(levelTime.Days, levelTime.Hours, levelTime.Minutes, 0)},
                };
            }
        }

        /// <summary>
        /// True only outside debug builds, so editor and development runs keep state but send
        /// nothing.
        /// </summary>
        private static bool SendEvents
        {
            get { return !Debug.isDebugBuild; }
        }

        /// <summary>
        /// Subscribes in Awake so level events raised by other objects' Start methods are already
        /// caught.
        /// </summary>
        private void Awake()
        {
            EventManager.StartListening(EventManager.TrainDetached, this.TrainDetached);
            EventManager.StartListening(EventManager.TrainAttached, this.TrainAttached);
            EventManager.StartListening(EventManager.LevelStarted, this.LevelStarted);
            EventManager.StartListening(EventManager.LevelCompleted, this.LevelCompleted);
            EventManager.StartListening(EventManager.LevelFailed, this.LevelFailed);
        }

        /// <summary>
        /// No level in progress means nothing to report.
        /// </summary>
        private void Update()
        {
            if (this.currentLevel == null)
                return;

            if (this.TimeController.CurrentTime < this.nextStatusEvent)
                return;

            // Advances by exactly one period rather than resetting from the current time. If game
            // time jumped past several periods, each following frame sends one report until the
            // schedule catches up.
            this.nextStatusEvent += EVENT_PERIOD;

            var eventData = this.EventData;
            // Money is included only for economy levels; contract counts by status are always
            // included.
            if (this.currentLevelScoringModel == ScoringModel.ECONOMY)
                eventData["money"] = this.Wallet.MoneyAmount;
            eventData["contracts.trial"] = this.ContractController.Contracts.Count(contract => contract.Status == ContractStatus.TRIAL);
            eventData["contracts.active"] = this.ContractController.Contracts.Count(contract => contract.Status == ContractStatus.ACTIVE);
            eventData["contracts.rejected"] = this.ContractController.Contracts.Count(contract => contract.Status == ContractStatus.REJECTED);

            if (SendEvents)
                AnalyticsEvent.LevelUp(this.currentLevel, eventData);
        }

        /// <summary>
        /// Unsubscribes on the first call, so at most one detach event per subscription; the flag
        /// also stops a repeat after a saved game restores it as true.
        /// </summary>
        private void TrainDetached(object[] args)
        {
            EventManager.StopListening(EventManager.TrainDetached, this.TrainDetached);

            if (this.locomotiveDetached)
                return;
            if (SendEvents)
                AnalyticsEvent.FirstInteraction("trainDetached", this.EventData);

            this.locomotiveDetached = true;
        }

        /// <summary>
        /// Same one-shot pattern as TrainDetached, for the first train attach.
        /// </summary>
        private void TrainAttached(object[] args)
        {
            EventManager.StopListening(EventManager.TrainAttached, this.TrainAttached);

            if (this.trainsMerged)
                return;
            if (SendEvents)
                AnalyticsEvent.FirstInteraction("trainAttached", this.EventData);

            this.trainsMerged = true;
        }

        private void LevelStarted(object[] args)
        {
            // Expects args[0] to be the LevelDefinition; any other type makes the cast throw.
            var levelDefinition = (LevelDefinition) args[0];
            this.currentLevel = levelDefinition.Name;
            this.currentLevelScoringModel = levelDefinition.ScoringModel;

            if (SendEvents)
                AnalyticsEvent.LevelStart(this.currentLevel);
            // The first status report is due ten minutes of game time after the level starts.
            this.nextStatusEvent = this.TimeController.CurrentTime + EVENT_PERIOD;
        }

        private void LevelCompleted(object[] args)
        {
            var eventData = new Dictionary<string, object>();
            // Only decreasing-score levels report a score on completion.
            if (this.currentLevelScoringModel == ScoringModel.DECREASING_SCORE)
                eventData.Add("score", this.DecreasingScore.Score);

            if (SendEvents)
                AnalyticsEvent.LevelComplete(this.currentLevel, eventData);
            // Clearing the level name stops the periodic reports until the next LevelStarted.
            this.currentLevel = null;
        }

        private void LevelFailed(object[] args)
        {
            if (SendEvents)
                AnalyticsEvent.LevelFail(this.currentLevel);
            this.currentLevel = null;
        }
    }
}
