/*
 * A row for one train automation: a type dropdown limited to researched types, a station picker, a
 * train picker shown only for the other-train type, and the node entries shown as
 * AutomationNodeItem rows. Setting TrainAutomation syncs the dropdown and rebuilds the entries.
 * After that, Update mirrors the automation's station, train, selection flags and background color
 * every frame, and rebuilds the entries when the entry list has changed since the previous frame.
 * Picking and selecting go through SelectThis, which clears the selection of every row in the
 * parent AutomationPanel and registers this automation with AutomationController as the one being
 * edited.
 */
using System.Collections.Generic;
using System.Linq;
using Game.Automation;
using Game.Board;
using JetBrains.Annotations;
using TMPro;
using UIElements;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace Game.Hud.Menu
{
    public class AutomationPanelItem : MonoBehaviour
    {
        [FormerlySerializedAs("AutomationNodeItem")]
        public AutomationNodeItem AutomationNodeItem;
        [FormerlySerializedAs("NodeItems")] public GameObject NodeItems;

        [FormerlySerializedAs("SelectStation")]
        public SelectObject SelectStation;

        [FormerlySerializedAs("SelectTrain")]
        public SelectObject SelectTrain;

        [FormerlySerializedAs("Colors")] public Colors Colors;
        [FormerlySerializedAs("AutomationController")] public AutomationController AutomationController;

        [FormerlySerializedAs("TypeDropdown")] public TMP_Dropdown TypeDropdown;
        [FormerlySerializedAs("Background")] public Image Background;

        public ResearchController ResearchController;

        private TrainAutomation trainAutomation;

        /// <summary>
        /// The order in which researched types appear in the dropdown.
        /// </summary>
        private readonly static List<TrainAutomation.AutomationType> typeOrder =
            new List<TrainAutomation.AutomationType>
            {
                TrainAutomation.AutomationType.StationStop,
                TrainAutomation.AutomationType.StationArrive,
                TrainAutomation.AutomationType.OtherStation,
            };

        /// <summary>
        /// Dropdown texts; because missing research removes options, dropdown indices can differ
        /// from typeOrder, so types are matched by this text.
        /// </summary>
        private readonly static Dictionary<TrainAutomation.AutomationType, string> typeToText =
            new Dictionary<TrainAutomation.AutomationType, string>
            {
                { TrainAutomation.AutomationType.StationStop, "Stopped at station" },
                { TrainAutomation.AutomationType.StationArrive, "Arrived at station" },
                { TrainAutomation.AutomationType.OtherStation, "Other train at station" },
            };

        /// <summary>
        /// The research each type needs before it is offered in the dropdown.
        /// </summary>
        private readonly static Dictionary<TrainAutomation.AutomationType, ResearchController.Research>
            typeToResearch = new Dictionary<TrainAutomation.AutomationType, ResearchController.Research>
            {
                { TrainAutomation.AutomationType.StationStop, ResearchController.Research.AutomationStoppedStation },
                { TrainAutomation.AutomationType.StationArrive, ResearchController.Research.AutomationArriveStation },
                { TrainAutomation.AutomationType.OtherStation, ResearchController.Research.AutomationArriveStation }
            };

        private Blinker objectNameBlinker;
        private Blinker secondaryObjectNameBlinker;

        public TrainAutomation TrainAutomation
        {
            get { return trainAutomation; }
            set
            {
                trainAutomation = value;

                UpdateTypeDropdown();

                RecreateEntries();
            }
        }

        /// <summary>
        /// Snapshot of the entries from the last Update, used to detect changes.
        /// </summary>
        private List<AutomationEntry> lastEntries;

        private void Awake()
        {
            // Replaces any inspector values with the game-wide instances.
            Colors = GameController.Current.Colors;
            AutomationController = GameController.Current.AutomationController;
            ResearchController = GameController.Current.ResearchController;

            // Needs ResearchController, so it must run after the assignments above.
            RefreshPossibleTypes();

            EventManager.StartListening("ResearchComplete", ResearchCompleted);

            SelectStation.SelectingText = "Select station";
            SelectTrain.SelectingText = "Select train";
        }

        private void Update()
        {
            if (trainAutomation == null) return;

            SelectStation.SelectedText =
                trainAutomation.Station == null ? "No station" : trainAutomation.Station.Name;
            SelectStation.Selecting = trainAutomation.SelectingStation;

            // The train picker is shown only when the trigger is another train at the station.
            if (trainAutomation.Type == TrainAutomation.AutomationType.OtherStation)
            {
                SelectTrain.gameObject.SetActive(true);
                SelectTrain.Selecting = trainAutomation.SelectingTrain;
                SelectTrain.SelectedText = trainAutomation.OtherTrain == null ? "No train" :
                    "Trains " + trainAutomation.OtherTrain.ContractNumber + "*";
            }
            else
            {
                SelectTrain.gameObject.SetActive(false);
            }

            if (lastEntries != null && !lastEntries.SequenceEqual(trainAutomation.Entries))
            {
                RecreateEntries();
            }

            lastEntries = new List<AutomationEntry>(trainAutomation.Entries);

            // Runs every frame so the dropdown follows type changes made outside this row.
            UpdateTypeDropdown();

            Background.color = trainAutomation.Selected ? Colors.PanelSelectedColor : Color.white;
        }

        public void NewNodeItem(AutomationEntry automationEntry)
        {
            var instance = Instantiate(AutomationNodeItem);
            instance.transform.SetParent(NodeItems.transform, false);

            instance.AutomationEntry = automationEntry;
        }

        [UsedImplicitly]
        public void AutomationTypeChanged(TMP_Dropdown dropdown)
        {
            // Maps the chosen option's text, not its index, back to a type.
            var automationType = OptionToAutomationType(dropdown.options[dropdown.value].text);
            trainAutomation.Type = automationType;

            // A type change on an automation without a station goes straight into station
            // selection; otherwise the row only becomes the selected one.
            if (TrainAutomation.Station == null)
            {
                StartStationSelection();
            }
            else
            {
                SelectThis();
            }
        }

        [UsedImplicitly]
        public void SelectStationClicked()
        {
            StartStationSelection();
        }

        [UsedImplicitly]
        public void Remove()
        {
            GetComponentInParent<AutomationPanel>().RemoveItem(TrainAutomation);
        }

        public void SelectThis()
        {
            GetComponentInParent<AutomationPanel>().DeselectAll();
            AutomationController.CurrentlyEditedAutomation = trainAutomation;
            trainAutomation.Selected = true;
        }

        [UsedImplicitly]
        public void SelectTrainClicked()
        {
            // Read before SelectThis and then inverted, so the button turns selection mode off
            // when it was on and on when it was off.
            var selectingTrain = trainAutomation.SelectingTrain;

            SelectThis();

            trainAutomation.SelectingTrain = !selectingTrain;
        }

        public void StartStationSelection()
        {
            var selectingStation = trainAutomation.SelectingStation;

            SelectThis();

            trainAutomation.SelectingStation = !selectingStation;
        }

        public void RemoveEntry(AutomationEntry automationEntry)
        {
            TrainAutomation.Entries.Remove(automationEntry);
        }

        /// <summary>
        /// Unlike AutomationPanel.RecreateItems, each reused row is reassigned every time; surplus
        /// rows are destroyed and missing ones are instantiated.
        /// </summary>
        private void RecreateEntries()
        {
            var enumerator = trainAutomation.Entries.GetEnumerator();
            foreach (Transform child in NodeItems.transform)
            {
                if (!enumerator.MoveNext())
                {
                    Destroy(child.gameObject);
                    continue;
                }

                var item = child.GetComponent<AutomationNodeItem>();
                item.AutomationEntry = enumerator.Current;
            }

            while (enumerator.MoveNext())
            {
                NewNodeItem(enumerator.Current);
            }

            enumerator.Dispose();
        }

        /// <summary>
        /// Rebuilds the options from scratch; called in Awake and again on each ResearchComplete
        /// event.
        /// </summary>
        private void RefreshPossibleTypes()
        {
            TypeDropdown.options.Clear();

            typeOrder.ForEach(type =>
            {
                if (ResearchController.HasResearched(typeToResearch[type]))
                {
                    TypeDropdown.options.Add(new TMP_Dropdown.OptionData(typeToText[type]));
                }
            });
        }

        private TrainAutomation.AutomationType OptionToAutomationType(string text)
        {
            // First throws if no text matches, so the text must come from typeToText.
            return typeToText.First(pair => pair.Value == text).Key;
        }

        private void ResearchCompleted(object[] args)
        {
            RefreshPossibleTypes();
        }

        private void UpdateTypeDropdown()
        {
            // If the current type has no option yet because its research is missing, Find returns
            // null and IndexOf gives -1, and that value is assigned.
            var optionData = TypeDropdown.options.Find(data => data.text.Equals(typeToText[trainAutomation.Type]));

            TypeDropdown.value = TypeDropdown.options.IndexOf(optionData);
        }
    }
}
