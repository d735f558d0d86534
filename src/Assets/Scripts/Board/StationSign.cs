/*
 * A station name label that blinks while its station has waiting trains. It implements Colorable
 * so that the Blinker it adds to itself in Awake can read and set the text color. InitStationSign
 * must bind a station before Update does anything, and clicks are passed to the input controller
 * together with that station.
 */
using System.Linq;
using Game.Railroad;
using Game.Schedule;
using JetBrains.Annotations;
using TMPro;
using UIElements;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Board
{
    public class StationSign : MonoBehaviour, Colorable
    {
        private TextMeshProUGUI textMesh;
        private Colors colors;
        private Blinker blinker;
        private Station station;

        public void InitStationSign(Station station)
        {
            this.station = station;
        }

        public void Awake()
        {
            textMesh = GetComponentInChildren<TextMeshProUGUI>();
            colors = GameController.Current.Colors;
            blinker = gameObject.AddComponent<Blinker>();
            blinker.Colorable = this;
        }

        private void Update()
        {
            if (station == null) return;
            // Waiting trains are polled every frame rather than reported to the sign.
            if (station.WaitingTrains.Any())
                blinker.EnsureBlinking();
            else
                blinker.EnsureNotBlinking();
        }

        public void SetName(string stationName)
        {
            if (textMesh != null)
                textMesh.text = stationName;
        }

        private bool signEnabled;

        public bool SignEnabled
        {
            get { return signEnabled; }
            set
            {
                signEnabled = value;
                // Setting SignEnabled repaints the text at once in the matching default color.
                // This uses textMesh without a null check, so Awake must have run first.
                textMesh.color = DefaultColor;
            }
        }

        public Color DefaultColor
        {
            get { return signEnabled ? colors.DefaultColor : colors.NonActiveColor; }
        }

        public Color CurrentColor
        {
            get { return textMesh.color; }
            set { textMesh.color = value; }
        }

        public Color AlternativeColor
        {
            get { return colors.HighlightedColor; }
        }

        public void Clear()
        {
            // Only the text component is destroyed; the sign's GameObject stays.
            Destroy(textMesh);
        }

        /// <summary>
        /// Marked as used because nothing in code calls it, so the UI event wiring invokes it.
        /// </summary>
        [UsedImplicitly]
        public void StationSignClicked()
        {
            GameController.Current.InputController.StationSignClicked(station);
        }
    }
}
