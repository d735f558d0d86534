/*
 * Drives a HUD panel that shows either a scheduled train that has not spawned yet or a running
 * train. Each frame, Update asks TrainController whether the scheduled train now exists and, once
 * it does, switches to showing the live train. lastScheduledTrain and lastTrain record what is on
 * screen, so destination lines are rebuilt only when the selection changes and are refilled in
 * place on other frames. Lines are kept in destinationList in a fixed order: origin, then visits,
 * then the final destination. The button handlers pass actions to TrainController or GameButtons,
 * and Reset clears the selection and hides the panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Board;
using Game.Contract;
using Game.Hud.Menu;
using Game.Railroad;
using Game.Schedule;
using Game.Train;
using JetBrains.Annotations;
using TMPro;
using UIElements;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Hud
{
    [RequireComponent(typeof(CanvasGroup))]
    public class TrainInfo : MonoBehaviour
    {
        // References to currently displayed train
        [NonSerialized]
        public Game.Train.Train Train;
        /// <summary>
        /// Holds the selection while its train has not been built; Update clears it as soon as
        /// TrainController returns a train for it. Both this and Train may be null.
        /// </summary>
        public ScheduledTrain ScheduledTrain;
        /// <summary>
        /// Line components in display order; for non-prototype schedules UpdateDestinations reads
        /// them by index, so their count has to match what RecreateDestinations created.
        /// </summary>
        private readonly List<Destination> destinationList = new List<Destination>();

        // Set from prefab
        public GameObject DestinationLinePrefab;
        public TrainController TrainController;
        public GameController GameController;
        public ResearchController ResearchController;
        public GameButtons GameButtons;
        public Colors Colors;

        public Button Automation;
        public Button ChangeDirection;
        public Button Detach;
        public Button Shunting;
        public Button ShowContract;
        public TextMeshProUGUI TrainName;
        public TextMeshProUGUI State;
        public GameObject Destinations;
        public TextMeshProUGUI ConvertInfo;
        public List<Button> TrackButtons;
        public GameObject TrainEnterGroup;
        public StationVisit HighlightedStationVisit;

        /// <summary>
        /// Copy of the stops drawn last time; for prototype schedules it is compared with the
        /// current stops to decide whether to rebuild.
        /// </summary>
        private List<StationVisit> displayedVisits;
        /// <summary>
        /// Together with lastTrain this records which selection the destination lines belong to;
        /// ChooseTrack also uses it as the train to spawn.
        /// </summary>
        private ScheduledTrain lastScheduledTrain;
        /// <summary>
        /// Also used to take the board highlight off the previously shown train.
        /// </summary>
        private Game.Train.Train lastTrain;
        private Blinker blinker;
        /// <summary>
        /// One-based track id of the button currently blinking, or -1 when none blinks.
        /// </summary>
        private int blinkingButton = -1;

        private void Awake()
        {
            // A single Blinker serves every track button, so at most one button blinks at a time.
            blinker = gameObject.AddComponent<Blinker>();
        }

        public void Update()
        {
            // Train is assigned as soon as the train has been built
            if (ScheduledTrain != null)
            {
                Game.Train.Train trainBySchedule = TrainController.GetTrainBySchedule(ScheduledTrain);
                if (trainBySchedule != null)
                {
                    // Clearing ScheduledTrain means later frames skip this lookup; this frame goes
                    // on to UpdateTrainDetail for the new train.
                    ScheduledTrain = null;
                    Train = trainBySchedule;
                }
                else
                {
                    // Train has not spawned yet
                    UpdateScheduledTrainDetail();
                    // The live-train view is skipped until the scheduled train has spawned.
                    return;
                }
            }

            if (Train != null)
            {
                UpdateTrainDetail();
            }
        }

        private void UpdateScheduledTrainDetail()
        {
            ChangeDirection.gameObject.SetActive(false);
            Detach.gameObject.SetActive(false);
            Shunting.gameObject.SetActive(false);
            // Visibility follows whether the main contracts button is currently interactable.
            ShowContract.gameObject.SetActive(GameController.GameButtons.ContractsButton.interactable);
            Automation.gameObject.SetActive(ResearchController.HasResearched(ResearchController.Research.AutomationStoppedStation) && ScheduledTrain.Contract != null);

            // Moving from a live train to a scheduled one removes the highlight from the previous
            // train.
            if (lastTrain != null)
            {
                ClearTrainHighlight();
                lastTrain = null;
            }

            if (!ScheduledTrain.Equals(lastScheduledTrain))
            {
                // Destination lines are rebuilt only when a different scheduled train is shown.
                RecreateDestinations(ScheduledTrain);

                lastScheduledTrain = ScheduledTrain;

                // Stopping any old blink here lets the track loop below start it on the new
                // train's button.
                EnsureTrackButtonNotBlinking();
            }

            UpdateName(ScheduledTrain.ReportingNumber);

            // Assumes the schedule has at least one visit; First throws InvalidOperationException
            // on an empty list.
            var firstVisit = ScheduledTrain.Visits.First();
            var station = firstVisit.Station;

            bool isRoutingMode = GameController.Current.CurrentGameMode == GameController.GameMode.Routing;
            bool isWaiting = station.WaitingTrains.Contains(ScheduledTrain);
            // The status text is empty unless the train is queued at its first station.
            State.text = isWaiting ? "<size=130%>Waiting</size> to enter the station" : String.Empty;

            // Track Choose Menu
            bool blinkedButtonFound = false;

            TrainEnterGroup.SetActive(isWaiting);
            if (isWaiting)
            {
                // Eight buttons map to track ids 1 to 8; TrackButtons[2], for example, controls
                // track 3. TrackButtons needs at least eight entries.
                for (int i = 0; i < 8; i++)
                {
                    var trackId = i + 1;
                    if (station.Tracks.ContainsKey(trackId))
                    {
                        var track = station.Tracks[trackId];
                        // A track can be chosen only if it is active, its allocation state is
                        // Free, and the game is in Routing mode.
                        TrackButtons[i].interactable = track.Active && track.AllocationState == Node.State.Free && isRoutingMode;
                        SetButtonVisibility(TrackButtons[i], true);
                        // The button for the track planned in the first visit blinks while it can
                        // be chosen. Because blinkingButton is checked, the blink does not restart
                        // every frame.
                        if (TrackButtons[i].interactable && ScheduledTrain.Visits.First().Track.StationNumber == trackId)
                        {
                            blinkedButtonFound = true;
                            if (blinkingButton != trackId)
                            {
                                EnsureTrackButtonNotBlinking();
                                blinker.Colorable = new ColorableButton(TrackButtons[i], Colors);
                                blinker.EnsureBlinking();
                                blinkingButton = trackId;
                            }
                        }
                    }
                    else
                    {
                        SetButtonVisibility(TrackButtons[i], false);
                    }
                }
            }

            // The blink stops if the train is not waiting or the planned track's button cannot be
            // pressed.
            if (!blinkedButtonFound)
            {
                EnsureTrackButtonNotBlinking();
            }

            // Destinations
            UpdateDestinations(ScheduledTrain.Visits, ScheduledTrain);

            UpdateConversion(ScheduledTrain);
        }

        private void EnsureTrackButtonNotBlinking()
        {
            blinker.EnsureNotBlinking();
            blinkingButton = -1;
        }

        /// <summary>
        /// Calls SetActive only when the state actually changes.
        /// </summary>
        private void SetButtonVisibility(Component button, bool visible)
        {
            if (button.gameObject.activeSelf == visible)
            {
                return;
            }

            button.gameObject.SetActive(visible);
        }

        private void UpdateTrainDetail()
        {
            Shunting.gameObject.SetActive(ResearchController.HasResearched(ResearchController.Research.Shunting));
            // The button is tinted with the highlight color while the train is in shunting mode.
            Shunting.image.color = Train.OperationMode == OperationMode.Shunting ? Colors.HighlightedColor : Color.white;

            Shunting.interactable = Train.CanToggleShunting();

            Detach.gameObject.SetActive(ResearchController.HasResearched(ResearchController.Research.Shunting));
            Detach.interactable = Train.CanDetachLocomotive();

            Automation.gameObject.SetActive(ResearchController.HasResearched(ResearchController.Research.AutomationStoppedStation) && Train.Schedule.Contract != null);

            ChangeDirection.gameObject.SetActive(true);
            ChangeDirection.interactable = Train.CanChangeDirection();
            ShowContract.gameObject.SetActive(GameController.GameButtons.ContractsButton.interactable);
            TrainEnterGroup.SetActive(false);


            UpdateName(Train.Schedule.ReportingNumber);

            // Multiplying by 3.6 turns m/s into km/h, shown without decimals: a current speed of
            // 12.5 and a maximum of 33.4 give "13 / 120 kmph" (12.5 × 3.6 = 45 would show as 45;
            // 33.4 × 3.6 = 120.24 shows as 120).
            string status = $"<size=130%>{Train.CurrentSpeed * 3.6:0} / {Train.MaxSpeed * 3.6:0}</size> kmph";

            // Only the first stop reason is described, for example "45 / 120 kmph, stopping at
            // semaphore". WaitingForReuse replaces the reason, and a reason not listed below shows
            // just "stopping" or "stopped".
            if (Train.StopReasons.Any())
            {
                string stop;
                if (Train.WaitingForReuse)
                {
                    stop = "waiting for contract";
                }
                else
                {
                    stop = Train.CurrentSpeed > 0 ? "stopping" : "stopped";
                    string onWhat = null;
                    switch (Train.StopReasons.First())
                    {
                        case StopReason.AutoBlock:
                        case StopReason.Semaphore:
                            onWhat = "at semaphore";
                            break;
                        case StopReason.Station:
                            onWhat = "at station";
                            break;
                        case StopReason.Train:
                            onWhat = "to join trains";
                            break;
                        case StopReason.Reversing:
                            onWhat = "to reverse direction";
                            break;
                    }

                    if (onWhat != null)
                    {
                        stop = $"{stop} {onWhat}";
                    }
                }

                status = $"{status}, {stop}";
            }

            State.text = status;

            // Runs when a different live train is selected. Resetting lastScheduledTrain makes a
            // later switch back to a scheduled train rebuild its lines.
            if (!Train.Equals(lastTrain))
            {
                ClearTrainHighlight();
                lastTrain = Train;
                lastScheduledTrain = null;
                // ShowContract's interactable state is set only when the selection changes, not
                // every frame.
                ShowContract.interactable = Train.Schedule?.Contract != null;
                RecreateDestinations(Train.Schedule);
            }

            UpdateDestinations(Train.Stops, Train.Schedule, Train);
            // The highlight is set again every frame; ClearTrainHighlight or Reset removes it.
            Train.BoardTrain.IsHighlighted = true;
            UpdateConversion(Train.Schedule, Train);
        }

        private void ClearTrainHighlight()
        {
            if (lastTrain != null && lastTrain.BoardTrain != null)
            {
                lastTrain.BoardTrain.IsHighlighted = false;
            }
        }

        private void UpdateName(string name)
        {
            TrainName.text = name;
        }

        /// <summary>
        /// Collects up to two notes separated by a newline. A pending conversion takes precedence
        /// over the waiting-for-reuse note, and the label is hidden when no note applies.
        /// </summary>
        private void UpdateConversion(ScheduledTrain scheduledTrain, Game.Train.Train train = null)
        {
            string convertText = string.Empty;

            if (scheduledTrain.ConvertsFrom != null)
            {
                convertText = $"The train was formed from <b>{scheduledTrain.ConvertsFrom.ReportingNumber}</b>.";
            }

            if (scheduledTrain.ConvertsTo != null)
            {
                if (convertText != string.Empty)
                {
                    convertText += "\n";
                }

                convertText += $"The train will change to <b>{scheduledTrain.ConvertsTo.ReportingNumber}</b> in the last station.";
            }
            else if (train != null && train.WaitingForReuse)
            {
                if (convertText != string.Empty)
                {
                    convertText += "\n";
                }

                convertText += "Train waits for a contract that reuses it.";
            }

            if (convertText == string.Empty)
            {
                ConvertInfo.gameObject.SetActive(false);
            }
            else
            {
                ConvertInfo.gameObject.SetActive(true);
                ConvertInfo.text = convertText;
            }
        }

        /// <summary>
        /// Destroys each line's game object and empties the list, so the next fill starts from
        /// index 0.
        /// </summary>
        private void ClearDestinations()
        {
            destinationList.ForEach(d =>
            {
                Destroy(d.gameObject);
                Destroy(d);
            });
            destinationList.Clear();
        }

        /// <summary>
        /// Creates blank lines in the order UpdateDestinations fills them: origin, each visit, then
        /// destination. Clearing displayedVisits forces the next prototype comparison to rebuild.
        /// </summary>
        private void RecreateDestinations(ScheduledTrain trainSchedule)
        {
            ClearDestinations();
            displayedVisits?.Clear();

            if (trainSchedule.Origin != null)
            {
                var originStop = Instantiate(DestinationLinePrefab, Destinations.transform, false).GetComponent<Destination>();
                destinationList.Add(originStop);
            }

            // fill the visits table
            if (trainSchedule.IsPrototype)
            {
                // For prototype schedules the lines are built and filled at once from the stops
                // and the contract.
                FillPrototypeDestinationTable();
            }
            else
            {
                trainSchedule.Visits.ForEach(stop =>
                {
                    var visitStop = Instantiate(DestinationLinePrefab, Destinations.transform, false).GetComponent<Destination>();
                    destinationList.Add(visitStop);
                });
            }

            if (trainSchedule.Destination != null)
            {
                var destinationStop = Instantiate(DestinationLinePrefab, Destinations.transform, false).GetComponent<Destination>();
                destinationList.Add(destinationStop);
            }
        }

        /// <summary>
        /// For prototype schedules, redraws everything from scratch when the stops differ from the
        /// last drawn snapshot. For other schedules it fills the existing lines by position, with
        /// stopIndex walking origin, visits and destination.
        /// </summary>
        private void UpdateDestinations(List<StationVisit> trainStops, ScheduledTrain trainSchedule, Game.Train.Train trainInstance = null)
        {
            if (trainSchedule.IsPrototype )
            {
                // A null stop list also leaves the current lines as they are.
                if (trainStops == null || (displayedVisits != null && trainStops.SequenceEqual(displayedVisits)))
                {
                    // clear and recreate destinations only when any stop is removed, added or changed
                    return;
                }
            }

            var stopIndex = 0;
            if (trainSchedule.IsPrototype)
            {
                Debug.Log("Clearing prototype destinations");
                ClearDestinations();
            }

            if (trainSchedule.Origin != null)
            {
                if (trainSchedule.IsPrototype)
                {
                    destinationList.Add(Instantiate(DestinationLinePrefab, Destinations.transform, false).GetComponent<Destination>());
                }

                var originStop = destinationList[stopIndex];
                originStop.SetCustomDestination($"<i>from</i> {trainSchedule.Origin}");
                stopIndex++;
            }

            bool wasHighlighted = false;

            if (trainSchedule.IsPrototype)
            {
                FillPrototypeDestinationTable();
            }
            else
            {
                trainSchedule.Visits.ForEach(stop =>
                {
                    var visitStop = destinationList[stopIndex];
                    // SetDestination returns true for a visit it highlights; if several do, the
                    // last one becomes HighlightedStationVisit.
                    var result = visitStop.SetDestination(stop, trainInstance);
                    if (result)
                    {
                        wasHighlighted = true;
                        HighlightedStationVisit = stop;
                    }

                    stopIndex++;
                });
            }

            // Clears a highlight left over from an earlier frame when no visit reports one this
            // time.
            if (!wasHighlighted)
            {
                HighlightedStationVisit = null;
            }

            if (trainSchedule.Destination != null)
            {
                Destination destinationStop;
                if (trainSchedule.IsPrototype)
                {
                    destinationStop = Instantiate(DestinationLinePrefab, Destinations.transform, false).GetComponent<Destination>();
                    destinationList.Add(destinationStop);
                }
                else
                {
                    destinationStop = destinationList[stopIndex];
                }

                destinationStop.SetCustomDestination($"<i>continues to</i> {trainSchedule.Destination}");
            }

            if (destinationList.Any())
            {
                // The last line has no separator below it.
                destinationList.Last().Separator.gameObject.SetActive(false);
            }

            // Copies the list, so later changes to trainStops do not alter the snapshot used for
            // comparison.
            displayedVisits = new List<StationVisit>(trainStops);
        }

        [UsedImplicitly]
        public void AutomationClicked()
        {
            // Uses the live train's contract when there is one, otherwise the scheduled train's.
            if (Train == null && ScheduledTrain == null)
            {
                return;
            }

            GameButtons.ShowAutomation(Train != null ? Train.Schedule.Contract : ScheduledTrain.Contract);
        }

        [UsedImplicitly]
        public void ShuntingClicked()
        {
            if (Train == null)
            {
                return;
            }

            Train.ToggleShunting();
            // The tint is updated right away rather than waiting for the next Update.
            Shunting.image.color = Train.OperationMode == OperationMode.Shunting ? Colors.HighlightedColor : Color.white;
        }

        [UsedImplicitly]
        public void ChangeDirectionClicked()
        {
            if (Train == null)
            {
                return;
            }

            TrainController.ChangeTrainDirection(Train);
        }

        [UsedImplicitly]
        public void DeatachLocomotiveClicked()
        {
            if (Train == null)
            {
                return;
            }

            TrainController.DetachLocomotive(Train);
        }

        /// <summary>
        /// Adds one line per planned stop, then adds lines for contract stations the plan does not
        /// cover. List.Remove deletes a single match, so with stops A, B and a contract from A to
        /// C, A is consumed and only C gets an extra line.
        /// </summary>
        private void FillPrototypeDestinationTable()
        {
            // a train that has not spawned yet shows the stops of its schedule
            var stops = Train != null ? Train.Stops : ScheduledTrain.Visits;
            stops.ForEach(station =>
                {
                    var trainStop = Instantiate(DestinationLinePrefab, Destinations.transform, false).GetComponent<Destination>();
                    trainStop.SetDestination(station, Train);
                    destinationList.Add(trainStop);
                }
            );

            // fill the contract table
            var c = Train != null ? Train.Schedule.Contract : ScheduledTrain.Contract;
            // A working copy of the station list; contract stations are struck off it as they are
            // matched.
            var plannedStops = stops.Select(visit => visit.Station).ToList();
            // Adds a line for the contract's origin when none of the planned stops is at that
            // station.
            if (c != null && !plannedStops.Remove(c.Origin.Station))
            {
                var cOriginStop = Instantiate(DestinationLinePrefab, Destinations.transform, false).GetComponent<Destination>();
                cOriginStop.SetDestination(c.Origin);
                destinationList.Add(cOriginStop);
            }

            // Adds a line for the contract's mandatory stop when no remaining planned stop matches
            // it.
            if (c?.MandatoryStop != null && !plannedStops.Remove(c.MandatoryStop.Station))
            {
                var cDiversionStop = Instantiate(DestinationLinePrefab, Destinations.transform, false).GetComponent<Destination>();
                cDiversionStop.SetDestination(c.MandatoryStop);
                destinationList.Add(cDiversionStop);
                // Extra mandatory stop merges into origin station
                plannedStops.Remove(c.Origin.Station);
            }

            // Adds a line for the contract's destination when no remaining planned stop matches
            // it.
            if (c != null && !plannedStops.Remove(c.Destination.Station))
            {
                var cDestinationStop = Instantiate(DestinationLinePrefab, Destinations.transform, false).GetComponent<Destination>();
                cDestinationStop.SetDestination(c.Destination);
                destinationList.Add(cDestinationStop);
            }
        }

        [UsedImplicitly]
        public void ChooseTrack(Button button)
        {
            // The zero-based button index plus one is the track id, matching the mapping in
            // UpdateScheduledTrainDetail. A button not in the list gives -1 and so track id 0.
            var id = TrackButtons.IndexOf(button);
            TrainController.SpawnManuallyAcceptedTrain(lastScheduledTrain, id + 1);
        }

        /// <summary>
        /// Clears the selection, slides the panel back to x = 0, deactivates it, and stops any
        /// blink. Because the object is inactive, Unity no longer calls Update on it.
        /// </summary>
        public void Reset()
        {
            // make sure the currently highlighted trains hightlightinig is removed
            if (Train != null && Train.BoardTrain != null && Train.BoardTrain.IsHighlighted)
            {
                Train.BoardTrain.IsHighlighted = false;
            }

            Train = null;
            ScheduledTrain = null;
            lastTrain = null;
            lastScheduledTrain = null;

            var transform = GetComponent<RectTransform>();
            // Only the horizontal position is reset; y and z are kept.
            transform.localPosition = new Vector3(0, transform.localPosition.y, transform.localPosition.z);

            gameObject.SetActive(false);

            EnsureTrackButtonNotBlinking();
        }
    }
}
