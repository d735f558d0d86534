/*
 * Runs a score that only goes down during a session: one point drops for every 30 seconds of play,
 * and points are taken for late arrivals, wrong platforms and trains removed before their next
 * stop. InitScore sets the starting score and time baseline, and Enable subscribes to the train
 * events. A caller feeds the clock through UpdateRealTime and asks IsGameOver. While scoring is
 * disabled all handlers and time updates do nothing. Each deduction goes through Minus, which
 * never lets the score go below zero, and is then reported through ScoreInfo.
 */
using System;
using System.Linq;
using Game.Hud;
using Game.Schedule;
using Game.Train;
using UnityEngine;

namespace Game.Score
{
    public class DecreasingScore : MonoBehaviour
    {
        /// <summary>
        /// Used both as the time divisor in UpdateRealTime and as the flat penalty for a train
        /// removed early.
        /// </summary>
        private const int SecondsForPoint = 30;
        public ScoreInfo ScoreInfo;
        
        /// <summary>
        /// Running total of points lost to time, shown in Resume.
        /// </summary>
        private int penalizationFromTime;
        private int lastTimeInSeconds;

        private bool scoringEnabled;

        public string Resume => "Score overview:\n" +
                                ScoreInfo.Resume +
                                $"\nTime: -{penalizationFromTime}\n";
        
        public int Score { get; private set; }

        /// <summary>
        /// Sets the time baseline that UpdateRealTime measures from, so call it before time updates
        /// begin.
        /// </summary>
        public void InitScore(int score, int initialTime)
        {
            Score = score;
            ScoreInfo.ClearMessages();
            lastTimeInSeconds = initialTime;
            UpdateText();
        }
        
        public void Enable()
        {
            scoringEnabled = true;
            ScoreInfo.Enable();
            
            // Event names must match the ones used by the code that raises them; Disable removes
            // the same pair of handlers.
            EventManager.StartListening("trainStopped", TrainStopped);
            EventManager.StartListening("trainDisposed", TrainDisposed);
        }

        public void Disable()
        {
            scoringEnabled = false;
            ScoreInfo.Disable();

            EventManager.StopListening("trainStopped", TrainStopped);
            EventManager.StopListening("trainDisposed", TrainDisposed);
        }

        private void TrainDisposed(object[] args)
        {
            var train = (Train.Train) args[0];

            if (!scoringEnabled)
            {
                return;
            }
            
            if (train.Schedule.IsPrototype)
            {
                return;
            }

            // A train that still has a next station was removed before serving it, which costs 30
            // points.
            if (train.NextStation() != null)
            {
                var score = SecondsForPoint;
                NewMessage(train, $"{train.Schedule.ReportingNumber}: -{score} for missing {train.NextStation().Station.Name}");
                Minus(score);
                UpdateText();
            }
        }

        private void UpdateText()
        {
            ScoreInfo.Text = $"Score: {Score}";
        }

        public void TrainStopped(object[] args)
        {
            var train = (Train.Train) args[0];

            if (!scoringEnabled)
            {
                return;
            }
            
            if (train.Schedule.IsPrototype)
            {
                return;
            }

            // The scheduled visit to compare against; the actual visit comes from
            // train.LastStation.
            var scheduledStop = train.LastStationBySchedule();
            if (scheduledStop == null)
            {
                // It is not on any schedule visit if not in station bounds
                return;
            }

            UpdateScore(train, train.LastStation, scheduledStop);
        }

        private void UpdateScore(Train.Train train, StationVisit actualStop, StationVisit scheduledStop)
        {
            var delayPenalty = ComputeDelayPenalty(train, actualStop, scheduledStop);
            if (delayPenalty > 0)
            {
                NewMessage(train, $"{train.Schedule.ReportingNumber}: -{delayPenalty} for delay in {actualStop.Station.Name}");
                // Marks the train as not fully on time, which the deduction alone does not record.
                train.AllVisitsOnTime = false;
            }
                
            var badPlatformPenalty = ComputeBadPlatformPenalty(train, actualStop, scheduledStop);
            if (badPlatformPenalty > 0)
            {
                NewMessage(train, $"{train.Schedule.ReportingNumber}: -{badPlatformPenalty} for bad platform in {actualStop.Station.Name}");
            }

            // Both penalties are added and deducted at once, so the text is updated only when
            // something was lost.
            var score = delayPenalty + badPlatformPenalty;
            if (score > 0)
            {
                Minus(score);
                UpdateText();
            }
        }

        private void NewMessage(Train.Train train, string message)
        {
            ScoreInfo.DisplayAndAddMessage(train, message);
        }

        private void Minus(int subtrahend)
        {
            // Clamps at zero: a score of 3 minus 5 becomes 0, not -2.
            Score = Math.Max(0, Score - subtrahend);
        }
        
        private static int ComputeBadPlatformPenalty(Train.Train train, StationVisit actualStop, StationVisit scheduledStop)
        {
            if (actualStop.Track.Equals(scheduledStop.Track))
            {
                return 0;
            }

            // A wrong track costs nothing for a pass-through or terminus visit.
            if (scheduledStop.NonStop || scheduledStop.Terminus)
            {
                return 0;
            }
            
            Debug.Log("Bad platform for train " + train.Schedule.ReportingNumber);
            return 1;
        }
        
        private static int ComputeDelayPenalty(Train.Train train, StationVisit actualStop, StationVisit scheduledStop)
        {
            // The cast happens before the division, so lateness counts in whole minutes rounded
            // toward zero: 150 s late gives 2, 59 s gives 0.
            var realDelta = (int) actualStop.From.Subtract(scheduledStop.From).TotalSeconds / 60;

            Debug.Log("Difference in minutes for train " + train.Schedule.ReportingNumber + " [" +
                      actualStop.Station.Name + "]:" + realDelta);
            // Early arrivals give a negative difference and are clamped to no penalty.
            var delayInMinutes = realDelta <= 0 ? 0 : realDelta;
            return delayInMinutes;
        }

        public void UpdateRealTime(int timeInSeconds)
        {
            if (!scoringEnabled)
            {
                return;
            }

            // Whole 30-second steps since the baseline: going from 0 to 45 s gives 1.
            var timeDiff = ((timeInSeconds - lastTimeInSeconds) / SecondsForPoint);
            if (timeDiff > 0)
            {
                penalizationFromTime += timeDiff;
                
                Minus(timeDiff);
                UpdateText();
                
                // The baseline moves to the current time, so the 15 spare seconds of that example
                // are not carried over and the next point drops at 75 s.
                lastTimeInSeconds = timeInSeconds;
                
                ScoreInfo.DisplayMessage(null, $"-{timeDiff} for time played");
            }
        }

        public bool IsGameOver()
        {
            // Stays false while scoring is disabled, even at zero points.
            return scoringEnabled && Score <= 0;
        }
    }
}
