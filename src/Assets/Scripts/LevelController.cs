/*
 * Loads a level resource into the board and wires it to the other controllers. LoadLevelFromFile
 * clears any previous level, parses the resource with LevelData and fills the grid. It calls
 * LoadLevelCore to reset time, build the board, stations and interlocking and choose the level
 * definition by name, then resets scoring, installs the definition's timetable, raises
 * LevelStarted and starts the definition. LoadNextLevel and RestartLevel raise completion or
 * failure events before reloading, the build-mode methods toggle input, camera and grid, and
 * SavedLevelController restores a level through LoadLevelCore.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using Game.Board;
using Game.Board.Build;
using Game.Contract;
using Game.Level;
using Game.Railroad;
using Game.Schedule;
using Game.Score;
using Game.Time;
using UnityEngine;
using Random = System.Random;

namespace Game
{
    public class LevelController : MonoBehaviour
    {
        /// <summary>
        /// Public fields are serialized by Unity and used without null checks.
        /// </summary>
        public GameBoard GameBoard;
        public GameBoardBuilder GameBoardBuilder;
        public GameController GameController;
        public TimeController TimeController;
        public TrainController TrainController;
        public GameGrid GameGrid;
        public Interlocking Interlocking;
        public DecreasingScore DecreasingScore;
        public CryptoCurrencyWallet Wallet;
        public Timetable Timetable;
        public InputControl.InputController InputController;
        public CameraController CameraController;

        /// <summary>
        /// Null until LoadLevelCore first meets a recognised name; LoadLevelFromFile uses it to
        /// decide whether to clear the old level and whether to run level setup.
        /// </summary>
        [CanBeNull] public LevelDefinition CurrentLevel { get; private set; }

        void Awake()
        {
        }

        // Use this for initialization
        void Start()
        {
            // Reads the static LevelConfiguration.CurrentLevel, which is "campaign" unless it was
            // changed before this runs.
            LoadLevelFromFile(LevelConfiguration.CurrentLevel);
        }

        public LevelInstance LoadLevelFromFile(string levelName)
        {
            // Clearing happens only when a definition is already set, that is from the second load
            // onward.
            if (CurrentLevel != null)
            {
                GameController.ClearBoard();
                GameController.BuyController.Clear();
            }

            var levelData = LevelData.LoadLevelResource(levelName);
            GameGrid.LoadLevel(levelData);

            LevelInstance level = LoadLevelCore(levelName, levelData);

            // This check runs after LoadLevelCore, so it sees the newly chosen definition; if no
            // name matched and nothing was loaded before, scoring, timetable and Start are all
            // skipped.
            if (CurrentLevel != null)
            {
                switch (CurrentLevel.ScoringModel)
                {
                    // Each scored model disables the other system and runs Disable then Enable on
                    // its own before initialising, which resets state left by a previous level.
                    // InitScore receives the fixed time truncated to whole seconds, so 12.7
                    // becomes 12.
                    case ScoringModel.DECREASING_SCORE:
                        Wallet.Disable();
                        DecreasingScore.Disable();
                        DecreasingScore.Enable();
                        DecreasingScore.InitScore(CurrentLevel.InitialScore, (int) UnityEngine.Time.fixedTime);
                        break;
                    case ScoringModel.ECONOMY:
                        DecreasingScore.Disable();
                        Wallet.Disable();
                        Wallet.Enable();
                        Wallet.InitWallet(CurrentLevel.InitialScore);
                        break;
                    // NONE and any other model turn both systems off without reading InitialScore,
                    // which throws for some definitions.
                    default:
                        DecreasingScore.Disable();
                        Wallet.Disable();
                        break;
                }

                // The timetable goes to both Timetable and the train history, then is rewound to
                // the current time, which LoadLevelCore has just reset.
                var timetable = CurrentLevel.CreateTimetable(level.Stations);
                this.Timetable.SetTrains(timetable);
                TrainController.InitTrainHistory(timetable);
                
                Timetable.RewindToTime(TimeController.CurrentTime);

                // LevelStarted is raised before the definition's Start, so its listeners run
                // first.
                EventManager.TriggerEvent("LevelStarted", CurrentLevel);
                CurrentLevel.Start();
            }

            return level;
        }

        /// <summary>
        /// Shared by LoadLevelFromFile and SavedLevelController.Load. It resets time, builds the
        /// board, stores the stations, builds the interlocking from all nodes now in the repository
        /// and resets the camera; scoring and timetable are left to the caller.
        /// </summary>
        private LevelInstance LoadLevelCore(string levelName, LevelData levelData)
        {
            TimeController.ResetTime();
            var level = GameBoardBuilder.LoadBoardForLevel(levelData);
            GameController.StationRepository.SetStations(level.Stations);
            
            new InterlockingBuilder().Build(Interlocking, GameController.NodeRepository.GetNodes());
            CameraController.ResetCamera();

            // Exact names pick a definition, and any other name ending in Test gets UnitTestLevel.
            // A name matching none of these leaves CurrentLevel unchanged.
            if (levelName == "tutorial1")
                CurrentLevel = new Tutorial1(GameController, this, this.Interlocking, GameController.NodeRepository, TimeController);
            else if (levelName == "tutorial2")
                CurrentLevel = new Tutorial2(GameController, Timetable, GameController.NodeRepository, TimeController, level.Stations);
            else if (levelName == "level1")
                CurrentLevel = new Level1(GameController);
            else if (levelName == "level2")
                CurrentLevel = new Level2(GameController);
            else if (levelName == "debug")
                CurrentLevel = new DebugLevel(GameController);
            else if (levelName == "campaign")
                CurrentLevel = new Campaign(GameController);
            else if (levelName == "prague")
                CurrentLevel = new PragueLevel(GameController);
            else if (levelName.EndsWith("Test"))
                CurrentLevel = new UnitTestLevel(GameController, levelName);

            return level;
        }

        public void LoadNextLevel()
        {
            // Does nothing when no level is loaded.
            if (CurrentLevel == null)
                return;

            EventManager.TriggerEvent("LevelCompleted", CurrentLevel);
            string nextLevel = string.Empty;
            // tutorial1 leads to tutorial2, tutorial2 to level1 and tutorial3 to level2; every
            // other name reloads itself, so finishing level1 starts level1 again.
            switch (CurrentLevel.Name)
            {
                case "tutorial1":
                    nextLevel = "tutorial2";
                    break;
                case "tutorial2":
                    nextLevel = "level1";
                    break;
                case "tutorial3":
                    nextLevel = "level2";
                    break;
                default:
                    nextLevel = CurrentLevel.Name;
                    break;
            }

            // Only an empty current name leaves nextLevel empty and skips the reload.
            if (nextLevel != string.Empty)
                LoadLevelFromFile(nextLevel);
        }

        /// <summary>
        /// Deselects every switch, finishes and hides the grid, returns input to routing, then
        /// clears the possible paths and rebuilds the interlocking from the current nodes, so
        /// routing reflects track placed while building.
        /// </summary>
        public void SwitchFromBuildMode()
        {
            GameController.NodeRepository.GetNodes().OfType<Switch>().ForEach(swich => { swich.BoardSwitch.Deselect(); });
                
            GameGrid.FinishBuild();
            GameGrid.Hide();
            InputController.RoutingMode();
            CameraController.ResetRaycast();
            Interlocking.PossiblePaths.Clear();
            new InterlockingBuilder().Build(Interlocking, GameController.NodeRepository.GetNodes());
        }

        /// <summary>
        /// Hides every switch and the detail panel, switches input to building and aims raycasts at
        /// the grid before showing it; the interlocking is rebuilt only when leaving build mode.
        /// </summary>
        public void SwitchToBuildMode()
        {
            GameController.NodeRepository.GetNodes().OfType<Switch>().ForEach(swich => { swich.BoardSwitch.Hide(); });
            GameController.HideDetailPanel();
            InputController.BuildMode();
            CameraController.SetRaycastForGrid();
            GameGrid.Show();
        }

        public void RestartLevel()
        {
            if (CurrentLevel == null)
                return;

            // LevelFailed is raised before the board is cleared; the same name is then loaded, and
            // LoadLevelFromFile also clears through GameController.
            EventManager.TriggerEvent("LevelFailed", CurrentLevel);
            
            GameBoard.ClearBoard();
            LoadLevelFromFile(CurrentLevel.Name);
        }

        /// <summary>
        /// Serializable snapshot holding only the level name and the wallet.
        /// </summary>
        [Serializable]
        public class SavedLevelController
        {
            private readonly string currentLevel;
            
            private readonly CryptoCurrencyWallet.SavedWallet savedWallet;

            public SavedLevelController(LevelController levelController)
            {
                // Null when no level is loaded.
                currentLevel = levelController.CurrentLevel?.Name;
    
                this.savedWallet = new CryptoCurrencyWallet.SavedWallet(levelController.Wallet);
            }

            public void Load(LevelController levelController)
            {
                // Restores through LoadLevelCore rather than LoadLevelFromFile, so grid loading,
                // scoring setup, the timetable, LevelStarted and Start do not run here; the wallet
                // is restored after LoadLevelCore has reset time.
                LevelData levelData = LevelData.LoadLevelResource(currentLevel);            
                levelController.LoadLevelCore(currentLevel, levelData);
                
                savedWallet.Load(levelController.Wallet);
            }
        }

    }
}
