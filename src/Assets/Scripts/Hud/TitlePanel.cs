/*
 * Sets the text of the title panel's label.
 */
using TMPro;
using UnityEngine;

namespace Game.Hud
{
    public class TitlePanel : MonoBehaviour
    {
        public TextMeshProUGUI Text;

        public void SetText(string text)
        {
            Text.text = text;
        }
    }
}
