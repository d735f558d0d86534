/*
 * Routes keyboard and mouse input for the game board each frame. Hotkeys come first and each one
 * ends the frame's handling. Space and 1 to 3 change the time speed except in build mode, F2 opens
 * the debug panel, and Escape closes panels or else toggles the pause menu. Otherwise a ray from
 * the main camera against the "ActiveBoardElement" layer finds the element under the cursor, and
 * the click goes to the active IBoardInputController. BuildMode, RoutingMode and AutomationMode
 * swap that controller, and it falls back to the routing controller when none is set. Clicks on
 * empty space hide the detail panel, and a right click there also clears the selection and raises
 * "nothingRightClicked".
 */
using System.Collections.Generic;
using System.Linq;
using Game;
using Game.Board;
using Game.Hud.Menu;
using Game.Railroad;
using Game.Schedule;
using Game.Time;
using UnityEngine;
using UnityEngine.EventSystems;

namespace InputControl {
    public class InputController : MonoBehaviour
    {
        public GameController GameController;

        public GameButtons GameButtons;

        public TimeController TimeController;

        public PauseController PauseController;

        /// <summary>
        /// Found among this object's children in Awake; any of them can be null.
        /// </summary>
        private BuildInputController buildInputController;
        private RoutingInputController routingInputController;
        private AutomationInputController automationInputController;

        /// <summary>
        /// Refreshed from routingInputController on every GetActiveController call. Before the
        /// first call, RoutingMode sets activeController to null, and the fallback then resolves
        /// that to the routing controller anyway.
        /// </summary>
        private IBoardInputController routingController;
        private IBoardInputController activeController;

        private Camera mainCamera;

        public void Awake() {
            routingInputController = GetComponentInChildren<RoutingInputController>();
            buildInputController = GetComponentInChildren<BuildInputController>();
            automationInputController = GetComponentInChildren<AutomationInputController>();

            // Only a missing routing controller is reported. The other two stay null, which
            // matters only once their mode is selected.
            if (routingInputController == null) {
                Debug.LogWarning("No RouteInputController found - you should see this only in TEST!");
            }
            mainCamera = Camera.main;
        }

