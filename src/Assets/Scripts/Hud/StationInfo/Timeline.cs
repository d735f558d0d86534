/*
 * Draws a scrolling timeline for one station: a row per platform, time labels every ten minutes, a
 * marker for the current time and one TrainVisit per scheduled visit near now. Setting Station
 * rebuilds the rows and forces a refresh. Update refreshes at most once per second of
 * TimeController time, in the order alert, labels, trains. UpdateLabels sets minTime, which
 * XPosition measures from. displayedVisits is compared against the timetable on each refresh, so
 * existing TrainVisit objects are kept, stale ones destroyed and new ones created under their
 * platform row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using Game.Schedule;
using Game.Time;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Serialization;

namespace Game.Hud.StationInfo
{
    public class Timeline : MonoBehaviour
    {
        public TimeController TimeController;
        public Timetable Timetable;

        public TimelinePlatform TimelinePlatformPrefab;
        public GameObject PlatformsHolder;
        public TrainVisit TrainVisitPrefab;

        public RectTransform CurrentTimeLine;
        public List<TextMeshProUGUI> TimeLabels;
        public List<RectTransform> TimeLabelLines;
        public TrainPopup TrainPopup;

        public ScheduledTrain MostImportantDisplayedTrain;

        /// <summary>
        /// X offset of minTime. Labels at or beyond the max are hidden, so the visible 700 px span
        /// covers 30 minutes at TimeToDistance's scale.
        /// </summary>
        private const float TimeLabelMinPosition = 45f;
        private const float TimeLabelMaxPosition = 745f;

        /// <summary>
        /// Keyed by visit, so one train stopping twice gets two TrainVisit objects.
        /// </summary>
        private readonly Dictionary<StationVisit, TrainVisit> displayedVisits = new Dictionary<StationVisit, TrainVisit>();
        /// <summary>
        /// Static but assigned in Awake, so they are zero until some Timeline has awoken.
        /// </summary>
        private static TimeSpan oneMinute;
        private static TimeSpan tenMinutes;
        private Station station;

        private TimeSpan minTime;
        private TimeSpan nextUpdate;

        private Dictionary<int, TimelinePlatform> platforms;

        public Station Station
        {
            get { return station; }
            set
            {
                // Reassigning the same station keeps the existing rows and visits.
                if (value == station)
                {
                    return;
                }

                station = value;
                RecreatePlatforms();
                MostImportantDisplayedTrain = null;
                // A zero nextUpdate makes the next Update refresh at once.
                nextUpdate = TimeSpan.Zero;
            }
        }

        private void Awake()
        {
            oneMinute = TimeSpan.FromMinutes(1);
            tenMinutes = TimeSpan.FromMinutes(10);
        }

        public void Update()
        {
            if (Station == null)
            {
                return;
            }

            if (TimeController.CurrentTime < nextUpdate)
            {
                return;
            }

            nextUpdate = TimeController.CurrentTime.Add(TimeSpan.FromSeconds(1));

            UpdateBadlyDelayed();
            UpdateLabels();
            UpdateTrains();
        }

        private void UpdateBadlyDelayed()
        {
            // Picks the waiting train with the earliest PrepareTime among those prepared more than
            // ten minutes ago. The alert is shown 40 units below this object.
            var badlyDelayedTrain = 
                Station.WaitingTrains
                    .Where(train => train.PrepareTime < TimeController.CurrentTime - TimeSpan.FromMinutes(10))
                    .OrderBy(train => train.PrepareTime)
                    .FirstOrDefault();

            if (badlyDelayedTrain != null)
            {
                TrainPopup.DisplayAlert(badlyDelayedTrain, gameObject.transform.position - new Vector3(0, 40));
            }
            else
            {
                TrainPopup.ClearAlert();
            }
        }

        private void RecreatePlatforms()
        {
            if (platforms == null)
            {
                // first time init does not need to detroy these
            }
            else
            {
                // Existing rows are destroyed, which also destroys the TrainVisit children
                // parented to their PlatformLine.
                platforms.Values.ForEach(platform => Destroy(platform.gameObject));
            }

            displayedVisits.Clear();
            // Rows are ordered by the y of each track's first grid point, highest first, and keyed
            // by track number for lookup in UpdateTrains.
            platforms = Station.Tracks
                .OrderByDescending(pair => pair.Value.BoardTrack.GridTrackPoints[0].y)
                .Select(pair =>
                {
                    var trackNumber = pair.Key;
                    var track = pair.Value;

                    var platform = Instantiate(TimelinePlatformPrefab, PlatformsHolder.transform, false);
                    platform.Init(trackNumber, track.Active);

                    return new KeyValuePair<int, TimelinePlatform>(trackNumber, platform);
                })
                .ToDictionary(pair => pair.Key, pair => pair.Value);

            // The current-time marker spans all rows at 25 units each.
            CurrentTimeLine.sizeDelta =
                new Vector2(CurrentTimeLine.sizeDelta.x, platforms.Count * 25);

            UpdateTrains();
        }

        private void UpdateLabels()
        {
            minTime = TimeController.CurrentTime.Subtract(tenMinutes);
            CurrentTimeLine.anchoredPosition = new Vector3(
                XPosition(TimeController.CurrentTime) + TimeLabelMinPosition,
                -25f
            );

            // Rounds up to the next ten-minute mark. For example, 12:47:30 plus 3 minutes is
            // 12:50:30, and seconds are then dropped to 12:50. An exact mark such as 12:40
            // advances to 12:50.
            var label = minTime + TimeSpan.FromMinutes(10 - minTime.Minutes % 10);
            label = new TimeSpan(label.Days, label.Hours, label.Minutes, 0);

            for (int i = 0; i < 6; i++)
            {
                // The tens digit of the minute, 0 to 5, picks the label. Six consecutive
                // ten-minute steps hit each index once, so both lists need six entries.
                var labelMinute = label.Minutes / 10;
                var xpos = XPosition(label) + TimeLabelMinPosition;

                var text = TimeLabels[labelMinute];
                var line = TimeLabelLines[labelMinute];
                text.text = $@"{new DateTime(label.Ticks):HH\:mm}";
                text.rectTransform.anchoredPosition = new Vector3(xpos, 0);
                line.anchoredPosition = new Vector3(xpos, 0);

                // Labels past the right edge are hidden rather than drawn over the frame.
                text.gameObject.SetActive(xpos < TimeLabelMaxPosition);
                line.gameObject.SetActive(xpos < TimeLabelMaxPosition);

                label = label.Add(tenMinutes);
            }
        }

        private void UpdateTrains()
        {
            // Covers 11 minutes back and 21 ahead, one minute wider on each side than the visible
            // -10 to +20 span, so visits are built before they scroll into view.
            var displayedFrom = TimeController.CurrentTime - tenMinutes - oneMinute;
            var displayedTo = TimeController.CurrentTime + tenMinutes + tenMinutes + oneMinute;

            var trainsList = Timetable.ByStation(Station, displayedFrom, displayedTo);

            // A waiting train takes precedence. Otherwise the first timetable entry is used, or
            // null if none.
            MostImportantDisplayedTrain = Station.WaitingTrains.Any() ? Station.WaitingTrains.First() : trainsList.FirstOrDefault();

            var visits2Trains = new Dictionary<StationVisit, ScheduledTrain>();
            
            trainsList
                .ForEach(train => train.Visits
                    .Where(visit => visit.Station == Station)
                    .ForEach(visit => visits2Trains[visit] = train));

            // ToList copies the pairs first, because removing from the dictionary while
            // enumerating it would throw.
            displayedVisits
                .Where(pair => !visits2Trains.ContainsKey(pair.Key))
                .ToList()
                .ForEach(pair =>
                {
                    Destroy(pair.Value.gameObject);
                    displayedVisits.Remove(pair.Key);
                });

            visits2Trains
                .Where(visit => !displayedVisits.ContainsKey(visit.Key))
                .ForEach(visit =>
                {
                    // The visit's StationNumber must be a key built by RecreatePlatforms, or the
                    // indexer throws.
                    var platformLine = platforms[visit.Key.Track.StationNumber].PlatformLine;
                    var instance = Instantiate(TrainVisitPrefab, platformLine.transform, false).GetComponent<TrainVisit>();
                    instance.Init(this, visit.Value, visit.Key);
                    displayedVisits[visit.Key] = instance;
                });
        }

        public float XPosition(TimeSpan time)
        {
            // Valid only after UpdateLabels has set minTime for the current refresh.
            return TimeToDistance(time - minTime);
        }

        public static float TimeToDistance(TimeSpan time)
        {
            // 1400 units per hour. For example, 15 minutes is 0.25 × 1400 = 350.
            return (float) time.TotalHours * 2 * 700;
        }
    }
}
