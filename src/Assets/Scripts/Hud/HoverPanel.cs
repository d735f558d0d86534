/*
 * Shows a tooltip-style text panel near the mouse cursor, either after a one-second delay
 * (ShowMessage) or at once (ShowMessageImmediately). Both paths set the text, wait until the end
 * of the frame so the layout is computed, then place the panel beside the cursor and keep it
 * within the screen edges. The stored coroutine lets HideMessage cancel a delayed message that is
 * still waiting.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;

namespace Game.Hud
{
    public class HoverPanel : MonoBehaviour
    {
        [FormerlySerializedAs("Text")] public TextMeshProUGUI Text;
        [FormerlySerializedAs("Panel")] public GameObject Panel;
        [FormerlySerializedAs("Canvas")] public Canvas Canvas;

        /// <summary>
        /// The delayed coroutine started by ShowMessage; null when none is pending.
        /// </summary>
        private IEnumerator coroutine;

        private void Awake()
        {
            HideMessage();
        }

        public void ShowMessage(string message)
        {
            if (coroutine != null)
                HideMessage();

            coroutine = SetText(message);

            StartCoroutine(coroutine);
        }

        public void ShowMessageImmediately(string message)
        {
            if (coroutine != null)
                HideMessage();


            StartCoroutine(SetTextNow(message));
        }

        private IEnumerator SetText(string message)
        {
            yield return new WaitForSeconds(1f);
            yield return SetTextNow(message);
        }

        private IEnumerator SetTextNow(string message)
        {
            Panel.SetActive(true);
            Text.text = message;
            // Parks the panel off screen during the frame in which the new text is laid out.
            transform.position = new Vector3(-100, -100, 0);

            yield return new WaitForEndOfFrame();

            SetCorrectPosition();
        }

        private void SetCorrectPosition()
        {
            // Places the panel 50 left of and 20 below the cursor; a panel 300 wide at x 1700 on a
            // screen 1920 wide would overflow, so it moves to 1920 - 300 - 20 = 1600.
            transform.position = new Vector3(Input.mousePosition.x - 50, Input.mousePosition.y - 20, Input.mousePosition.z);

            if (transform.position.x < 0)
                transform.position = new Vector3(5, transform.position.y, transform.position.z);

            var panelWidth = ((RectTransform)transform).rect.width;
            if (transform.position.x + panelWidth > Screen.width)
                transform.position = new Vector3(
                    Screen.width - panelWidth - 20,
                    transform.position.y,
                    transform.position.z);
        }

        public void HideMessage()
        {
            if (coroutine != null)
                StopCoroutine(coroutine);

            coroutine = null;

            Panel.SetActive(false);
        }
    }
}
