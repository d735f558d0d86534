using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Game.Hud
{
    /// <summary> The score box: the score text, and the score messages that the message panel displays one by one. </summary>
    public class ScoreInfo : MonoBehaviour
    {
        public TextMeshProUGUI ScoreText;
        public ScoreMessagePanel ScoreMessagePanel;

        private readonly List<string> messages = new List<string>();

        /// <summary>
        /// Example: messages "a" and "b" give "a\nb", and no messages give an empty string.
        /// </summary>
        public string Text
        {
            set { ScoreText.text = value; }
        }

        /// <summary> Overview of the added messages. </summary>
        public string Resume => string.Join("\n", messages);

        public void Enable()
        {
            gameObject.SetActive(true);
        }

        public void Disable()
        {
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Clears both the recorded list and the panel's queue.
        /// </summary>
        public void ClearMessages()
        {
            messages.Clear();
            ScoreMessagePanel.ClearMessages();
        }

        /// <summary>
        /// Only this method records the message for Resume; DisplayMessage only queues it for
        /// display.
        /// </summary>
        public void DisplayAndAddMessage(Train.Train train, string message)
        {
            messages.Add(message);
            DisplayMessage(train, message);
        }

        public void DisplayMessage(Train.Train train, string message)
        {
            ScoreMessagePanel.EnqueueMessage(train, message);
        }
    }
}
