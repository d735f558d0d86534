/*
 * One row in a HUD list of stops, showing a station name with its track, a time text and a
 * separator; clicking the row opens its station in the detail panel. SetDestination has two
 * overloads: one for scheduled stops, which shows exact times and can underline the stop relevant
 * to a given train, and one for contract visits, which shows how long the train stops.
 */
using System;
using Game.Railroad;
using Game.Schedule;
using Game.Train;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Hud
{
    public class Destination : MonoBehaviour
    {
        public TextMeshProUGUI Dest;
        public TextMeshProUGUI Time;
        public Transform Separator;
        public Button ClickButton;
        private Station station;

        void Awake()
        {
        }

        /// <summary>
        /// Destroys the time text, so Time must not be used on this row afterwards; station stays
        /// unset, so clicks do nothing.
        /// </summary>
        public void SetCustomDestination(string text)
        {
            Dest.text = text;
            Destroy(Time.gameObject);
            Destroy(Time);

            Separator.gameObject.SetActive(true);
        }

        /// <summary>
        /// highlight is true in three cases: the train has departed its last station and this is
        /// its next stop; it has not departed and this is its last scheduled station; or it has not
        /// departed, has no last scheduled station, and this is its next stop. The method returns
        /// this flag to the caller.
        /// </summary>
        public bool SetDestination(StationVisit stop, Train.Train train = null)
        {
            station = stop.Station;
            bool highlight = false;
            if (train != null)
            {
                var departed = train.LastStation != null && train.LastStation.Departed;
                var nextStation = train.NextStation();
                var lastStationBySchedule = train.LastStationBySchedule();
                highlight = departed && nextStation != null && nextStation == stop
                            || !departed && lastStationBySchedule != null && lastStationBySchedule == stop
                            || !departed && lastStationBySchedule == null && nextStation != null &&
                            nextStation == stop;
            }

            // Shows "any" when the stop has no fixed track, otherwise the station track number, as
            // in "Name (2)".
            Dest.text = string.Format("{0} ({1})", stop.Station.Name,
                (stop.Track == null ? "any" : stop.Track.StationNumber.ToString()));
            if (highlight)
            {
                Dest.text = string.Format("<u><b>{0}</b></u>", Dest.text);
            }

            // A non-stop visit shows only its passing time; otherwise the row shows the
            // arrival-to-departure range.
            if (stop.NonStop)
            {
                Time.text = string.Format("<i>passing</i> {0:HH\\:mm}", new DateTime(stop.From.Ticks));
            }
            else
            {
                Time.text = String.Format("{0:HH\\:mm} - {1:HH\\:mm}", new DateTime(stop.From.Ticks),
                    new DateTime(stop.To.Ticks));
            }

            if (highlight)
            {
                Time.text = string.Format("<u><b>{0}</b></u>", Time.text);
            }

            Separator.gameObject.SetActive(true);
            return highlight;
        }

        public void SetDestination(Contract.ContractedStationVisit visit)
        {
            station = visit.Station;
            Dest.text = visit.Station.Name;
            if (visit.NonStop)
            {
                Time.text = "<i>passing</i>";
            }
            else if (visit.Duration < TimeSpan.FromHours(2))
            {
                Time.text = string.Format("stops for {0} min", visit.Duration.TotalMinutes);
            }
            else
            {
                Time.text = string.Format("stops for {0} h {1} min", (int) visit.Duration.TotalHours, visit.Duration.Minutes);
            }

            Separator.gameObject.SetActive(true);
        }

        public void DisableClick()
        {
            ClickButton.enabled = false;
            ClickButton.interactable = false;
        }

        [UsedImplicitly]
        public void DestinationClicked()
        {
            // Rows without a station ignore clicks; station is set only by the SetDestination
            // overloads.
            if (station == null)
            {
                return;
            }

            GameController.Current.DetailPanel.ShowStation(station);
        }
    }
}
