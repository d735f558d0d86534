/*
 * Shows a small popup with a scheduled train's reporting number at a given screen position, opened
 * on hover through Display or forced through DisplayAlert. The alert flag makes the popup sticky:
 * while it is set, Display and pointer exit are ignored. Only ClearAlert restores the tint
 * captured in Awake and hides the popup. Update rewrites the reporting number whenever the shown
 * train changes.
 */
using Game.Railroad;
using Game.Schedule;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Game.Hud.StationInfo
{
    public class TrainPopup : MonoBehaviour, IPointerExitHandler
    {
        public StationInfo StationInfo;
        public Board.Colors Colors;
        public TextMeshProUGUI TrainReportingNumber;
        public Image Image;

        private Station Station => StationInfo.Station;

        private ScheduledTrain train;
        private ScheduledTrain lastTrain;
        private bool alert;
        /// <summary>
        /// Captured in Awake so ClearAlert can undo the alert tint.
        /// </summary>
        private Color originalColor;

        private void Awake()
        {
            originalColor = Image.color;
        }

        public void Display(ScheduledTrain scheduledTrain, Vector2 position)
        {
            if (alert)
            {
                return;
            }

            UpdateInfo(scheduledTrain, position);
        }

        public void DisplayAlert(ScheduledTrain badlyDelayedTrain, Vector2 position)
        {
            alert = true;
            UpdateInfo(badlyDelayedTrain, position);
            // The tint is set after UpdateInfo, so the popup is already active and positioned when
            // it turns alert-colored.
            Image.color = Colors.TrainWaitingToEnterColor;
        }

        private void UpdateInfo(ScheduledTrain scheduledTrain, Vector2 position)
        {
            gameObject.SetActive(true);
            train = scheduledTrain;
            TrainReportingNumber.text = scheduledTrain.ReportingNumber;
            transform.position = position;
        }

        public void ClearAlert()
        {
            var wasAlert = alert;
            alert = false;
            Image.color = originalColor;

            // A popup opened by plain hover stays visible here; only a popup that was alerting is
            // hidden.
            if (wasAlert)
            {
                gameObject.SetActive(false);
            }
        }

        private void Update()
        {
            if (Station == null)
            {
                return;
            }
            // Comparing with lastTrain keeps the text from being reassigned every frame for the
            // same train.
            if (train == null || train.Equals(lastTrain))
            {
                return;
            }
            lastTrain = train;
            TrainReportingNumber.text = train.ReportingNumber;
        }

        [UsedImplicitly]
        public void TrainClicked()
        {
            // Sends the train last set by Display or DisplayAlert, which is null if neither has
            // run yet.
            GameController.Current.InputController.ScheduledTrainClicked(train);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (alert)
            {
                return;
            }

            gameObject.SetActive(false);
        }
    }
}
