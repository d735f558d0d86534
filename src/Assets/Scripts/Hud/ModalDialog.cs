/*
 * Shows one reusable dialog. Each ShowModalDialog call overwrites the title, the text, the button
 * labels and the stored actions, then activates the object. The shorter overloads give a single OK
 * button with an optional close action. A click on either button first hides the dialog and then
 * runs that button's stored action, so the action may open the dialog again with new content
 * without being hidden straight after.
 */
using System;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Hud
{
    /// <summary> A dialog with a title, a text and one or two buttons. A click hides it and runs that button's action. </summary>
    public class ModalDialog : MonoBehaviour
    {
        public TextMeshProUGUI Title;
        public TextMeshProUGUI Text;
        public Button Button1;
        public TextMeshProUGUI Button1Text;
        public Button Button2;
        public TextMeshProUGUI Button2Text;

        /// <summary>
        /// Either action may be null; the click handlers then only hide the dialog.
        /// </summary>
        private Action button1Action;
        private Action button2Action;

        public void ShowModalDialog(string title, string text)
        {
            ShowModalDialog(title, text, null);
        }

        public void ShowModalDialog(string title, string text, Action onClose)
        {
            ShowModalDialog(title, text, "OK", onClose, null, null, false);
        }

        public void ShowModalDialog(string title, string text, string button1Text, Action button1Action,
            string button2Text, Action button2Action, bool flag)
        {
            Title.text = title;
            Text.text = text;

            Button1Text.text = button1Text;
            this.button1Action = button1Action;

            // A null second label hides Button2; its label text and action are still stored but
            // cannot be clicked.
            Button2.gameObject.SetActive(button2Text != null);
            Button2Text.text = button2Text;
            this.button2Action = button2Action;

            gameObject.SetActive(true);
        }

        [UsedImplicitly]
        public void Button1Clicked()
        {
            Hide();
            button1Action?.Invoke();
        }

        [UsedImplicitly]
        public void Button2Clicked()
        {
            Hide();
            button2Action?.Invoke();
        }

        private void Hide()
        {
            gameObject.SetActive(false);
        }
    }
}
