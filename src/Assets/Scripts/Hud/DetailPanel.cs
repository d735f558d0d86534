/*
 * Runs the HUD detail area: one left slot that shows either train info or contract details, and a
 * station panel beside it. Each public Show method either refreshes the panel already open
 * (tracked by LeftPanel and the two animators), or hides the left slot, plays the move-in
 * animation on the new panel, fills it and then opens the matching station. When both slots are
 * open, RepositionCombo waits for layout and places the two panels side by side around local x
 * 320. Hide plays the move-out animations and clears this state, so the next Show opens the panels
 * again.
 */
using System.Collections;
using Game.Hud.StationInfo;
using Game.Schedule;
using Game.Train;
using JetBrains.Annotations;
using UIElements;
using UnityEngine;
using UnityEngine.Serialization;

namespace Game.Hud
{
    public class DetailPanel : MonoBehaviour
    {
        /// <summary>
        /// Which panel fills the left slot; Null means that none is open.
        /// </summary>
        public enum Panel
        {
            Null,
            Train,
            Contract
        }

        [FormerlySerializedAs("TrainInfo")] public TrainInfo TrainInfo;

        [FormerlySerializedAs("ContractDetails")]
        public ContractDetails ContractDetails;

        [FormerlySerializedAs("StationInfo")] public StationInfo.StationInfo StationInfo;

        public Panel LeftPanel { get; private set; }

        /// <summary>
        /// Set when the station panel opens and cleared only by Hide; the Show methods read it as
        /// the station-panel-open flag.
        /// </summary>
        private Animator stationAnimator;
        /// <summary>
        /// Animator of the current left panel, kept so that HideLeft can play its move-out
        /// animation.
        /// </summary>
        private Animator activeAnimator;

        /// <summary>
        /// Rect of the current left panel, read by RepositionCombo to measure and place it.
        /// </summary>
        private RectTransform leftRect;

        // Use this for initialization
        public void Awake()
        {
            // ReferenceEquals skips Unity's overloaded null check, so this is true only when the
            // field was never assigned, not when the object was destroyed.
            if (ReferenceEquals(TrainInfo, null))
            {
                Debug.Log("You should see this only during TEST.");
            }

            LeftPanel = Panel.Null;
        }

        public void ShowTrain(ScheduledTrain scheduledTrain)
        {
            ShowTrain(null, scheduledTrain);
        }

        public void ShowTrain(Train.Train train)
        {
            ShowTrain(train, null);
        }

        private void ShowTrain(Train.Train train, ScheduledTrain scheduledTrain)
        {
            // The left slot already shows a train, so only the data is swapped and the animation
            // is not replayed.
            if (LeftPanel == Panel.Train)
            {
                UpdateTrainInfo(train, scheduledTrain);
                return;
            }

            HideLeft();
            activeAnimator = TrainInfo.GetComponent<Animator>();
            TrainInfo.gameObject.SetActive(true);
            activeAnimator.Play("PanelMovesIn");

            UpdateTrainInfo(train, scheduledTrain);


            // LeftPanel is set before ShowStation runs, so ShowStation takes its reposition branch
            // and does not call ShowTrain back.
            LeftPanel = Panel.Train;
            leftRect = TrainInfo.GetComponent<RectTransform>();

            // If the station panel is already open, the panels are only realigned; otherwise the
            // station highlighted in the train info is opened, which starts the realignment
            // itself.
            if (stationAnimator != null)
                StartCoroutine(nameof(RepositionCombo));
            else if (TrainInfo.HighlightedStationVisit?.Station != null)
                ShowStation(TrainInfo.HighlightedStationVisit?.Station);
        }

        [UsedImplicitly]
        public void ShowContractForDisplayedTrain()
        {
            var train = TrainInfo.Train;
            var scheduledTrain = TrainInfo.ScheduledTrain;

            // A live train's own Schedule takes precedence over the stored scheduled train when
            // looking for the contract.
            if (train != null && train.Schedule != null)
            {
                scheduledTrain = train.Schedule;
            }

            if (scheduledTrain?.Contract != null)
                ShowContract(scheduledTrain.Contract);
        }

