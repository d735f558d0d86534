/*
 * Holds the palette as public Color fields on a MonoBehaviour, so the values written here are only
 * defaults that a component instance may override field by field. MainScene adds a single instance
 * to the Game Controller object and hands that same instance to GameController,
 * ResearchController, TrainInfo, TrainPopup, GameButtons, BuildButtons and BuyButtons, so they all
 * read one shared palette.
 */
using UnityEngine;

namespace Game.Board
{
    /// <summary> The palette of the board and the panels. White is the normal colour of a button or a panel. </summary>
    public class Colors : MonoBehaviour
    {
        // Board and routes
        public Color DefaultColor = new Color(0.8f, 0.8f, 0.8f);
        /// <summary>
        /// Every colour in this class uses the three-argument Color constructor, which sets alpha
        /// to 1, so all of them are opaque, unlike the translucent cell colours in GridColors.
        /// </summary>
        public Color HighlightedColor = new Color(1f, 0.85f, 0.2f);
        public Color NonActiveColor = new Color(0.3f, 0.3f, 0.3f);
        public Color PossibleBuildColor = new Color(0.4f, 0.6f, 1f);
        public Color PossibleColor = new Color(0.6f, 1f, 0.6f);
        public Color AllocatedColor = new Color(0.2f, 0.8f, 0.2f);
        public Color OccupiedColor = new Color(0.9f, 0.2f, 0.2f);
        public Color ShuntingColor = new Color(0.8f, 0.5f, 1f);
        public Color SemaphoreSelectedColor = new Color(1f, 0.6f, 0f);

        // Trains
        public Color LocomotiveColor = new Color(0.7f, 0.1f, 0.1f);
        public Color PassangerCarColor = new Color(0.2f, 0.4f, 0.8f);
        public Color CargoCarColor = new Color(0.5f, 0.35f, 0.2f);

        // Track speeds
        public Color Speed0Color = new Color(0.55f, 0.55f, 0.55f);
        public Color Speed1Color = new Color(0.3f, 0.7f, 1f);
        public Color Speed2Color = new Color(0.3f, 0.9f, 0.5f);
        public Color Speed3Color = new Color(1f, 0.5f, 0.3f);

        // Panels
        public Color PanelSelectedColor = new Color(0.75f, 0.85f, 1f);
        public Color PanelCompletedColor = new Color(0.6f, 0.9f, 0.6f);
        public Color PanelDisabledColor = new Color(0.5f, 0.5f, 0.5f);

        // Station timeline
        public Color TrainWaitingToEnterColor = new Color(1f, 0.3f, 0.3f);
        public Color TrainAbsentColor = new Color(0.6f, 0.6f, 0.6f);
        public Color TrainToBeEnteringColor = new Color(0.45f, 0.65f, 1f);
        public Color TrainPresentColor = new Color(0.25f, 0.75f, 0.25f);
    }
}
