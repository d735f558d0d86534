/*
 * Switches a button between a selecting look and a selected look: setting Selecting recolors the
 * button image, swaps the label text, and starts or stops the blinker. Awake has to run before
 * Selecting is set. It pulls the shared colors from the current game controller and gives the
 * blinker a colorable that wraps the label, so blinking changes the label's text color.
 */
using Game.Board;
using Game.Hud;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UIElements;

namespace Game.Automation
{
    public class SelectObject : MonoBehaviour
    {
        public TextMeshProUGUI Name;
        public Button Button;
        public Blinker Blinker;
        public Colors Colors;
        public string SelectingText = "Select";
        /// <summary>
        /// Defaults to empty, so clearing Selecting blanks the label unless this is set.
        /// </summary>
        public string SelectedText = string.Empty;

        private bool selecting;

        public bool Selecting
        {
            get { return this.selecting; }
            set
            {
                this.selecting = value;
                if (this.selecting)
                {
                    this.Button.image.color = this.Colors.HighlightedColor;
                    this.Name.text = this.SelectingText;
                    this.EnsureBlinking();
                }
                else
                {
                    this.Button.image.color = Color.white;
                    this.Name.text = this.SelectedText;
                    this.EnsureNotBlinking();
                }
            }
        }

        private void Awake()
        {
            // Replaces any Colors assigned in the inspector.
            this.Colors = GameController.Current.Colors;
            this.Blinker.Colorable = new ColorableText(this.Name, this.Colors);
        }

        private void EnsureBlinking()
        {
            this.Blinker.EnsureBlinking();
        }

        private void EnsureNotBlinking()
        {
            this.Blinker.EnsureNotBlinking();
        }
    }
}
