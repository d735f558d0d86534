using UnityEngine;

namespace UIElements
{
    /// <summary> Alternates the colour of a <see cref="Colorable"/> between its default and alternative colour while blinking. </summary>
    public class Blinker : MonoBehaviour
    {
        private const float Period = 1f;

        private bool blinking;
        private float blinkingStarted;

        public Colorable Colorable { get; set; }

        public void EnsureBlinking()
        {
            // Repeated calls do not restart the cycle.
            if (blinking)
            {
                return;
            }

            blinking = true;
            // Uses real time, so blinking goes on even when the game's time scale is zero.
            blinkingStarted = Time.realtimeSinceStartup;
        }

        public void EnsureNotBlinking()
        {
            if (!blinking)
            {
                return;
            }

            blinking = false;
            Colorable.CurrentColor = Colorable.DefaultColor;
        }

        // After the Updates, so that the owner may stop blinking before its alternative colour is read
        private void LateUpdate()
        {
            if (!blinking)
            {
                return;
            }

            // The alternative colour shows first. E.g. 1.3 s after the start the phase is 0.3,
            // below 0.5, so the alternative colour is shown.
            var phase = (Time.realtimeSinceStartup - blinkingStarted) % Period;
            Colorable.CurrentColor = phase < Period / 2 ? Colorable.AlternativeColor : Colorable.DefaultColor;
        }
    }
}
