/*
 * Draws one scheduled train's stay at a station as a bar on a timeline, and colors or blinks it by
 * where the live train currently is. Update relies on the timeline, scheduled train and visit
 * stored by Init. Each frame it turns the visit's time window into x positions through the
 * timeline, then sizes and centres the bar. It then derives a display state from the live train's
 * occupied tracks and visits. That state picks the bar color through DefaultColor, and a Blinker
 * added in Awake alternates with AlternativeColor while the train waits to enter.
 */
using System;
using System.Linq;
using Game.Railroad;
using Game.Schedule;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UIElements;

namespace Game.Hud.StationInfo
{
    public class TrainVisit : MonoBehaviour, IPointerEnterHandler, Colorable
    {
        public RectTransform Rectangle;
        public GameObject MinSizer;

        private Timeline timeline;
        private ScheduledTrain scheduledTrain;
        private StationVisit displayedVisit;

        private LayoutElement layoutElement;
        private Image image;
        private Blinker blinker;

        private static Board.Colors colors => GameController.Current.Colors;
        /// <summary>
        /// Looked up through the train controller on every access, so it can be null and is never
        /// cached.
        /// </summary>
        private Train.Train Train => GameController.Current.TrainController.GetTrainBySchedule(scheduledTrain);

        #region Init
        
        private void Awake()
        {
            layoutElement = MinSizer.GetComponent<LayoutElement>();
            image = GetComponent<Image>();
            // The blinker reads and writes colors through this component's Colorable members,
            // linked on the next line.
            blinker = gameObject.AddComponent<Blinker>();
            blinker.Colorable = this;
        }

        public void Init(Timeline timeline, ScheduledTrain scheduledTrain, StationVisit displayedVisit)
        {
            this.timeline = timeline;
            this.scheduledTrain = scheduledTrain;
            this.displayedVisit = displayedVisit;

            image.color = colors.TrainAbsentColor;
            // Hides the shared popup so a freshly created visit does not leave a stale popup
            // showing.
            timeline.TrainPopup.gameObject.SetActive(false); // when a new train is instantiated, its popup gubbins may appear. this helps
        }

        #endregion
        
        private enum DisplayState
        {
            TOBE_ENTERING,
            TOBE_PRESENT, // future state
            WAITING_TO_ENTER, // at a platform to-be entering. should blink
            PRESENT, // train is present at this visit
            LEFT // train left this visit
        }

        /// <summary>
        /// Recomputed on every read, so Update, DefaultColor and AlternativeColor each evaluate it
        /// from the live train's current state.
        /// </summary>
        private DisplayState displayState
        {
            get
            {
                var train = Train;
                if (train == null) // train has not yet appeared or disappeared
                {
                    // @ASSUMPTION display the first visit always as TOBE_ENTERING,
                    // in other cases (TOBE_PRESENT or LEFT), 
                    // occupied nodes will correctly reflect that situation. From then on, it is handled.
                    return scheduledTrain.Visits.First().Equals(displayedVisit) 
                        ? (displayedVisit.Station.WaitingTrains.Contains(scheduledTrain)
                            ? DisplayState.WAITING_TO_ENTER 
                            : DisplayState.TOBE_ENTERING)
                        : DisplayState.TOBE_PRESENT;
                }

                // When the train is not counted present below, a missing real visit gives
                // TOBE_PRESENT and an existing one gives LEFT.
                var selfVisit = train.RealVisitForScheduledVisit(displayedVisit);

                // Presence means at least one occupied node is a track belonging to this visit's
                // station.
                var isPresent = train.OccupiedNodes
                    .OfType<Track>()
                    .Any(track => track.Station == displayedVisit.Station);

                if (isPresent)
                {
                    // Being on this station's tracks counts as PRESENT only if this visit is the
                    // train's next station or matches its last real visit; otherwise the state
                    // falls through to TOBE_PRESENT or LEFT.
                    if (train.NextStation() == displayedVisit ||
                        (selfVisit != null && selfVisit == train.LastStation))
                    {
                        if (displayedVisit.Terminus || displayedVisit.NonStop)
                        {
                            return DisplayState.PRESENT;
                        }
                        
                        if (selfVisit == null || selfVisit.Departed)
                        {
                            return DisplayState.PRESENT;
                        }

                        return DisplayState.PRESENT;
                    }
                }

                return selfVisit == null ? DisplayState.TOBE_PRESENT : DisplayState.LEFT;
            }
        }

        private void Update()
        {
            TimeSpan from;
            // The first visit starts at the train's prepare time, a non-stop visit exactly at
            // From, and any other visit one minute before From. For example, a middle stop with
            // From 10:05 and To 10:07 spans 10:04 to 10:08.
            if (displayedVisit == scheduledTrain.Visits.First())
            {
                from = scheduledTrain.PrepareTime;
            }
            else if (displayedVisit.NonStop)
            {
                from = displayedVisit.From;
            }
            else
            {
                from = displayedVisit.From - TimeSpan.FromMinutes(1);
            }

            var to = displayedVisit.To + TimeSpan.FromMinutes(1);

            var x1 = timeline.XPosition(from);
            var x2 = timeline.XPosition(to);

            // The bar is centred between the two positions and as wide as their distance; for
            // example, x1 40 and x2 100 give centre 70 and width 60.
            var cx = (x1 + x2) / 2;
            var width = x2 - x1;

            layoutElement.preferredWidth = width;
            Rectangle.anchoredPosition = new Vector2(cx, Rectangle.anchoredPosition.y);

            switch (displayState)
            {
                case DisplayState.WAITING_TO_ENTER:
                    blinker.EnsureBlinking();
                    break;
                // Every other state stops blinking and resets to the state color, which also
                // clears any leftover blink color.
                default:
                    blinker.EnsureNotBlinking();
                    CurrentColor = DefaultColor;
                    break;
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Passes the bar's world position; the popup ignores this while it is showing an
            // alert.
            timeline.TrainPopup.Display(scheduledTrain, Rectangle.position);
        }

        public Color CurrentColor { get => image.color; set => image.color = value; }

        public Color DefaultColor
        {
            get
            {
                switch (displayState)
                {
                    case DisplayState.TOBE_ENTERING:
                    case DisplayState.WAITING_TO_ENTER:
                        return colors.TrainToBeEnteringColor;
                    case DisplayState.LEFT:
                    case DisplayState.TOBE_PRESENT:
                        return colors.TrainAbsentColor;
                    case DisplayState.PRESENT:
                        return colors.TrainPresentColor;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Only the waiting-to-enter state has an alternative color, and Update starts blinking
        /// only in that state.
        /// </summary>
        public Color AlternativeColor
        {
            get
            {
                switch (displayState)
                {
                    case DisplayState.WAITING_TO_ENTER:
                        return colors.TrainWaitingToEnterColor;
                    default:
                        throw new NotImplementedException("Blinking in DisplayState." + displayState);
                }
            }
        }
    }
}
