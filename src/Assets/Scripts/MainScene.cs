/*
 * Builds the Main scene in code: it creates GameObjects with their components, sets the serialized
 * references a scene file would set, and adds button and toggle listeners. Build runs fixed steps:
 * controllers, board, an inactive holder with the board prefabs, the HUD, then Wire, which links
 * controllers to each other and to HUD parts. Helpers create named children under a parent. A
 * prefab button keeps its call in a PrefabCall component, so each instantiated copy binds to
 * itself. Many steps read fields set by earlier ones; reordering them leaves nulls or fails.
 */
using System;
using System.Collections.Generic;
using Game.Automation;
using Game.Board;
using Game.Board.Build;
using Game.Contract;
using Game.Hud;
using Game.Hud.Menu;
using Game.Hud.StationInfo;
using Game.Railroad;
using Game.Schedule;
using Game.Score;
using Game.Time;
using InputControl;
using TMPro;
using UI;
using UIElements;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Game
{
    /// <summary>
    /// The scene "Main", which Unity builds from its scene file: the board, the controllers, the HUD and the prefabs,
    /// wired as the scene wires them. SceneManager.LoadScene("Main") runs <see cref="Build"/>.
    /// </summary>
    public static class MainScene
    {
        public static void Build()
        {
            // Controllers must run first: Board writes LevelController.GameBoardBuilder, and every
            // later step reaches the controllers through the returned gameController.
            var gameController = Controllers();
            // Board must run before BoardPrefabs, which assigns prefab fields on the GameBoard and
            // GameGrid made here.
            Board(gameController);

            // the prefabs lie under an inactive object: they never wake, Instantiate gives active copies
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            BoardPrefabs(gameController, prefabs.transform);

            // Hud adds its UI item templates to the same prefab holder and reads controllers, the
            // grid and the DetailPanel chain set up before it.
            Hud(gameController, prefabs.transform);
            // Wire runs last because it reads objects from every step, such as DetailPanel,
            // ModalDialog and GameButtons from Hud and ScrollTextPrefab from BoardPrefabs.
            Wire(gameController);
        }

        // first, so that GameController.Awake (GameController.Current) runs before all other Awakes
        private static GameController Controllers()
        {
            // All core controllers are components of this one object, and each one is also stored
            // in a GameController field, so later steps reach them through gameController.
            var controllers = new GameObject("Game Controller");
            var gameController = controllers.AddComponent<GameController>();
            gameController.Colors = controllers.AddComponent<Colors>();
            gameController.TimeController = controllers.AddComponent<TimeController>();
            gameController.Timetable = controllers.AddComponent<Timetable>();
            gameController.Interlocking = controllers.AddComponent<Interlocking>();
            gameController.ResearchController = controllers.AddComponent<ResearchController>();
            gameController.LevelController = controllers.AddComponent<LevelController>();
            // The wallet gets no field of its own on GameController; Hud, Wire and the debug panel
            // all reach it through LevelController.Wallet.
            gameController.LevelController.Wallet = controllers.AddComponent<CryptoCurrencyWallet>();
            gameController.DecreasingScore = controllers.AddComponent<DecreasingScore>();
            gameController.TrainController = controllers.AddComponent<TrainController>();
            gameController.RoutingController = controllers.AddComponent<RoutingController>();
            gameController.ManualRoutingController = controllers.AddComponent<ManualRoutingController>();
            gameController.BuyController = controllers.AddComponent<BuyController>();
            gameController.ContractController = controllers.AddComponent<ContractController>();
            gameController.AnalyticsController = controllers.AddComponent<AnalyticsController>();
            gameController.AutomationController = controllers.AddComponent<AutomationController>();
            gameController.CameraController = controllers.AddComponent<CameraController>();

            // The input controllers sit on a separate object; the three mode input controllers are
            // its children, which Wire later finds by type with GetComponentInChildren.
            gameController.InputController = New<InputController>(null, "Input Controller");
            New<RoutingInputController>(gameController.InputController.transform, "Routing Input Controller");
            New<BuildInputController>(gameController.InputController.transform, "Build Input Controller");
            New<AutomationInputController>(gameController.InputController.transform, "Automation Input Controller");

            New<EventManager>(null, "Event Manager");

            // Euler(90, 0, 0) turns the camera's forward axis from +Z to −Y, so it looks straight
            // down onto the X-Z plane.
            var camera = New<Camera>(null, "Main Camera");
            camera.transform.rotation = Quaternion.Euler(90, 0, 0);
            gameController.CameraController.BoardCamera = camera.gameObject.AddComponent<BoardCamera>();
            // The PhysicsRaycaster lets the event system send pointer events to 3D colliders, such
            // as those on switches and auto-block meshes, and not only to canvas UI.
            gameController.CameraController.PhysicsRaycaster = camera.gameObject.AddComponent<PhysicsRaycaster>();
            return gameController;
        }

        private static void Board(GameController gameController)
        {
            // The board object carries GameBoard, its builder and GameGrid; the builder is only
            // given references here and is reached later through LevelController.
            var board = new GameObject("Game Board");
            gameController.GameBoard = board.AddComponent<GameBoard>();
            var builder = board.AddComponent<GameBoardBuilder>();
            gameController.GameGrid = board.AddComponent<GameGrid>();
            // GridColors is a plain serializable class, not a component, so it is created with new
            // and not with AddComponent.
            gameController.GameGrid.GridColors = new GridColors();
            builder.GameBoard = gameController.GameBoard;
            builder.GameGrid = gameController.GameGrid;
            gameController.LevelController.GameBoardBuilder = builder;
        }

        private static void BoardPrefabs(GameController gameController, Transform prefabs)
        {
            // Semaphores, auto-block meshes, switches and train meshes are put on this layer,
            // while grid cells get BuildGrid, so raycasts can tell board elements from build
            // cells.
            var boardLayer = LayerMask.NameToLayer("ActiveBoardElement");

            var cell = New<GridCell>(prefabs, "GridCell");
            cell.gameObject.layer = LayerMask.NameToLayer("BuildGrid");
            cell.Border = New<SpriteRenderer>(cell.transform, "Border");
            cell.PriceText = New<TextMeshPro>(cell.transform, "PriceText");
            gameController.GameGrid.GridCellPrefab = cell;

            // One track template serves both GameBoard and GameGrid.
            var track = New<BoardTrack>(prefabs, "Track");
            track.TrackMesh = New<TrackMesh>(track.transform, "TrackMesh");
            track.PlatformText = New<TextMeshPro>(track.transform, "PlatformText");
            track.Price = NewPanel<TitlePanel>(track.transform, "Price");
            track.Price.Text = NewText(track.Price.transform, "Text");
            // The price panel's click is bound through PrefabCall to TrackLabelClicked, so each
            // instantiated track's label calls its own track and not this template.
            AddPrefabButton(track.Price.gameObject, track.TrackLabelClicked);
            gameController.GameBoard.TrackPrefab = track;
            gameController.GameGrid.BoardTrackPrefab = track;

            var semaphore = New<BoardSemaphore>(prefabs, "Semaphore");
            semaphore.gameObject.layer = boardLayer;
            semaphore.Glow = New<SpriteRenderer>(semaphore.transform, "Glow");
            gameController.GameBoard.SemaphorePrefab = semaphore;

            var autoBlock = New<BoardAutoBlock>(prefabs, "AutoBlock");
            autoBlock.AutoBlockMesh = New<AutoBlockMesh>(autoBlock.transform, "AutoBlockMesh");
            // The collider is on the mesh child, not on the AutoBlock root, so clicks hit the
            // mesh, which is also the part put on the board layer.
            autoBlock.AutoBlockMesh.gameObject.AddComponent<BoxCollider>();
            autoBlock.AutoBlockMesh.gameObject.layer = boardLayer;
            autoBlock.DirectionArrow1 = New<SpriteRenderer>(autoBlock.transform, "DirectionArrow1");
            autoBlock.DirectionArrow2 = New<SpriteRenderer>(autoBlock.transform, "DirectionArrow2");
            // The info panel is created, made a prefab button bound to LabelClicked on the auto
            // block, and then its GameObject is kept in the field.
            autoBlock.InfoPanel = AddPrefabButton(NewObject(autoBlock.transform, "InfoPanel"), autoBlock.LabelClicked).gameObject;
            autoBlock.InfoPanelText = NewText(autoBlock.InfoPanel.transform, "Text");
            gameController.GameBoard.AutoBlockPrefab = autoBlock;

            var boardSwitch = New<BoardSwitch>(prefabs, "Switch");
            // For a switch, the collider and the layer sit on the root object itself, unlike the
            // auto block and the train.
            boardSwitch.gameObject.AddComponent<BoxCollider>();
            boardSwitch.gameObject.layer = boardLayer;
            // The Tracks child gets an empty MeshFilter and MeshRenderer; no mesh or material is
            // set here.
            var tracks = NewObject(boardSwitch.transform, "Tracks");
            tracks.AddComponent<MeshFilter>();
            tracks.AddComponent<MeshRenderer>();
            gameController.GameBoard.SwitchPrefab = boardSwitch;

            var stationSign = NewPanel<StationSign>(prefabs, "StationSign");
            AddPrefabButton(stationSign.gameObject, stationSign.StationSignClicked);
            // The sign's text object is created but not stored in any field of the sign.
            NewText(stationSign.transform, "Text");
            gameController.GameBoard.StationSignPrefab = stationSign;

            var train = New<BoardTrain>(prefabs, "Train");
            train.TrainMesh = New<TrainMesh>(train.transform, "TrainMesh");
            train.TrainMesh.gameObject.layer = boardLayer;
            // LightHolder is an empty child; only its transform is kept.
            train.LightHolder = NewObject(train.transform, "LightHolder").transform;
            train.TrainText = New<TextMeshPro>(train.transform, "TrainText");
            gameController.TrainController.TrainPrefab = train;

            // the animation (states ScrollTextUp, ScrollTextUpSlower) moves the text up and returns it to the pool at its end
            var scrollText = New<ScrollText>(prefabs, "ScrollText");
            // The Animator sits on a child with the text under it, so an animation moving that
            // child moves the text relative to the ScrollText root.
            scrollText.Animator = New<Animator>(scrollText.transform, "ScrollTextAnimation");
            scrollText.Animator.gameObject.AddComponent<ScrollTextAnimation>();
            scrollText.Text = New<TextMeshPro>(scrollText.Animator.transform, "Text");
            gameController.ScrollTextPrefab = scrollText;

            var dialog = New<BoardDialog>(prefabs, "BoardDialog");
            // The dialog's sprite renderer is on the root object itself, while its text is a
            // child.
            dialog.SpriteRenderer = dialog.gameObject.AddComponent<SpriteRenderer>();
            dialog.DialogText = New<TextMeshPro>(dialog.transform, "DialogText");
            gameController.BoardDialogPrefab = dialog;
        }

        private static void Hud(GameController gameController, Transform prefabs)
        {
            // Every HUD panel below is a child of this canvas, either directly or through other
            // panels.
            var canvas = New<Canvas>(null, "Canvas").transform;
            // the canvas's raycaster finds its buttons, toggles and sliders under the pointer for the event system
            canvas.gameObject.AddComponent<GraphicRaycaster>();
            // The EventSystem with a StandaloneInputModule turns mouse and keyboard input into UI
            // events; without it no button on the canvas would receive clicks.
            New<EventSystem>(null, "EventSystem").gameObject.AddComponent<StandaloneInputModule>();
            // One Destination template is made first because TrainInfo, ContractDetails and
            // ContractsPanel all take it.
            var destination = DestinationPrefab(prefabs);

            // DetailPanel must exist before its three sub-panels, which are parented under it and
            // stored in its fields.
            gameController.DetailPanel = NewPanel<DetailPanel>(canvas, "Detail Panel");
            TrainInfo(gameController, gameController.DetailPanel, destination);
            ContractDetails(gameController, gameController.DetailPanel, destination);
            StationInfo(gameController, gameController.DetailPanel, prefabs);

            // GameButtons must be stored before the panels below are built: each Close button is
            // bound to gameController.GameButtons.CloseAll or ToggleAutomation, and with
            // GameButtons still null that method group could not become a delegate.
            gameController.GameButtons = GameButtons(gameController, canvas);
            // ContractsPanel is also kept on GameController itself, while the trains, automation,
            // research and debug panels are stored only on GameButtons.
            gameController.ContractsPanel = ContractsPanel(gameController, canvas, destination, prefabs);
            gameController.GameButtons.ContractsPanel = gameController.ContractsPanel;
            gameController.GameButtons.TrainsPanel = TrainsPanel(gameController, canvas, prefabs);
            gameController.GameButtons.AutomationPanel = AutomationPanel(gameController, canvas, prefabs);
            gameController.GameButtons.ResearchPanel = ResearchPanel(gameController, canvas, prefabs);
            gameController.GameButtons.DebugPanel = DebugPanel(gameController, canvas);

            var timeButtons = NewUi(canvas, "Time Buttons");
            NewButton(timeButtons, "Pause", gameController.TimeController.ToggleTimeZero);
            NewButton(timeButtons, "Normal", gameController.TimeController.TimeNormal);
            NewButton(timeButtons, "Fast", gameController.TimeController.TimeFast);
            NewButton(timeButtons, "Faster", gameController.TimeController.TimeFaster);

            gameController.TimetableInfo = NewPanel<TimetableInfo>(canvas, "Timetable Info");
            gameController.TimetableInfo.Text = NewText(gameController.TimetableInfo.transform, "Text");

            // The message panel is built before ScoreInfo so that it can be handed over; the whole
            // panel is a button whose click opens the train detail.
            var scoreMessagePanel = NewPanel<ScoreMessagePanel>(canvas, "Score Message Panel");
            AddButton(scoreMessagePanel.gameObject, scoreMessagePanel.OpenTrainDetail);
            scoreMessagePanel.ScoreMessage = NewText(scoreMessagePanel.transform, "Score Message");
            scoreMessagePanel.DetailPanel = gameController.DetailPanel;
            var scoreInfo = NewPanel<ScoreInfo>(canvas, "Score Info");
            scoreInfo.ScoreText = NewText(scoreInfo.transform, "Score Text");
            scoreInfo.ScoreMessagePanel = scoreMessagePanel;
            // DecreasingScore and the wallet share this one ScoreInfo, so both write into the same
            // score box.
            gameController.DecreasingScore.ScoreInfo = scoreInfo;
            gameController.LevelController.Wallet.ScoreInfo = scoreInfo;

            // The PauseController object stays active while its PauseMenu child starts inactive,
            // so the first TogglePauseMenu sees activeSelf false and opens the menu.
            var pause = NewPanel<PauseController>(canvas, "Pause Controller");
            pause.GameController = gameController;
            pause.TimeController = gameController.TimeController;
            pause.PauseMenu = NewUi(pause.transform, "Pause Menu").gameObject;
            pause.PauseMenu.SetActive(false);
            NewButton(pause.PauseMenu.transform, "Resume", pause.ResumeClicked);
            NewButton(pause.PauseMenu.transform, "Save", pause.SaveClicked);
            // Only the Load button is kept, because UpdateSaveInfo switches whether it can be
            // clicked.
            pause.LoadButton = NewButton(pause.PauseMenu.transform, "Load", pause.LoadClicked);
            pause.SaveInfo = NewText(pause.PauseMenu.transform, "Save Info");
            gameController.InputController.PauseController = pause;

            // The dialog starts hidden; ShowModalDialog activates it and each button click
            // deactivates it again.
            var modal = NewPanel<ModalDialog>(canvas, "Modal Dialog");
            modal.gameObject.SetActive(false);
            modal.Title = NewText(modal.transform, "Title");
            modal.Text = NewText(modal.transform, "Text");
            modal.Button1 = NewButton(modal.transform, "Button1", modal.Button1Clicked);
            // The button labels are children of their buttons, so when ModalDialog deactivates
            // Button2 its label disappears with it.
            modal.Button1Text = NewText(modal.Button1.transform, "Text");
            modal.Button2 = NewButton(modal.transform, "Button2", modal.Button2Clicked);
            modal.Button2Text = NewText(modal.Button2.transform, "Text");
            gameController.ModalDialog = modal;
        }

        private static void TrainInfo(GameController gameController, DetailPanel detailPanel, Destination destination)
        {
            var trainInfo = NewPanel<TrainInfo>(detailPanel.transform, "Train Info");
            trainInfo.gameObject.AddComponent<Animator>();
            trainInfo.DestinationLinePrefab = destination.gameObject;
            trainInfo.TrainController = gameController.TrainController;
            trainInfo.GameController = gameController;
            trainInfo.ResearchController = gameController.ResearchController;
            trainInfo.Colors = gameController.Colors;
            trainInfo.TrainName = NewText(trainInfo.transform, "Train Name");
            trainInfo.State = NewText(trainInfo.transform, "State");
            trainInfo.ConvertInfo = NewText(trainInfo.transform, "Convert Info");
            trainInfo.Destinations = NewUi(trainInfo.transform, "Destinations").gameObject;
            trainInfo.Automation = NewButton(trainInfo.transform, "Automation", trainInfo.AutomationClicked);
            trainInfo.ChangeDirection = NewButton(trainInfo.transform, "Change Direction", trainInfo.ChangeDirectionClicked);
            trainInfo.Detach = NewButton(trainInfo.transform, "Detach", trainInfo.DeatachLocomotiveClicked);
            trainInfo.Shunting = NewButton(trainInfo.transform, "Shunting", trainInfo.ShuntingClicked);
            // Show Contract is bound to a DetailPanel method, not to a TrainInfo one.
            trainInfo.ShowContract = NewButton(trainInfo.transform, "Show Contract", detailPanel.ShowContractForDisplayedTrain);
            trainInfo.TrainEnterGroup = NewUi(trainInfo.transform, "Train Enter Group").gameObject;
            // TrainInfo keeps the eight platform buttons as one list, whereas ContractDetails
            // below takes the same kind of buttons as eight separate fields.
            trainInfo.TrackButtons = TrackButtons(trainInfo.TrainEnterGroup.transform, trainInfo.ChooseTrack);
            detailPanel.TrainInfo = trainInfo;
        }

        private static void ContractDetails(GameController gameController, DetailPanel detailPanel, Destination destination)
        {
            var details = NewPanel<ContractDetails>(detailPanel.transform, "Contract Details");
            details.gameObject.AddComponent<Animator>();
            details.DestinationLinePrefab = destination.gameObject;
            details.ContractController = gameController.ContractController;
            details.ContractName = NewText(details.transform, "Contract Name");
            details.TrainTypeText = NewText(details.transform, "Train Type");
            details.CountText = NewText(details.transform, "Count");
            details.PaymentText = NewText(details.transform, "Payment");
            details.PenalizationsText = NewText(details.transform, "Penalizations");
            details.StatusText = NewText(details.transform, "Status");
            details.Destinations = NewUi(details.transform, "Destinations").gameObject;
            details.Reject = NewButton(details.transform, "Reject", details.RejectContract);
            details.RunTrainPanel = NewUi(details.transform, "Run Train Panel").gameObject;
            // TrackButtons always returns eight buttons, so indices 0 to 7 exist; index 0 is the
            // button named Track1 and index 7 the one named Track8.
            var tracks = TrackButtons(details.RunTrainPanel.transform, details.ChooseTrack);
            details.Track1 = tracks[0];
            details.Track2 = tracks[1];
            details.Track3 = tracks[2];
            details.Track4 = tracks[3];
            details.Track5 = tracks[4];
            details.Track6 = tracks[5];
            details.Track7 = tracks[6];
            details.Track8 = tracks[7];
            detailPanel.ContractDetails = details;
        }

        // the 8 platform buttons; a click passes the button itself to the handler, as the scene's onClick does
        private static List<Button> TrackButtons(Transform parent, Action<Button> chooseTrack)
        {
            var buttons = new List<Button>();
            for (var i = 1; i <= 8; i++)
            {
                // The button is created without a listener so that the lambda on the next line can
                // capture the button itself.
                var button = NewButton(parent, "Track" + i, null);
                // The button variable is declared inside the loop body, so each lambda captures
                // its own button; a click on Track3 calls chooseTrack with the Track3 button, not
                // with the last one made.
                button.onClick.AddListener(() => chooseTrack(button));
                buttons.Add(button);
            }
            return buttons;
        }

        private static void StationInfo(GameController gameController, DetailPanel detailPanel, Transform prefabs)
        {
            var stationInfo = NewPanel<StationInfo>(detailPanel.transform, "Station Info");
            stationInfo.gameObject.AddComponent<Animator>();
            stationInfo.ResearchController = gameController.ResearchController;
            stationInfo.StationName = NewText(stationInfo.transform, "Station Name");
            // The handler is called with no argument; NewToggle drops the toggle's new value.
            stationInfo.AutoAcceptToggle = NewToggle(stationInfo.transform, "Auto Accept", stationInfo.AutoAcceptContractsChanged);
            detailPanel.StationInfo = stationInfo;

            var timeline = NewPanel<Timeline>(stationInfo.transform, "Timeline");
            timeline.TimeController = gameController.TimeController;
            timeline.Timetable = gameController.Timetable;
            timeline.PlatformsHolder = NewUi(timeline.transform, "Platforms").gameObject;
            timeline.CurrentTimeLine = NewUi(timeline.transform, "Current Time Line");
            timeline.TimeLabels = new List<TextMeshProUGUI>();
            timeline.TimeLabelLines = new List<RectTransform>();
            // Six labels and six lines are added in the same loop, so label i and line i pair up
            // by their position in the two lists.
            for (var i = 0; i < 6; i++)
            {
                timeline.TimeLabels.Add(NewText(timeline.transform, "Time Label " + i));
                timeline.TimeLabelLines.Add(NewUi(timeline.transform, "Time Label Line " + i));
            }
            stationInfo.Timeline = timeline;

            var popup = NewPanel<TrainPopup>(timeline.transform, "Train Popup");
            // The popup starts hidden; its Image field is the image that AddButton put on the
            // popup's root.
            popup.gameObject.SetActive(false);
            popup.Image = AddButton(popup.gameObject, popup.TrainClicked).image;
            popup.TrainReportingNumber = NewText(popup.transform, "Reporting Number");
            popup.StationInfo = stationInfo;
            popup.Colors = gameController.Colors;
            timeline.TrainPopup = popup;

            // The platform and visit templates go under the inactive prefab holder, not under the
            // timeline, so they stay inactive and never show themselves.
            var platform = NewPanel<TimelinePlatform>(prefabs, "TimelinePlatform");
            platform.PlatformNumber = NewText(platform.transform, "Platform Number");
            platform.PlatformLine = New<Image>(platform.transform, "Platform Line").rectTransform;
            timeline.TimelinePlatformPrefab = platform;

            var visit = NewPanel<TrainVisit>(prefabs, "TrainVisit");
            // The visit's Rectangle is the RectTransform of the visit root itself, which NewPanel
            // created and which the added Image uses.
            visit.Rectangle = visit.gameObject.AddComponent<Image>().rectTransform;
            visit.MinSizer = New<LayoutElement>(visit.transform, "Min Sizer").gameObject;
            timeline.TrainVisitPrefab = visit;
        }

        private static GameButtons GameButtons(GameController gameController, Transform canvas)
        {
            var buttons = NewPanel<GameButtons>(canvas, "Game Buttons");
            buttons.GameController = gameController;
            buttons.LevelController = gameController.LevelController;
            buttons.Colors = gameController.Colors;
            buttons.ResearchController = gameController.ResearchController;
            buttons.BuildButton = NewButton(buttons.transform, "Build", buttons.BuildClicked);
            buttons.BuyButton = NewButton(buttons.transform, "Buy", buttons.BuyClicked);
            buttons.ResearchButton = NewButton(buttons.transform, "Research", buttons.ResearchClicked);
            buttons.ContractsButton = NewButton(buttons.transform, "Contracts", buttons.ContractsClicked);
            buttons.TrainsButton = NewButton(buttons.transform, "Trains", buttons.TrainsClicked);
            // ResearchController holds the Research button's image directly.
            gameController.ResearchController.ButtonImage = buttons.ResearchButton.image;

            buttons.SecondaryButtonsPanel = NewUi(buttons.transform, "Secondary Buttons").gameObject;
            var build = NewPanel<BuildButtons>(buttons.SecondaryButtonsPanel.transform, "Build Buttons");
            build.GameGrid = gameController.GameGrid;
            build.Colors = gameController.Colors;
            build.ResearchController = gameController.ResearchController;
            build.BuildTrackButton = NewButton(build.transform, "Track", build.BuildTrack);
            build.BuildManualSemaphoreButton = NewButton(build.transform, "Manual Semaphore", build.BuildManualSemaphore);
            build.BuildAutoSemaphoreButton = NewButton(build.transform, "Auto Semaphore", build.BuildAutoSemaphore);
            build.BuildShuntingSemaphoreButton = NewButton(build.transform, "Shunting Semaphore", build.BuildShuntingSemaphore);
            build.BuldozeButton = NewButton(build.transform, "Bulldoze", build.Buldoze);
            buttons.BuildButtons = build;
            // A CanvasGroup is added to each secondary panel and stored in GameButtons, so a whole
            // group's alpha and interaction can be set at once.
            buttons.BuildButtonsPanel = build.gameObject.AddComponent<CanvasGroup>();

            var buy = NewPanel<BuyButtons>(buttons.SecondaryButtonsPanel.transform, "Buy Buttons");
            buy.Colors = gameController.Colors;
            buy.BuyController = gameController.BuyController;
            buy.BuyPlatformButton = NewButton(buy.transform, "Platform", buy.BuyPlatform);
            buy.BuyTrackUpgradeButton = NewButton(buy.transform, "Track Upgrade", buy.BuyConnectionUpgrade);
            buttons.BuyButtons = buy;
            buttons.BuyButtonsPanel = buy.gameObject.AddComponent<CanvasGroup>();
            return buttons;
        }

        private static ResearchPanel ResearchPanel(GameController gameController, Transform canvas, Transform prefabs)
        {
            var panel = NewPanel<ResearchPanel>(canvas, "Research Panel");
            // This reads gameController.GameButtons, so ResearchPanel must run after GameButtons
            // has been stored.
            NewButton(panel.transform, "Close", gameController.GameButtons.CloseAll);
            panel.ResearchController = gameController.ResearchController;
            panel.AutomationResearch = NewUi(panel.transform, "Automation").gameObject;
            panel.ShuntingResearch = NewUi(panel.transform, "Shunting").gameObject;
            panel.TrackSpeedResearch = NewUi(panel.transform, "Track Speed").gameObject;
            panel.StationResearch = NewUi(panel.transform, "Station").gameObject;
            panel.NotificationResearch = NewUi(panel.transform, "Notification").gameObject;
            // The arrow is only a template; it lies under the inactive prefab holder, not inside
            // the panel.
            panel.TransitionArrow = New<Image>(prefabs, "TransitionArrow").gameObject;

            var item = NewPanel<ResearchPanelItem>(prefabs, "ResearchPanelItem");
            // Background is the image that AddButton created on the item root.
            item.Background = AddPrefabButton(item.gameObject, item.ResearchButtonClicked).image;
            item.Title = NewText(item.transform, "Title");
            item.Description = NewText(item.transform, "Description");
            item.ProgressText = NewText(item.transform, "Progress");
            item.Slider = New<Slider>(item.transform, "Slider");
            panel.ResearchPanelItemPrefab = item;
            return panel;
        }

        private static ContractsPanel ContractsPanel(GameController gameController, Transform canvas, Destination destination,
            Transform prefabs)
        {
            var panel = NewPanel<ContractsPanel>(canvas, "Contracts Panel");
            NewButton(panel.transform, "Close", gameController.GameButtons.CloseAll);
            panel.ContractController = gameController.ContractController;
            panel.DetailPanel = gameController.DetailPanel;
            panel.DestinationPrefab = destination;
            panel.ZeroText = NewText(panel.transform, "Zero Text");
            panel.Content = NewUi(panel.transform, "Content").gameObject;
            panel.AutoAcceptContracts = NewToggle(panel.transform, "Auto Accept", panel.AutoAcceptContractsChanged);
            panel.ContractTypeSlider = New<Slider>(panel.transform, "Contract Type");
            // SliderClickChange is added to the slider's own object and pointed at that same
            // slider.
            panel.ContractTypeSlider.gameObject.AddComponent<SliderClickChange>().Slider = panel.ContractTypeSlider;

            var item = NewPanel<ContractsPanelItem>(prefabs, "ContractsPanelItem");
            AddPrefabButton(item.gameObject, item.ShowDetail);
            item.Title = NewText(item.transform, "Title");
            item.Price = NewText(item.transform, "Price");
            item.Type = NewText(item.transform, "Type");
            item.Destinations = NewUi(item.transform, "Destinations").gameObject;
            // The reject button is a separate child with its own PrefabCall, so a click on it runs
            // Reject, while a click elsewhere on the item root runs ShowDetail.
            item.RejectButton = AddPrefabButton(NewObject(item.transform, "Reject"), item.Reject);
            panel.ContractsPanelItem = item;
            return panel;
        }

        private static TrainsPanel TrainsPanel(GameController gameController, Transform canvas, Transform prefabs)
        {
            var panel = NewPanel<TrainsPanel>(canvas, "Trains Panel");
            NewButton(panel.transform, "Close", gameController.GameButtons.CloseAll);
            panel.TrainController = gameController.TrainController;
            panel.CameraController = gameController.CameraController;
            panel.DetailPanel = gameController.DetailPanel;

            var item = NewPanel<TrainsPanelItem>(prefabs, "TrainsPanelItem");
            AddPrefabButton(item.gameObject, item.OnClick);
            item.ReportingNumber = NewText(item.transform, "Reporting Number");
            item.Destination = NewText(item.transform, "Destination");
            item.Speed = NewText(item.transform, "Speed");

            // All three lists share the one item template and differ only in their name and in
            // which panel field holds them.
            TrainList NewList(string name)
            {
                var list = NewPanel<TrainList>(panel.transform, name);
                list.TrainsPanelItem = item;
                list.Content = NewUi(list.transform, "Content").gameObject;
                list.ZeroText = NewText(list.transform, "Zero Text");
                return list;
            }

            panel.AtSemaphoreList = NewList("At Semaphore");
            panel.WaitingToEnterList = NewList("Waiting To Enter");
            panel.JustArrivedList = NewList("Just Arrived");
            return panel;
        }

        private static AutomationPanel AutomationPanel(GameController gameController, Transform canvas, Transform prefabs)
        {
            var panel = NewPanel<AutomationPanel>(canvas, "Automation Panel");
            // Unlike the other panels, this Close button calls ToggleAutomation instead of
            // CloseAll.
            NewButton(panel.transform, "Close", gameController.GameButtons.ToggleAutomation);
            NewButton(panel.transform, "New Entry", panel.NewEntryClicked);
            panel.AutomationController = gameController.AutomationController;
            panel.ItemsHolder = NewUi(panel.transform, "Items").gameObject;
            panel.TrainName = NewText(panel.transform, "Train Name");

            // The node item is a template held by the panel item, not by the panel; it lies under
            // the inactive holder, so it stays inactive.
            var nodeItem = NewPanel<AutomationNodeItem>(prefabs, "AutomationNodeItem");
            nodeItem.NodeName = NewText(nodeItem.transform, "Node Name");
            nodeItem.NodeState = NewText(nodeItem.transform, "Node State");
            AddPrefabButton(NewObject(nodeItem.transform, "Remove"), nodeItem.Remove);

            var item = NewPanel<AutomationPanelItem>(prefabs, "AutomationPanelItem");
            item.Background = item.gameObject.AddComponent<Image>();
            item.AutomationNodeItem = nodeItem;
            item.NodeItems = NewUi(item.transform, "Node Items").gameObject;
            item.SelectStation = NewSelectObject(item.transform, "Select Station", item.SelectStationClicked);
            item.SelectTrain = NewSelectObject(item.transform, "Select Train", item.SelectTrainClicked);
            item.TypeDropdown = New<TMP_Dropdown>(item.transform, "Type");
            // The dropdown is bound by method name through PrefabCall, whose Awake passes the
            // dropdown itself to AutomationTypeChanged.
            AddPrefabCall(item.TypeDropdown, item, nameof(item.AutomationTypeChanged));
            AddPrefabButton(NewObject(item.transform, "Remove"), item.Remove);
            panel.AutomationPanelItem = item;
            return panel;
        }

        private static SelectObject NewSelectObject(Transform parent, string name, UnityAction onClick)
        {
            // The whole select object is its button; the Blinker sits on the same object.
            var select = NewPanel<SelectObject>(parent, name);
            select.Button = AddPrefabButton(select.gameObject, onClick);
            select.Blinker = select.gameObject.AddComponent<Blinker>();
            select.Name = NewText(select.transform, "Name");
            return select;
        }

        private static DebugPanel DebugPanel(GameController gameController, Transform canvas)
        {
            // The debug panel's references are set before any of its buttons can be clicked, since
            // clicks only happen once frames run after Build.
            var panel = NewPanel<DebugPanel>(canvas, "Debug Panel");
            NewButton(panel.transform, "Close", gameController.GameButtons.CloseAll);
            panel.CryptoCurrencyWallet = gameController.LevelController.Wallet;
            panel.ResearchController = gameController.ResearchController;
            panel.GameController = gameController;
            NewButton(panel.transform, "Money", panel.MoneyClicked);
            NewButton(panel.transform, "Research", panel.ResearchClicked);
            NewButton(panel.transform, "Research All", panel.ResearchAllClicked);
            NewButton(panel.transform, "Skip Campaign", panel.SkipCampaignClicked);
            return panel;
        }

        private static Destination DestinationPrefab(Transform prefabs)
        {
            var destination = NewPanel<Destination>(prefabs, "Destination");
            // The click button's image is on the root; Separator keeps only the transform of its
            // image.
            destination.ClickButton = AddPrefabButton(destination.gameObject, destination.DestinationClicked);
            destination.Dest = NewText(destination.transform, "Dest");
            destination.Time = NewText(destination.transform, "Time");
            destination.Separator = New<Image>(destination.transform, "Separator").transform;
            return destination;
        }

        // the references among the controllers, as the scene sets them in the inspector
        private static void Wire(GameController gameController)
        {
            // The wallet is taken from LevelController, where Controllers put it.
            var wallet = gameController.LevelController.Wallet;

            // LevelController's GameBoardBuilder was already set in Board; here it gets its
            // remaining links.
            var level = gameController.LevelController;
            level.GameBoard = gameController.GameBoard;
            level.GameController = gameController;
            level.TimeController = gameController.TimeController;
            level.TrainController = gameController.TrainController;
            level.GameGrid = gameController.GameGrid;
            level.Interlocking = gameController.Interlocking;
            level.DecreasingScore = gameController.DecreasingScore;
            level.Timetable = gameController.Timetable;
            level.InputController = gameController.InputController;
            level.CameraController = gameController.CameraController;

            var trains = gameController.TrainController;
            trains.Timetable = gameController.Timetable;
            trains.GameBoard = gameController.GameBoard;
            trains.TimeController = gameController.TimeController;
            trains.DetailPanel = gameController.DetailPanel;
            trains.AutomationController = gameController.AutomationController;

            var contracts = gameController.ContractController;
            contracts.TimeController = gameController.TimeController;
            contracts.TrainController = gameController.TrainController;
            contracts.LevelController = gameController.LevelController;
            contracts.CryptoCurrencyWallet = wallet;
            contracts.GameBoard = gameController.GameBoard;
            contracts.Timetable = gameController.Timetable;
            // ModalDialog and DetailPanel exist only after Hud, which is why these links are set
            // here and not in Controllers.
            contracts.ModalDialog = gameController.ModalDialog;
            contracts.DetailPanel = gameController.DetailPanel;

            var analytics = gameController.AnalyticsController;
            analytics.TimeController = gameController.TimeController;
            analytics.Wallet = wallet;
            analytics.ContractController = gameController.ContractController;
            analytics.DecreasingScore = gameController.DecreasingScore;

            gameController.RoutingController.Interlocking = gameController.Interlocking;
            gameController.BuyController.GameBoard = gameController.GameBoard;
            gameController.BuyController.CryptoCurrencyWallet = wallet;
            gameController.BuyController.ResearchController = gameController.ResearchController;
            gameController.ResearchController.Colors = gameController.Colors;
            wallet.ResearchController = gameController.ResearchController;
            wallet.ScrollTextPrefab = gameController.ScrollTextPrefab;
            gameController.CameraController.GameBoard = gameController.GameBoard;

            var grid = gameController.GameGrid;
            grid.GameBoard = gameController.GameBoard;
            grid.CurrencyWallet = wallet;
            grid.ScrollTextPrefab = gameController.ScrollTextPrefab;

            var input = gameController.InputController;
            input.GameController = gameController;
            input.GameButtons = gameController.GameButtons;
            input.TimeController = gameController.TimeController;
            // The mode input controllers are found by type under the Input Controller object,
            // where Controllers placed them; each type occurs there once, so each lookup finds
            // that one child.
            var routingInput = input.GetComponentInChildren<RoutingInputController>();
            routingInput.GameController = gameController;
            routingInput.RoutingController = gameController.RoutingController;
            routingInput.ManualRoutingController = gameController.ManualRoutingController;
            routingInput.TrainController = gameController.TrainController;
            routingInput.DetailPanel = gameController.DetailPanel;
            routingInput.ScrollTextPrefab = gameController.ScrollTextPrefab;
            input.GetComponentInChildren<BuildInputController>().DetailPanel = gameController.DetailPanel;
            input.GetComponentInChildren<AutomationInputController>().AutomationController = gameController.AutomationController;

            var automation = gameController.AutomationController;
            automation.InputController = input;
            automation.RoutingInputController = routingInput;
            automation.ManualRoutingController = gameController.ManualRoutingController;

            // TrainInfo's GameButtons link is set here because TrainInfo was built in Hud before
            // GameButtons existed.
            gameController.DetailPanel.TrainInfo.GameButtons = gameController.GameButtons;
        }

        private static GameObject NewObject(Transform parent, string name)
        {
            var gameObject = new GameObject(name);
            // With worldPositionStays false the local position, rotation and scale are kept, so
            // the child sits at its parent's origin; a null parent leaves the object at the scene
            // root.
            gameObject.transform.SetParent(parent, false);
            return gameObject;
        }

        private static T New<T>(Transform parent, string name) where T : Component
        {
            return NewObject(parent, name).AddComponent<T>();
        }

        // a UI element: it has a RectTransform
        private static RectTransform NewUi(Transform parent, string name)
        {
            // Adding a RectTransform replaces the new object's plain Transform, which makes the
            // object a UI element.
            return New<RectTransform>(parent, name);
        }

        private static T NewPanel<T>(Transform parent, string name) where T : Component
        {
            // The panel's component is added next to that RectTransform, on the same object.
            return NewUi(parent, name).gameObject.AddComponent<T>();
        }

        private static TextMeshProUGUI NewText(Transform parent, string name)
        {
            return New<TextMeshProUGUI>(parent, name);
        }

        private static Button AddButton(GameObject gameObject, UnityAction onClick)
        {
            var button = gameObject.AddComponent<Button>();
            // The Image becomes the button's target graphic and is what the canvas raycaster hits,
            // so a button made here can be clicked even when it has no other graphic.
            button.image = gameObject.AddComponent<Image>();
            // A null onClick leaves the button with no listener, which TrackButtons and
            // AddPrefabButton rely on to attach their own.
            if (onClick != null)
            {
                button.onClick.AddListener(onClick);
            }
            return button;
        }

        private static Button NewButton(Transform parent, string name, UnityAction onClick)
        {
            return AddButton(NewObject(parent, name), onClick);
        }

        // a button of a prefab: Instantiate copies no listener added in code, so each copy adds its own (PrefabCall)
        private static Button AddPrefabButton(GameObject gameObject, UnityAction onClick)
        {
            // No listener is added directly, because listeners added in code are not copied to
            // instantiated objects.
            var button = AddButton(gameObject, null);
            // onClick.Target must be a MonoBehaviour, and only the method's name is stored; e.g.
            // item.ShowDetail gives Target item and Method "ShowDetail", which PrefabCall binds
            // again on each copy.
            AddPrefabCall(button, (MonoBehaviour)onClick.Target, onClick.Method.Name);
            return button;
        }

        private static void AddPrefabCall(Selectable source, MonoBehaviour target, string method)
        {
            var call = source.gameObject.AddComponent<PrefabCall>();
            call.Source = source;
            call.Target = target;
            call.Method = method;
        }

        private static Toggle NewToggle(Transform parent, string name, UnityAction onValueChanged)
        {
            var toggle = New<Toggle>(parent, name);
            // The toggle's new bool value is ignored; onValueChanged is called with no argument on
            // every change.
            toggle.onValueChanged.AddListener(isOn => onValueChanged());
            return toggle;
        }
    }

    /// <summary>
    /// A call of a prefab's button or dropdown, kept as the scene keeps its calls: the target and the method's name.
    /// Instantiate copies it with the target pointed at the copy, and the copy adds the listener when it wakes.
    /// </summary>
    public class PrefabCall : MonoBehaviour
    {
        /// <summary>
        /// Source is either a TMP_Dropdown or a Button; any other Selectable fails the Button cast
        /// in Awake.
        /// </summary>
        public Selectable Source;
        public MonoBehaviour Target;
        public string Method;

        /// <summary>
        /// Awake runs only once an object is active, so templates under the inactive holder never
        /// bind, while each active instantiated copy binds to its own target.
        /// </summary>
        private void Awake()
        {
            // The type of Source decides the binding: a dropdown handler takes the dropdown, a
            // button handler takes no argument.
            if (Source is TMP_Dropdown dropdown)
            {
                // the dropdown passes itself, as the scene's call does
                var changed = (UnityAction<TMP_Dropdown>)Delegate.CreateDelegate(typeof(UnityAction<TMP_Dropdown>), Target, Method);
                // The lambda ignores the int value and captures this copy's dropdown, so each
                // copy's handler gets its own dropdown.
                dropdown.onValueChanged.AddListener(value => changed(dropdown));
            }
            else
            {
                ((Button)Source).onClick.AddListener((UnityAction)Delegate.CreateDelegate(typeof(UnityAction), Target, Method));
            }
        }
    }
}
