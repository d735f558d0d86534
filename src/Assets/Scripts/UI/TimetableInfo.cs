using TMPro;
using UnityEngine;

namespace UI
{
    /// <summary> Shows how many trains of the timetable are left to dispatch. </summary>
    public class TimetableInfo : MonoBehaviour
    {
        public TextMeshProUGUI Text;

        public void SetRemainingTrains(int remainingTrains)
        {
            // Replaces the whole text, e.g. 3 gives "Trains: 3".
            Text.text = $"Trains: {remainingTrains}";
        }
    }
}