        // Update is called once per frame
        void Update()
        {
            if (mainCamera == null) {
                return;
            }
            var ray = mainCamera.ScreenPointToRay(Input.mousePosition);
            if (Input.GetKeyDown(KeyCode.Space)) {
                // In build mode the time hotkeys are ignored and do not return, so the frame goes
                // on to the mouse handling below.
                if (!ReferenceEquals(GetActiveController(), buildInputController)) {
                    TimeController.ToggleTimeZero();
                    return;
                }
            }
            if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1)) {
                if (!ReferenceEquals(GetActiveController(), buildInputController)) {
                    TimeController.TimeNormal();
                    return;
                }
            }
            if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2)) {
                if (!ReferenceEquals(GetActiveController(), buildInputController)) {
                    TimeController.TimeFast();
                    return;
                }
            }
            if (Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Keypad3)) {
                if (!ReferenceEquals(GetActiveController(), buildInputController)) {
                    TimeController.TimeFaster();
                    return;
                }
            }
            if (Input.GetKeyDown(KeyCode.F2)) {
                GameButtons.ShowDebugPanel();
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape)) {
                // The pause menu toggles only when CloseAllPanels returns false; either way Escape
                // ends this frame's handling.
                if (!GameButtons.CloseAllPanels()) {
                    PauseController.TogglePauseMenu();
                }
                return;
            }

            var boardLayer = LayerMask.GetMask("ActiveBoardElement");
            if (Physics.Raycast(ray, out var boardRaycastHit, float.PositiveInfinity, boardLayer)) {
                if (boardRaycastHit.collider == null) {
                    return;
                }
                // Left and middle buttons act on release, while the right button acts on press.
                if (Input.GetMouseButtonUp(0)) {
                    if (IsMouseOverUI()) {
                        return;
                    }
                    // The order of these lookups sets priority. If a collider's parents hold both
                    // a BoardTrain and a BoardSemaphore, a left click goes to TrainLeftClicked,
                    // but a right click goes to SemaphoreRightClicked because that branch checks
                    // semaphores first.
                    var train = boardRaycastHit.collider.GetComponentInParent<BoardTrain>();
                    if (train != null) {
                        GetActiveController().TrainLeftClicked(train);
                        return;
                    }
                    var semaphore = boardRaycastHit.collider.GetComponentInParent<BoardSemaphore>();
                    if (semaphore != null) {
                        GetActiveController().SemaphoreLeftClicked(semaphore);
                        return;
                    }
                    var autoBlock = boardRaycastHit.collider.GetComponentInParent<BoardAutoBlock>();
                    if (autoBlock != null) {
                        GetActiveController().AutoBlockLeftClicked(autoBlock, boardRaycastHit);
                        return;
                    }
                    var boardSwitch = boardRaycastHit.collider.GetComponentInParent<BoardSwitch>();
                    if (boardSwitch != null) {
                        GetActiveController().SwitchLeftClicked(boardSwitch);
                        return;
                    }
                    var track = boardRaycastHit.collider.GetComponentInParent<BoardTrack>();
                    if (track != null) {
                        GetActiveController().TrackLeftClicked(track);
                        return;
                    }
                    // Reached when the hit collider and its parents have none of the element
                    // components above.
                    GetActiveController().NothingLeftClicked();
                } else if (Input.GetMouseButtonDown(1)) {
                    if (IsMouseOverUI()) {
                        return;
                    }
                    // The selection is cleared before the right click is dispatched, so every
                    // right-click callback runs with no prior selection.
                    GameController.ClearSelection(true);
                    var semaphore = boardRaycastHit.collider.GetComponentInParent<BoardSemaphore>();
                    if (semaphore != null) {
                        GetActiveController().SemaphoreRightClicked(semaphore);
                        return;
                    }
                    var train = boardRaycastHit.collider.GetComponentInParent<BoardTrain>();
                    if (train != null) {
                        GetActiveController().TrainRightClicked(train);
                        return;
                    }
                    var boardSwitch = boardRaycastHit.collider.GetComponentInParent<BoardSwitch>();
                    if (boardSwitch != null) {
                        GetActiveController().SwitchRightClicked(boardSwitch);
                        return;
                    }
                    GetActiveController().NothingRightClicked();
                } else if (Input.GetMouseButtonUp(2)) {
                    if (IsMouseOverUI()) {
                        return;
                    }
                    var train = boardRaycastHit.collider.GetComponentInParent<BoardTrain>();
                    if (train != null) {
                        GetActiveController().TrainMiddleClicked(train);
                        return;
                    }
                    var semaphore = boardRaycastHit.collider.GetComponentInParent<BoardSemaphore>();
                    if (semaphore != null) {
                        GetActiveController().SemaphoreMiddleClicked(semaphore);
                        return;
                    }
                    var track = boardRaycastHit.collider.GetComponentInParent<BoardTrack>();
                    if (track != null) {
                        GetActiveController().TrackMiddleClicked(track);
                        return;
                    }
                    var autoBlock = boardRaycastHit.collider.GetComponentInParent<BoardAutoBlock>();
                    if (autoBlock != null) {
                        GetActiveController().AutoBlockMiddleClicked(autoBlock);
                        return;
                    }
                }
            } else {
                // The ray hit no active board element.
                if (Input.GetMouseButtonUp(0)) {
                    if (IsMouseOverUI()) {
                        return;
                    }
                    GameController.HideDetailPanel();
                } else if (Input.GetMouseButtonDown(1)) {
                    GameController.ClearSelection(true);
                    GameController.HideDetailPanel();
                    EventManager.TriggerEvent("nothingRightClicked", null);
                }
            }
        }

        /// <summary>
        /// Entry point for station-sign clicks raised from outside the board raycast; it forwards
        /// to whichever mode is active.
        /// </summary>
        public void StationSignClicked(Station station) {
            GetActiveController().StationSignClicked(station);
        }

        public void ScheduledTrainClicked(ScheduledTrain train) {
            GetActiveController().ScheduledTrainClicked(train);
        }

        public void BuildMode() {
            activeController = buildInputController;
        }

        public void RoutingMode() {
            activeController = routingController;
        }

        public void AutomationMode() {
            activeController = automationInputController;
        }

        /// <summary>
        /// Makes routing the default: the first call with no mode chosen stores the routing
        /// controller as active, and later calls return whatever a mode setter stored.
        /// </summary>
        private IBoardInputController GetActiveController() {
            routingController = routingInputController;
            return activeController ?? (activeController = routingController);
        }

        /// <summary>
        /// Raycasts every EventSystem raycaster at the cursor and returns true only if a result
        /// lies on the "UI" layer. Hits on other layers do not count, so it is narrower than
        /// IsPointerOverGameObject.
        /// </summary>
        public static bool IsMouseOverUI(){
            var eventDataCurrentPosition = new PointerEventData(EventSystem.current){position = new Vector2(Input.mousePosition.x, Input.mousePosition.y)};
            var results = new List<RaycastResult>();
            EventSystem.current.RaycastAll(eventDataCurrentPosition, results);
            var uiLayer = LayerMask.NameToLayer("UI");
            return results.Any(result => result.gameObject.layer == uiLayer);
        }
    }
}
