/*
 * Holds one train automation: its type, target station, optional other train contract and ordered
 * list of node entries. The saved form serializes each entry polymorphically through ToSave and
 * rebuilds them through Load. The three selection properties keep UI selection flags consistent:
 * starting a station or train pick marks the automation selected and cancels the other pick, and
 * deselecting cancels both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contract;
using Game.Railroad;

namespace Game.Automation
{
    public class TrainAutomation
    {
        [Serializable]
        public class SavedTrainAutomation
        {
            private readonly AutomationType type;
            private readonly SavedStationReference station;
            private readonly List<AutomationEntry.SavedAutomationEntry> entries;
            /// <summary>
            /// Stays null when no other train is set, and Load then leaves OtherTrain null.
            /// </summary>
            private readonly Contract.Contract.SavedContractReference otherTrain;

            public SavedTrainAutomation(TrainAutomation trainAutomation)
            {
                this.type = trainAutomation.Type;
                this.station = new SavedStationReference(trainAutomation.Station);
                if (trainAutomation.OtherTrain != null)
                    this.otherTrain = new Contract.Contract.SavedContractReference(trainAutomation.OtherTrain);

                this.entries = trainAutomation
                    .Entries
                    .Select(entry => entry.ToSave())
                    .ToList();
            }

            public TrainAutomation Load()
            {
                var automation = new TrainAutomation(this.type)
                {
                    Station = this.station.Load(),
                    Entries = this.entries
                        .Select(entry => entry.Load())
                        .ToList()
                };

                if (this.otherTrain != null)
                    automation.OtherTrain = this.otherTrain.Load(GameController.Current.ContractController);

                return automation;
            }
        }

        public enum AutomationType
        {
            StationArrive,
            OtherStation,
            StationStop
        }

        public List<AutomationEntry> Entries = new List<AutomationEntry>();
        public Station Station;

        private bool selectingStation;
        private bool selectingTrain;
        private bool selected;

        public Contract.Contract OtherTrain;
        public AutomationType Type;

        public TrainAutomation(AutomationType automationType)
        {
            this.Type = automationType;
        }

        /// <summary>
        /// Setting true also sets Selected and cancels train selection; setting false changes only
        /// this flag.
        /// </summary>
        public bool SelectingStation
        {
            get { return this.selectingStation; }
            set
            {
                this.selectingStation = value;

                if (!value)
                    return;

                this.Selected = true;
                this.selectingTrain = false;
            }
        }

        /// <summary>
        /// Mirror of SelectingStation: setting true selects the automation and cancels station
        /// selection.
        /// </summary>
        public bool SelectingTrain
        {
            get { return this.selectingTrain; }
            set
            {
                this.selectingTrain = value;

                if (!value)
                    return;

                this.Selected = true;
                this.selectingStation = false;
            }
        }

        /// <summary>
        /// Setting false also clears both picking flags, so neither pick stays active on an
        /// unselected automation.
        /// </summary>
        public bool Selected
        {
            get { return this.selected; }
            set
            {
                this.selected = value;

                if (!this.selected)
                {
                    this.selectingStation = false;
                    this.selectingTrain = false;
                }
            }
        }
    }
}
