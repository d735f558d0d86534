/*
 * Shows a platform's track number on the station timeline; inactive platforms get their line and
 * number recolored from the game-wide palette.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Hud.StationInfo
{
    public class TimelinePlatform : MonoBehaviour
    {
        public TextMeshProUGUI PlatformNumber;
        public RectTransform PlatformLine;

        public void Init(int trackNr, bool active)
        {
            PlatformNumber.text = trackNr.ToString();

            // Active platforms keep the colors set on the prefab.
            if (active)
            {
                return;
            }

            var image = PlatformLine.GetComponents<Component>().OfType<Image>().First();
            image.color = GameController.Current.Colors.DefaultColor;
            PlatformNumber.color = GameController.Current.Colors.PossibleBuildColor;
        }
    }
}
