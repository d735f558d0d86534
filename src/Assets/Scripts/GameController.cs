/*
 * Central scene controller that holds the board, routing, train, contract, time and HUD components
 * and the three repositories shared through static fields. It sends board clicks to routing or
 * buying according to CurrentGameMode. Each frame, Update advances the decreasing score when the
 * level uses it, shows the game-over or next-level dialog, and refreshes the remaining-train
 * count. Saving packs each component's own Saved* snapshot into one SavedGame graph written with
 * BinaryFormatter. Loading first clears the board and recreates the repositories, then restores
 * the snapshots in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Game.Automation;
using Game.Board;
using Game.Board.Build;
using Game.Contract;
using Game.Hud;
using Game.Hud.Menu;
using Game.Level;
using Game.Railroad;
using Game.Schedule;
using Game.Score;
using Game.Time;
using Game.Train;
using InputControl;
using UI;
using UnityEngine;
using UnityEngine.CrashReportHandler;

namespace Game
{
    public class GameController : MonoBehaviour
    {
        /// <summary>
        /// Static, so any code can reach the repositories without a GameController reference;
        /// CreateRepositories replaces all three, so a reference stored before that call still
        /// points at the replaced instance.
        /// </summary>
        public static NodeRepository NodeRepository;
        public static ScheduledTrainRepository ScheduledTrainRepository;
        public static StationRepository StationRepository;

        /// <summary>
        /// This class never assigns these references; every method here uses them as already set on
        /// the component.
        /// </summary>
        public GameBoard GameBoard;
        public BoardDialog BoardDialogPrefab;
        public DecreasingScore DecreasingScore;
        public ModalDialog ModalDialog;
        public LevelController LevelController;
        public TimeController TimeController;
        public TrainController TrainController;
        public RoutingController RoutingController;
        public BuyController BuyController;
        public Interlocking Interlocking;
        public Timetable Timetable;
        public GameGrid GameGrid;
        public ContractController ContractController;
        public DetailPanel DetailPanel;
        public TimetableInfo TimetableInfo;
        public GameButtons GameButtons;
        public CameraController CameraController;
        public Colors Colors;
        public AnalyticsController AnalyticsController;
        public ResearchController ResearchController;
        public ContractsPanel ContractsPanel;
        public InputController InputController;
        public AutomationController AutomationController;
        public ManualRoutingController ManualRoutingController;
        public ScrollText ScrollTextPrefab;

        /// <summary>
        /// Created lazily by DisplayBoardDialog and destroyed by HideBoardDialog; null means no
        /// dialog exists right now.
        /// </summary>
        private BoardDialog boardDialog;
        private Action modalAction;

        /// <summary>
        /// Changed only by the mode-switch methods below; Routing is the starting mode and the one
        /// every *Off method returns to.
        /// </summary>
        public enum GameMode
        {
            Routing,
            Building,
            Buying,
            Automation
        }

        public GameMode CurrentGameMode { get; private set; }

        private static GameController current;

        /// <summary>
        /// Returns the controller recorded in Awake. The checks use Unity's object truthiness, so a
        /// destroyed controller counts as missing and triggers the warning just like a null one.
        /// </summary>
        public static GameController Current
        {
            get
            {
                if (current)
                {
                    return current;
                }
                if (!current)
                {
                    Debug.LogWarning(
                        "There needs to be one active GameController script on a GameObject in your scene. This should be seen only in tests.");
                }

                return current;
            }
        }

        /// <summary>
        /// Crash-report exception capture is on only in non-development builds. Creating the
        /// repositories here, in Awake, makes them exist before any Start method in the scene runs.
        /// </summary>
        void Awake()
        {
            CrashReportHandler.enableCaptureExceptions = !Debug.isDebugBuild;

            CurrentGameMode = GameMode.Routing;
            CreateRepositories();
            // Records the scene's active GameController for the static Current accessor.
            current = FindObjectOfType<GameController>();
        }

        /// <summary>
        /// Performs two independent checks each frame, one on the score and one on the remaining
        /// trains to dispatch.
        /// </summary>
        void Update()
        {
            if (LevelController.CurrentLevel != null &&
                LevelController.CurrentLevel.ScoringModel == ScoringModel.DECREASING_SCORE)
            {
                // Feeds the score the elapsed fixed time, truncated to whole seconds; for example,
                // a fixedTime of 125.7 is passed as 125.
                DecreasingScore.UpdateRealTime((int) UnityEngine.Time.fixedTime);
                if (DecreasingScore.IsGameOver())
                {
                    ShowGameOverDialog();
                }
            }

            // The count is pushed to the timetable HUD every frame; when it reaches 0 on a
            // non-endless level, the next-level dialog is shown.
            int remainingTrains = TrainController.TrainsToDispatchCount();
            TimetableInfo.SetRemainingTrains(remainingTrains);

            if (LevelController.CurrentLevel != null &&
                !LevelController.CurrentLevel.IsEndless &&
                remainingTrains == 0)
            {
                ShowNextLevelDialog();
            }
        }

        /// <summary>
        /// Semaphore clicks always go to routing, whatever CurrentGameMode is, unlike
        /// ConnectionSelected.
        /// </summary>
        public void NodeSelected(Semaphore newSelectedSemaphore)
        {
            RoutingController.NodeSelectedForRoute(newSelectedSemaphore);
        }

        /// <summary>
        /// Routing adds the connection to the route being built, Buying buys it, and Building
        /// ignores the click.
        /// </summary>
        public void ConnectionSelected(Connection connection)
        {
            switch (CurrentGameMode)
            {
                case GameMode.Routing:
                    RoutingController.NodeSelectedForRoute(connection);
                    break;
                case GameMode.Building:
                    break;
                case GameMode.Buying:
                    BuyController.BuyNode(connection);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Keeps a single dialog instance parented to the board, so repeated calls move and retext
        /// the same dialog instead of stacking new ones.
        /// </summary>
        public void DisplayBoardDialog(Vector3 pointTo, string text)
        {
            if (boardDialog == null)
            {
                boardDialog = Instantiate(BoardDialogPrefab);
                boardDialog.transform.SetParent(GameBoard.transform);
            }

            boardDialog.UpdateContent(pointTo, text);
        }

        public void HideBoardDialog()
        {
            if (boardDialog != null)
            {
                Destroy(boardDialog.gameObject);
                boardDialog = null;
            }
        }

        /// <summary>
        /// Delays the parameterless overload through Unity's Invoke, which finds the method by its
        /// name string, so renaming ShowNextLevelDialog would stop the delayed call; the long is
        /// converted to the float that Invoke takes.
        /// </summary>
        public void ShowNextLevelDialog(long seconds)
        {
            Invoke("ShowNextLevelDialog", seconds);
        }

        /// <summary>
        /// Shows the score summary, and confirming the dialog restarts the level.
        /// </summary>
        public void ShowGameOverDialog()
        {
            ModalDialog.ShowModalDialog("Game Over",
                "Sorry, you have failed.\n\n" + DecreasingScore.Resume, LevelController.RestartLevel);
        }

        /// <summary>
        /// Names both crashed trains; confirming restarts the level.
        /// </summary>
        public void TrainCrashGameOver(string train1, string train2)
        {
            ModalDialog.ShowModalDialog("Game Over",
                string.Format("Trains {0} and {1} have crashed. Try again.\n", train1, train2),
                LevelController.RestartLevel);
        }

        /// <summary>
        /// Confirming the dialog loads the next level.
        /// </summary>
        public void ShowNextLevelDialog()
        {
            ModalDialog.ShowModalDialog("Great", "Good job!\n\n" + DecreasingScore.Resume, LevelController.LoadNextLevel);
        }

        public void ClearSelection(bool notify = false)
        {
            RoutingController.ClearSelection(notify);
        }

        /// <summary>
        /// In Automation mode the panel stays open, and because ClearBoard calls this method, it
        /// also leaves the panel shown in that mode.
        /// </summary>
        public void HideDetailPanel()
        {
            if (CurrentGameMode == GameMode.Automation)
            {
                return;
            }
            DetailPanel.Hide();
        }

        /// <summary>
        /// Serializable snapshot built from each component's own Saved* type: the constructor
        /// captures live state, and Load pushes it back into a GameController.
        /// </summary>
        [Serializable]
        public class SavedGame
        {
            private readonly Interlocking.SavedInterlocking savedInterlocking;
            private readonly TrainController.SavedTrainController savedTrainController;
            private readonly LevelController.SavedLevelController savedLevelController;
            private readonly ContractController.SavedContractController savedContractController;
            private readonly TimeController.SavedTimeController savedTimeController;
            private readonly Timetable.SavedTimetable savedTimetable;
            private readonly NodeRepository.SavedNodeRepository savedNodeRepository;
            private readonly BuyController.SavedBuyController savedBuyController;
            private readonly ScheduledTrainRepository.SavedScheduledTrainRepository savedSchedulerTrainRepository;
            private readonly BoardCamera.SavedBoardCamera savedBoardCamera;
            private readonly AnalyticsController.SavedAnalyticsController savedAnalyticsController;
            private readonly ResearchController.SavedResearchController savedResearchController;
            private readonly GameGrid.SavedGameGrid savedGameGrid;
            private readonly SavedLevelDefinition savedLevelDefinition;

            /// <summary>
            /// Reads the static NodeRepository and ScheduledTrainRepository directly rather than
            /// through gameController.
            /// </summary>
            public SavedGame(GameController gameController)
            {
                savedLevelDefinition = new SavedLevelDefinition(gameController.LevelController.CurrentLevel);
                savedInterlocking = new Interlocking.SavedInterlocking(gameController.Interlocking);
                savedTrainController = new TrainController.SavedTrainController(gameController.TrainController);
                savedLevelController = new LevelController.SavedLevelController(gameController.LevelController);
                savedContractController = new ContractController.SavedContractController(gameController.ContractController);
                savedTimeController = new TimeController.SavedTimeController(gameController.TimeController);
                savedTimetable = new Timetable.SavedTimetable(gameController.Timetable);
                savedNodeRepository = new NodeRepository.SavedNodeRepository(NodeRepository);
                savedBuyController = new BuyController.SavedBuyController(gameController.BuyController);
                savedSchedulerTrainRepository =
                    new ScheduledTrainRepository.SavedScheduledTrainRepository(ScheduledTrainRepository);
                savedBoardCamera = new BoardCamera.SavedBoardCamera(gameController.CameraController.BoardCamera);
                savedAnalyticsController = new AnalyticsController.SavedAnalyticsController(gameController.AnalyticsController);
                savedResearchController = new ResearchController.SavedResearchController(gameController.ResearchController);
                savedGameGrid = new GameGrid.SavedGameGrid(gameController.GameGrid);
            }

            /// <summary>
            /// Restores state in a fixed order, and later steps depend on earlier ones.
            /// </summary>
            public void Load(GameController gameController)
            {
                // Clears whatever the detail panel showed from the state before the load.
                gameController.DetailPanel.Reset();

                savedGameGrid.Load(gameController.GameGrid);

                // The level controller is restored first so that CurrentLevel exists before the
                // saved level definition is loaded into it.
                savedLevelController.Load(gameController.LevelController);
                savedLevelDefinition.Load(gameController.LevelController.CurrentLevel);

                savedInterlocking.Load(gameController.Interlocking);
                savedTimeController.Load(gameController.TimeController);

                savedContractController.Load(gameController.ContractController);
                // Contracts are restored before the scheduled-train repository, because that
                // repository's Load takes the ContractController.
                savedSchedulerTrainRepository.Load(ScheduledTrainRepository, gameController.ContractController);
                savedTrainController.Load(gameController.TrainController);

                // Prototypes are loaded only after trains, because this step takes the already
                // restored TrainController.
                savedContractController.LoadPrototypes(gameController.ContractController, gameController.TrainController);

                savedTimetable.Load(gameController.Timetable);
                savedNodeRepository.Load(NodeRepository);
                savedBuyController.Load(gameController.BuyController);
                savedBoardCamera.Load(gameController.CameraController.BoardCamera);
                savedAnalyticsController.Load(gameController.AnalyticsController);
                savedResearchController.Load(gameController.ResearchController);
            }
        }

        /// <summary>
        /// Writes to persistentDataPath/&lt;saveName&gt;.gd; File.Create overwrites any existing
        /// file with that name.
        /// </summary>
        public void Save(string saveName = "savedGame")
        {
            BinaryFormatter bf = new BinaryFormatter();
            var data = new SavedGame(this);

            FileStream file = File.Create(GetSaveName(saveName));

            bf.Serialize(file, data);
            file.Close();
        }

        /// <summary>
        /// Clears the board and replaces the static repositories before deserializing, so restored
        /// nodes and scheduled trains land in empty repositories. If the file is absent, OpenRead
        /// throws FileNotFoundException and the board stays cleared; SaveGameExist can be checked
        /// first.
        /// </summary>
        public void Load(string saveName = "savedGame")
        {
            ClearBoard();
            CreateRepositories();

            BinaryFormatter bf = new BinaryFormatter { Binder = new SavedGameBinder() };
            using (FileStream file = File.OpenRead(GetSaveName(saveName)))
            {
                var data = (SavedGame) bf.Deserialize(file);
                data.Load(this);
            }
        }

        /// <summary> Lets a save file hold only the game's own types and the framework's collections of them. </summary>
        private class SavedGameBinder : SerializationBinder
        {
            /// <summary>
            /// Open generic definitions accepted as containers. The two EqualityComparer entries
            /// are taken from the runtime's default comparer instances, so the exact comparer types
            /// carried by serialized HashSet and Dictionary instances match whatever the runtime
            /// names them.
            /// </summary>
            private static readonly Type[] Collections =
            {
                typeof(List<>), typeof(HashSet<>), typeof(Dictionary<,>), typeof(KeyValuePair<,>),
                EqualityComparer<GridCell.ConnectionType>.Default.GetType().GetGenericTypeDefinition(),
                EqualityComparer<object>.Default.GetType().GetGenericTypeDefinition()
            };

            /// <summary>
            /// Passing true to Type.GetType makes an unresolvable name throw instead of returning
            /// null. A resolved type that fails IsSaveType raises SerializationException, which
            /// aborts Deserialize.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                var type = Type.GetType(typeName + ", " + assemblyName, true);
                if (!IsSaveType(type))
                {
                    throw new SerializationException("Unexpected type in the saved game: " + typeName);
                }

                return type;
            }

            /// <summary>
            /// Works recursively: a generic type passes only if its definition is listed and every
            /// type argument passes, so List&lt;int&gt; passes while List&lt;System.Uri&gt; fails
            /// at Uri. A non-generic type passes if it is in SavedGame's assembly, is a primitive,
            /// or is string; decimal, DateTime and other non-primitive framework structs are
            /// rejected.
            /// </summary>
            private static bool IsSaveType(Type type)
            {
                if (type.IsGenericType)
                {
                    return Collections.Contains(type.GetGenericTypeDefinition()) && type.GetGenericArguments().All(IsSaveType);
                }

                return type.Assembly == typeof(SavedGame).Assembly || type.IsPrimitive || type == typeof(string);
            }
        }

        public static bool SaveGameExist(string saveName)
        {
            return File.Exists(GetSaveName(saveName));
        }

        /// <summary>
        /// Returns the local last-write time; for a missing file, File.GetLastWriteTime returns a
        /// fixed default time rather than throwing.
        /// </summary>
        public static DateTime GetSaveGameTime(string saveName)
        {
            return File.GetLastWriteTime(GetSaveName(saveName));
        }

        /// <summary>
        /// Appends the .gd extension under persistentDataPath; for example, "redeploy" maps to
        /// &lt;persistentDataPath&gt;/redeploy.gd.
        /// </summary>
        private static string GetSaveName(string saveName)
        {
            return System.IO.Path.Combine(Application.persistentDataPath, saveName + ".gd");
        }

        public void LoadNextLevel()
        {
            LevelController.LoadNextLevel();
        }

        public void RestartLevel()
        {
            LevelController.RestartLevel();
        }

        /// <summary>
        /// Resets runtime state in place: transient events, open panels and time speed first, then
        /// board, routing, trains, interlocking, timetable, repositories, contracts and grid. The
        /// static repositories are null-checked and only emptied here; they are not recreated.
        /// </summary>
        public void ClearBoard()
        {
            EventManager.ClearTransient();

            GameButtons.CloseAllPanels();
            TimeController.TimeNormal();

            GameBoard.ClearBoard();
            RoutingController.Clear();
            TrainController.Clear();
            Interlocking.Clear();
            Timetable.Clear();
            Interlocking.Clear();

            if (NodeRepository != null)
            {
                NodeRepository.Clear();
            }

            if (ScheduledTrainRepository != null)
            {
                ScheduledTrainRepository.Clear();
            }

            ContractController.Clear();

            if (StationRepository != null)
            {
                StationRepository.Clear();
            }

            GameGrid.Clear();

            HideDetailPanel();
            HideBoardDialog();
        }

        /// <summary>
        /// Every mode switch clears the current route selection before changing CurrentGameMode and
        /// notifying the matching controller.
        /// </summary>
        public void BuyModeOn()
        {
            ClearSelection();
            CurrentGameMode = GameMode.Buying;
            BuyController.SwitchToBuyMode();
        }

        public void BuyModeOff()
        {
            ClearSelection();
            CurrentGameMode = GameMode.Routing;
            BuyController.SwitchFromBuyMode();
        }

        public void BuildModeOn()
        {
            ClearSelection();
            CurrentGameMode = GameMode.Building;
            LevelController.SwitchToBuildMode();
        }

        public void BuildModeOff()
        {
            ClearSelection();
            CurrentGameMode = GameMode.Routing;
            LevelController.SwitchFromBuildMode();
        }

        public void AutomationModeOn(TrainAutomation trainAutomation)
        {
            ClearSelection();
            CurrentGameMode = GameMode.Automation;
            AutomationController.AutomationModeOn(trainAutomation);            
        }

        /// <summary>
        /// Leaving automation also returns the input controller to routing mode, which the other
        /// *Off methods do not do.
        /// </summary>
        public void AutomationModeOff()
        {
            ClearSelection();
            CurrentGameMode = GameMode.Routing;
            InputController.RoutingMode();
            AutomationController.AutomationModeOff();
        }

        /// <summary>
        /// Saves to the fixed "redeploy" slot and clears the board; OnAfterAssemblyReload reads the
        /// same slot, so both methods must keep using the same save name.
        /// </summary>
        public void OnBeforeAssemblyReload()
        {
            Debug.Log("Before Assembly Reload");
            Save("redeploy");
            ClearBoard();
        }

        public void OnAfterAssemblyReload()
        {
            Load("redeploy");
            Debug.Log("After Assembly Reload");
        }

        /// <summary>
        /// Replaces all three static repositories with new, empty instances.
        /// </summary>
        public static void CreateRepositories()
        {
            NodeRepository = new NodeRepository();
            ScheduledTrainRepository = new ScheduledTrainRepository();
            StationRepository = new StationRepository();
        }

        /// <summary>
        /// Marks the node active, then refreshes its board representation so the change is drawn.
        /// </summary>
        public void ActiveNode(Node node)
        {
            node.Active = true;
            node.GetBoardNode().Refresh();
        }

        /// <summary>
        /// Takes the endpoint of nextTo on the side given by inDirection (A uses EndPoints[1],
        /// otherwise EndPoints[0]); if that endpoint is not a semaphore, nothing spawns. Otherwise
        /// it asks Interlocking for the destinations reachable from that semaphore, takes the first
        /// Track whose two endpoints are both shunting semaphores, and spawns there facing the
        /// opposite direction.
        /// </summary>
        public Train.Train SpawnFreeLocomotive(Track nextTo, RailroadDirection inDirection)
        {
            var nextPoint = inDirection == RailroadDirection.A ? nextTo.EndPoints[1] : nextTo.EndPoints[0];
            var semaphore = nextPoint as Semaphore;
            if (semaphore == null)
            {
                return null;
            }

            Track trackWithShunting = Interlocking.GetPossibleDestinations(semaphore, false).OfType<Track>()
                .FirstOrDefault(t =>
                {
                    var sem1 = t.EndPoints[0] as Semaphore;
                    if (sem1 == null || sem1.Type != Semaphore.SemaphoreType.Shunting)
                    {
                        return false;
                    }

                    var sem2 = t.EndPoints[1] as Semaphore;
                    if (sem2 == null || sem2.Type != Semaphore.SemaphoreType.Shunting)
                    {
                        return false;
                    }

                    return true;
                });
            // Returns null when no reachable track has shunting semaphores at both ends.
            if (trackWithShunting == null)
            {
                Debug.Log("Unable to find unique shunting track for " + nextTo);
                return null;
            }

            return TrainController.SpawnFreeLocomotive(trackWithShunting, inDirection.Opposite());
        }
    }
}