        private void UpdateTrainInfo(Train.Train train, ScheduledTrain scheduledTrain)
        {
            TrainInfo.Train = train;
            TrainInfo.ScheduledTrain = scheduledTrain;
            TrainInfo.Update();
            // The train argument is null when a scheduled train is shown.
            EventManager.TriggerEvent("trainInfoShown", train);
        }

        public void ShowContract(Contract.Contract contract)
        {
            if (LeftPanel == Panel.Contract)
            {
                UpdateContractInfo(contract);
                return;
            }

            HideLeft();
            activeAnimator = ContractDetails.GetComponent<Animator>();
            ContractDetails.gameObject.SetActive(true);
            activeAnimator.Play("PanelMovesIn");

            UpdateContractInfo(contract);

            LeftPanel = Panel.Contract;
            leftRect = ContractDetails.GetComponent<RectTransform>();


            // Opens or refreshes the station panel on the contract's origin; because LeftPanel is
            // already Contract, a newly opened station panel also starts RepositionCombo.
            ShowStation(contract.Origin.Station);

            if (stationAnimator != null)
                StartCoroutine(nameof(RepositionCombo));
        }


        private void UpdateContractInfo(Contract.Contract contract)
        {
            ContractDetails.Contract = contract;
            ContractDetails.Update();
            EventManager.TriggerEvent("contractInfoShown");
        }

        public void ShowStation(Railroad.Station station)
        {
            if (stationAnimator != null)
            {
                UpdateStationInfo(station);
                return;
            }

            stationAnimator = StationInfo.GetComponent<Animator>();
            StationInfo.gameObject.SetActive(true);
            stationAnimator.Play("PanelMovesIn");

            UpdateStationInfo(station);

            // Opening the station with an empty left slot fills that slot with the station's most
            // important train, if there is one; ShowTrain then realigns both panels.
            if (LeftPanel == Panel.Null)
            {
                if (StationInfo.MostImportantDisplayedTrain != null)
                    ShowTrain(StationInfo.MostImportantDisplayedTrain);
            }
            else
                StartCoroutine(nameof(RepositionCombo));
        }

        private void UpdateStationInfo(Railroad.Station station)
        {
            StationInfo.Station = station;
            StationInfo.Update();
            StationInfo.Timeline.Update();
            EventManager.TriggerEvent("stationInfoShown");
        }

        /// <summary>
        /// Waits until the end of the frame so the rects have their laid-out widths, then places
        /// the panels on either side of local x 320: a left panel 400 wide gets x = -200 + 320 =
        /// 120, and a station panel 600 wide gets 300 + 320 = 620; with centered pivots, the two
        /// edges meet at 320.
        /// </summary>
        private IEnumerator RepositionCombo()
        {
            if (leftRect == null)
                yield return null;

            var stationInfoRect = StationInfo.GetComponent<RectTransform>();

            yield return new WaitForEndOfFrame();

            var stationRectWidth = stationInfoRect.rect.width;
            var leftRectWidth = leftRect.rect.width;

            leftRect.localPosition = new Vector3(-leftRectWidth / 2f + 320f,
                leftRect.localPosition.y,
                leftRect.localPosition.z);

            stationInfoRect.localPosition = new Vector3(stationRectWidth / 2f + 320f,
                stationInfoRect.localPosition.y,
                stationInfoRect.localPosition.z);

            yield return null;
        }

        private void HideLeft()
        {
            // Only plays the move-out animation; the GameObject stays active, and the next Show
            // replaces activeAnimator.
            LeftPanel = Panel.Null;

            if (activeAnimator != null)
            {
                activeAnimator.Play("PanelMovesOut");
                activeAnimator = null;
            }
        }

        public void Hide()
        {
            HideLeft();
            if (stationAnimator != null)
            {
                stationAnimator.Play("PanelMovesOut");
                stationAnimator = null;
            }
        }

        /// <summary>
        /// Clears the content of all three panels without changing which of them are open.
        /// </summary>
        public void Reset()
        {
            TrainInfo.Reset();
            StationInfo.Reset();
            ContractDetails.Reset();
        }
    }
}
