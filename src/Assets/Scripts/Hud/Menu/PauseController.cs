/*
 * Opens and closes the pause menu, pausing the TimeController while the menu is open and restoring
 * the earlier paused state on close. Save and load both go through GameController under one fixed
 * save name. Opening the menu and every save attempt refresh the Load button and the status text,
 * so Load can be clicked only while a save exists.
 */
using System;
using Game.Time;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Hud.Menu
{
    /// <summary> The pause menu (Esc): it stops the clock, and the player resumes, saves or loads the game there. </summary>
    public class PauseController : MonoBehaviour
    {
        private const string SaveName = "savedGame";

        public GameController GameController;
        public TimeController TimeController;
        public GameObject PauseMenu;
        public Button LoadButton;
        public TextMeshProUGUI SaveInfo;

        /// <summary>
        /// Paused state captured when the menu opens; closing resumes time only if it was running
        /// then, so a game already paused before the menu opened stays paused afterwards.
        /// </summary>
        private bool timeWasPaused;

        public void TogglePauseMenu()
        {
            if (PauseMenu.activeSelf)
            {
                ClosePauseMenu();
            }
            else
            {
                timeWasPaused = TimeController.Paused;
                TimeController.PauseTime();
                UpdateSaveInfo();
                PauseMenu.SetActive(true);
            }
        }

        [UsedImplicitly]
        public void ResumeClicked()
        {
            ClosePauseMenu();
        }

        [UsedImplicitly]
        public void SaveClicked()
        {
            try
            {
                GameController.Save(SaveName);
                UpdateSaveInfo();
            }
            catch (NotSupportedException e)
            {
                UpdateSaveInfo();
                // The error message is put in front of the refreshed status, so the player sees
                // both the failure and whether an older save still exists.
                SaveInfo.text = e.Message + "\n" + SaveInfo.text;
            }
        }

        [UsedImplicitly]
        public void LoadClicked()
        {
            // Loading also closes the menu, which resumes time if it was running when the menu
            // opened.
            GameController.Load(SaveName);
            ClosePauseMenu();
        }

        private void ClosePauseMenu()
        {
            PauseMenu.SetActive(false);
            if (!timeWasPaused)
            {
                TimeController.ResumeTime();
            }
        }

        private void UpdateSaveInfo()
        {
            var saveExists = GameController.SaveGameExist(SaveName);
            LoadButton.interactable = saveExists;
            SaveInfo.text = saveExists
                ? $"Saved {GameController.GetSaveGameTime(SaveName):g}"
                : "No saved game";
        }
    }
}
