using UnityEngine;

namespace UIElements
{
    /// <summary> Something whose colour a <see cref="Blinker"/> alternates. </summary>
    public interface Colorable
    {
        Color CurrentColor { get; set; }
        /// <summary>
        /// Restored by Blinker when blinking stops.
        /// </summary>
        Color DefaultColor { get; }
        /// <summary>
        /// Shown during the first half of each blink period.
        /// </summary>
        Color AlternativeColor { get; }
    }
}
