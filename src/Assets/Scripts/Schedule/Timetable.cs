using System;
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using UnityEngine;

namespace Game.Schedule
{
    /// <summary>
    /// The scheduled trains of the level, in order of their preparation time. Each train is handed out once for
    /// preparation (spawning) when its time comes.
    /// </summary>
    public class Timetable : MonoBehaviour
    {
        private readonly List<ScheduledTrain> trains = new List<ScheduledTrain>();
        private readonly HashSet<ScheduledTrain> prepared = new HashSet<ScheduledTrain>();

        public void SetTrains(List<ScheduledTrain> scheduledTrains)
        {
            Clear();
            scheduledTrains.ForEach(AddTrain);
        }

        public void AddTrain(ScheduledTrain train)
        {
            GameController.ScheduledTrainRepository.AddTrain(train);
            int index = trains.FindLastIndex(other => other.PrepareTime <= train.PrepareTime) + 1;
            trains.Insert(index, train);
        }

        /// <summary> Trains to be prepared before the given time count as prepared, the later ones as not yet. </summary>
        public void RewindToTime(TimeSpan time)
        {
            prepared.Clear();
            trains.Where(train => train.PrepareTime < time).ForEach(train => prepared.Add(train));
        }

        /// <summary> The earliest train not prepared yet whose preparation time has come, or null. </summary>
        public ScheduledTrain NextToPrepare(TimeSpan now)
        {
            ScheduledTrain train = trains.FirstOrDefault(t => !prepared.Contains(t) && t.PrepareTime <= now);
            if (train != null)
            {
                prepared.Add(train);
            }

            return train;
        }

        public IEnumerable<ScheduledTrain> ByContract(Contract.Contract contract)
        {
            return trains.Where(train => Equals(train.Contract, contract));
        }

        public IEnumerable<ScheduledTrain> ByStation(Station station, TimeSpan from, TimeSpan to)
        {
            return trains.Where(train => train.Visits.Any(visit => visit.Matches(station, from, to)));
        }

        public void Clear()
        {
            trains.Clear();
            prepared.Clear();
        }

        [Serializable]
        public class SavedTimetable
        {
            private readonly List<ScheduledTrain.SavedScheduledTrainReference> trains;
            private readonly List<ScheduledTrain.SavedScheduledTrainReference> prepared;

            public SavedTimetable(Timetable timetable)
            {
                trains = timetable.trains.Select(train => new ScheduledTrain.SavedScheduledTrainReference(train)).ToList();
                prepared = timetable.prepared.Select(train => new ScheduledTrain.SavedScheduledTrainReference(train)).ToList();
            }

            public void Load(Timetable timetable)
            {
                timetable.Clear();
                timetable.trains.AddRange(trains.Select(train => train.Load()));
                prepared.ForEach(train => timetable.prepared.Add(train.Load()));
            }
        }
    }
}
