/*
 * Handles mouse input on the build grid. After other updates each frame, it casts a ray from the
 * main camera through the cursor against the "BuildGrid" layer and passes left or right button
 * releases to the GridCell that was hit. On frames with no release it tracks the hovered cell so
 * that MouseEnter and MouseExit calls stay paired. It also serves as the board input controller
 * while build mode is active; its board-element callbacks do nothing, and only scheduled-train and
 * station-sign clicks open a detail panel.
 */
using Game;
using Game.Board;
using Game.Board.Build;
using Game.Hud;
using Game.Railroad;
using UnityEngine;
using UnityEngine.EventSystems;

namespace InputControl {
    public class BuildInputController : MonoBehaviour, IBoardInputController {
        public DetailPanel DetailPanel;
        /// <summary>
        /// Cell that last got MouseEnter. Comparing by reference means MouseExit reaches the old
        /// cell exactly once when the cursor moves onto a different cell.
        /// </summary>
        private GridCell highligtedCell;
        private Camera mainCamera;

        private void Awake() {
            mainCamera = Camera.main;
        }

        private void LateUpdate() {
            if (mainCamera == null) {
                return;
            }
            // Stops clicks and hovering on HUD elements from also acting on grid cells underneath
            // them.
            if (EventSystem.current.IsPointerOverGameObject()) {
                return;
            }
            var ray = mainCamera.ScreenPointToRay(Input.mousePosition);
            var buildGridLayer = LayerMask.GetMask("BuildGrid");
            if (Physics.Raycast(ray, out var raycastHit, float.PositiveInfinity, buildGridLayer)) {
                if (raycastHit.collider == null) {
                    return;
                }
                // Releases are checked before hover, so on a frame with a click the highlighted
                // cell is left unchanged.
                if (Input.GetMouseButtonUp(0)) {
                    // Clicks look for GridCell only on the hit collider's own object, while hover
                    // also searches its parents. A collider on a child of a cell therefore
                    // highlights the cell but does not click it.
                    var cell = raycastHit.collider.GetComponent<GridCell>();
                    if (cell != null) {
                        cell.MouseClicked();
                    }
                } else if (Input.GetMouseButtonUp(1)) {
                    var cell = raycastHit.collider.GetComponent<GridCell>();
                    if (cell != null) {
                        cell.MouseRightClicked();
                    }
                } else {
                    var cell = raycastHit.collider.GetComponentInParent<GridCell>();
                    if (cell != null) {
                        if (highligtedCell != cell) {
                            if (highligtedCell != null) {
                                highligtedCell.MouseExit();
                            }
                            cell.MouseEnter();
                            highligtedCell = cell;
                        }
                        return;
                    }
                }
            }
        }

        public void TrainLeftClicked(BoardTrain boardTrain) {}

        public void ScheduledTrainClicked(Game.Schedule.ScheduledTrain scheduledTrain) {
            // Uses the detail panel reached through GameController.Current, not this component's
            // DetailPanel field.
            Game.GameController.Current.DetailPanel.ShowTrain(scheduledTrain);
        }

        public void TrackLeftClicked(BoardTrack boardTrack) {}

        public void SemaphoreLeftClicked(BoardSemaphore boardSemaphore) {}

        public void AutoBlockLeftClicked(BoardAutoBlock boardAutoBlock, RaycastHit hit) {}

        public void SemaphoreRightClicked(BoardSemaphore boardSemaphore) {}

        public void TrainRightClicked(BoardTrain boardTrain) {}

        public void SemaphoreMiddleClicked(BoardSemaphore boardSemaphore) {}

        public void TrackMiddleClicked(BoardTrack boardTrack) {}

        public void AutoBlockMiddleClicked(BoardAutoBlock boardAutoBlock) {}

        public void TrainMiddleClicked(BoardTrain boardTrain) {}

        public void TrackOver(BoardTrack boardTrack) {}

        public void SemaphoreOver(BoardSemaphore boardSemaphore) {}

        public void AutoBlockOver(BoardAutoBlock boardAutoBlock) {}

        public void SwitchLeftClicked(BoardSwitch boardSwitch) {}

        public void NothingLeftClicked() {}

        public void NothingRightClicked() {}

        public void SwitchRightClicked(BoardSwitch boardSwitch) {}

        public void StationSignClicked(Station station) {
            // Uses the DetailPanel field assigned on this component.
            DetailPanel.ShowStation(station);
        }
    }
}
