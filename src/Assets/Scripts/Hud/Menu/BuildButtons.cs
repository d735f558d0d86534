/*
 * A toolbar for the build tools: each button sets the GameGrid build type and marks itself as the
 * active tool. Every click first runs EnableAll to reset all buttons, then Select disables and
 * tints only the clicked one, so at most one button looks active. Research gates the automatic and
 * shunting semaphore buttons, and these are checked again on each ResearchComplete event.
 */
using Game.Board;
using Game.Board.Build;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace Game.Hud.Menu
{
    public class BuildButtons : MonoBehaviour
    {
        [FormerlySerializedAs("GameGrid")] public GameGrid GameGrid;
        [FormerlySerializedAs("Colors")] public Colors Colors;

        [FormerlySerializedAs("BuildTrackButton")]
        public Button BuildTrackButton;

        [FormerlySerializedAs("BuildManualSemaphoreButton")]
        public Button BuildManualSemaphoreButton;

        [FormerlySerializedAs("BuildAutoSemaphoreButton")]
        public Button BuildAutoSemaphoreButton;

        [FormerlySerializedAs("BuildShuntingSemaphoreButton")]
        public Button BuildShuntingSemaphoreButton;

        [FormerlySerializedAs("BuldozeButton")]
        public Button BuldozeButton;

        public ResearchController ResearchController;

        private void Awake()
        {
            EnableAll();

            EventManager.StartListening("ResearchComplete", ResearchCompleted);
        }

        private void ResearchCompleted(object[] args)
        {
            EnableAll();
        }

        [UsedImplicitly]
        public void BuildTrack()
        {
            GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);

            EnableAll();
            Select(BuildTrackButton);
        }

        [UsedImplicitly]
        public void BuildManualSemaphore()
        {
            GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.ManualSemaphore);

            EnableAll();
            Select(BuildManualSemaphoreButton);
        }

        [UsedImplicitly]
        public void BuildAutoSemaphore()
        {
            GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.AutoSemaphore);

            EnableAll();
            Select(BuildAutoSemaphoreButton);
        }

        [UsedImplicitly]
        public void BuildShuntingSemaphore()
        {
            GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.ShuntingSemaphore);

            EnableAll();
            Select(BuildShuntingSemaphoreButton);
        }

        [UsedImplicitly]
        public void Buldoze()
        {
            GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);

            EnableAll();
            Select(BuldozeButton);
        }

        /// <summary>
        /// enabled turns the Button component on or off and marks the active tool, while
        /// interactable follows research, so the two gated buttons stay non-interactable until
        /// their research is done. Each call also clears any highlight.
        /// </summary>
        private void EnableAll()
        {
            BuildTrackButton.enabled = true;
            BuildManualSemaphoreButton.enabled = true;
            BuildAutoSemaphoreButton.interactable = ResearchController.HasResearched(ResearchController.Research.AutomaticRouting);
            BuildAutoSemaphoreButton.enabled = true;
            BuildShuntingSemaphoreButton.interactable = ResearchController.HasResearched(ResearchController.Research.Shunting);
            BuildShuntingSemaphoreButton.enabled = true;
            BuldozeButton.enabled = true;

            BuildTrackButton.image.color = Color.white;
            BuildManualSemaphoreButton.image.color = Color.white;
            BuildShuntingSemaphoreButton.image.color = Color.white;
            BuildAutoSemaphoreButton.image.color = Color.white;
            BuldozeButton.image.color = Color.white;
        }

        private void Select(Button button)
        {
            // Disabling the Button component stops it from reacting to clicks while it is the
            // active tool.
            button.enabled = false;
            button.image.color = Colors.HighlightedColor;
        }
    }
}
