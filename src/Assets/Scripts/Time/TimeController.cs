using System;
using UnityEngine;

namespace Game.Time
{
    /// <summary>
    /// The game clock. Game time runs at a chosen multiple of real time (normal, fast, faster) and stands still
    /// while paused; trains move by <see cref="TimeDelta"/> game seconds each frame.
    /// </summary>
    public class TimeController : MonoBehaviour
    {
        private const float NormalSpeed = 1;
        private const float FastSpeed = 5;
        private const float FasterSpeed = 20;

        private static readonly TimeSpan DayStart = new TimeSpan(8, 0, 0);

        private float speed = NormalSpeed;
        private bool paused;

        public TimeSpan CurrentTime { get; private set; } = DayStart;

        public bool Paused => paused;

        /// <summary> Game seconds that pass in this frame. </summary>
        public float TimeDelta => paused ? 0 : UnityEngine.Time.deltaTime * speed;

        private void Update()
        {
            CurrentTime += TimeSpan.FromSeconds(TimeDelta);
        }

        public void ResetTime()
        {
            CurrentTime = DayStart;
        }

        public void TimeNormal()
        {
            SetSpeed(NormalSpeed);
        }

        public void TimeFast()
        {
            SetSpeed(FastSpeed);
        }

        public void TimeFaster()
        {
            SetSpeed(FasterSpeed);
        }

        public void ToggleTimeZero()
        {
            paused = !paused;
        }

        public void PauseTime()
        {
            paused = true;
        }

        public void ResumeTime()
        {
            paused = false;
        }

        private void SetSpeed(float newSpeed)
        {
            speed = newSpeed;
            paused = false;
        }

        /// <summary> The given time moved by the offset, rounded up to a whole minute. </summary>
        public static TimeSpan CeilToNextMinute(TimeSpan time, TimeSpan offset)
        {
            return TimeSpan.FromMinutes(Math.Ceiling((time + offset).TotalMinutes));
        }

        [Serializable]
        public class SavedTimeController
        {
            private readonly TimeSpan currentTime;
            private readonly float speed;
            private readonly bool paused;

            public SavedTimeController(TimeController timeController)
            {
                currentTime = timeController.CurrentTime;
                speed = timeController.speed;
                paused = timeController.paused;
            }

            public void Load(TimeController timeController)
            {
                timeController.CurrentTime = currentTime;
                timeController.speed = speed;
                timeController.paused = paused;
            }
        }
    }
}
