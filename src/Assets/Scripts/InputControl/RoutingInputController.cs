/*
 * Handles board input in routing mode by turning clicks into calls on the game, routing, manual
 * routing and train controllers, or into detail panel views. Semaphore clicks depend on the
 * semaphore type: manual semaphores are allocated or released through ManualRoutingController, and
 * the others build or delete routes through RoutingController. Track, semaphore and auto block
 * left clicks, and semaphore right clicks, raise "nodeClicked" or "nodeRightClicked" through
 * EventManager after the controller call, passing the model object. Switch clicks try to turn the
 * switch, show "Locked" text when it refuses, and then refresh manual semaphore allocation. Middle
 * clicks on tracks and trains run debug actions.
 */
using Game;
using Game.Board;
using Game.Hud;
using Game.Railroad;
using Game.Schedule;
using UnityEngine;

namespace InputControl {
    public class RoutingInputController : MonoBehaviour, IBoardInputController {
        public GameController GameController;

        public RoutingController RoutingController;

        public ManualRoutingController ManualRoutingController;

        public TrainController TrainController;

        public DetailPanel DetailPanel;

        public ScrollText ScrollTextPrefab;

        public void TrainLeftClicked(BoardTrain boardTrain) {
            DetailPanel.ShowTrain(boardTrain.Train);
        }

        public void ScheduledTrainClicked(ScheduledTrain scheduledTrain) {
            DetailPanel.ShowTrain(scheduledTrain);
        }

        public void TrackLeftClicked(BoardTrack boardTrack) {
            // Selects the track as a connection first, so that listeners to "nodeClicked" see the
            // selection already applied.
            GameController.ConnectionSelected(boardTrack.Track);
            EventManager.TriggerEvent("nodeClicked", boardTrack.Track);
        }

        public void SemaphoreLeftClicked(BoardSemaphore boardSemaphore) {
            if (boardSemaphore.Semaphore.Type == Semaphore.SemaphoreType.Manual) {
                ManualRoutingController.AllocateSemaphore(boardSemaphore.Semaphore);
            } else {
                // An already Selected semaphore is left alone, while PossibleRouteDestination and
                // every other state call NodeSelectedForRoute. The routing controller therefore
                // decides whether the click starts a route or ends one.
                switch (boardSemaphore.State) {
                    case VisualState.Selected:
                        break;
                    case VisualState.PossibleRouteDestination:
                        RoutingController.NodeSelectedForRoute(boardSemaphore.Semaphore);
                        break;
                    default:
                        RoutingController.NodeSelectedForRoute(boardSemaphore.Semaphore);
                        break;
                }
            }
            // Raised for manual and automatic semaphores alike, after the allocation or routing
            // call has run.
            EventManager.TriggerEvent("nodeClicked", boardSemaphore.Semaphore);
        }

        public void AutoBlockLeftClicked(BoardAutoBlock boardAutoBlock, RaycastHit hit) {
            // The collider that was actually hit is searched upward for train info. A click that
            // lands on a part carrying a train shows that train. Any other click, including one on
            // info with no train, selects the auto block as a connection.
            var boardAutoBlockTrainInfo = hit.collider.GetComponentInParent<BoardAutoBlockTrainInfo>();
            if (boardAutoBlockTrainInfo != null && boardAutoBlockTrainInfo.TrainObject != null) {
                DetailPanel.ShowTrain(boardAutoBlockTrainInfo.TrainObject);
            } else {
                GameController.ConnectionSelected(boardAutoBlock.AutoBlock);
                EventManager.TriggerEvent("nodeClicked", boardAutoBlock.AutoBlock);
            }
        }

        public void SemaphoreRightClicked(BoardSemaphore boardSemaphore) {
            if (boardSemaphore.Semaphore.Type == Semaphore.SemaphoreType.Manual) {
                ManualRoutingController.DeallocateSemaphore(boardSemaphore.Semaphore);
            } else {
                // For automatic semaphores, a right click deletes the route that starts from this
                // semaphore, while manual ones are only deallocated.
                RoutingController.DeletePathFromSemaphore(boardSemaphore.Semaphore);
            }
            EventManager.TriggerEvent("nodeRightClicked", boardSemaphore.Semaphore);
        }

        public void TrainRightClicked(BoardTrain boardTrain) {
            TrainController.ChangeTrainDirection(boardTrain.Train);
        }

        public void SemaphoreMiddleClicked(BoardSemaphore boardSemaphore) {}

        public void TrackMiddleClicked(BoardTrack boardTrack) {
            // Debug action that spawns a train on the clicked track.
            TrainController.SpawnDebugTrain(boardTrack.Track);
        }

        public void AutoBlockMiddleClicked(BoardAutoBlock boardAutoBlock) {}

        public void TrainMiddleClicked(BoardTrain boardTrain) {
            boardTrain.Train.ChangeDirectionDebug();
        }

        public void TrackOver(BoardTrack boardTrack) {}

        public void SemaphoreOver(BoardSemaphore boardSemaphore) {}

        public void AutoBlockOver(BoardAutoBlock boardAutoBlock) {}

        public void SwitchLeftClicked(BoardSwitch boardSwitch) {
            // ChangeConnectionForward returns false when the switch cannot move, and only then is
            // the "Locked" text shown at the switch's ScaledPoint.
            if (!boardSwitch.Switch.ChangeConnectionForward()) {
                ScrollText.ShowText(ScrollTextPrefab, "Locked", boardSwitch.ScaledPoint, false);
            }
            // Runs whether or not the switch moved, so manual semaphore allocation always matches
            // the current switch positions.
            ManualRoutingController.RefreshSemaphoreAllocation();
        }

        public void NothingLeftClicked() {}

        public void NothingRightClicked() {}

        public void SwitchRightClicked(BoardSwitch boardSwitch) {
            if (!boardSwitch.Switch.ChangeConnectionBackward()) {
                // Gives the same "Locked" feedback as the left click, but builds it here from a
                // pooled ScrollText placed through its localPosition.
                var textInstance = ScrollTextPrefab.GetPooledInstance<ScrollText>();
                textInstance.SetText("Locked");
                textInstance.transform.localPosition = boardSwitch.ScaledPoint;
            }
            ManualRoutingController.RefreshSemaphoreAllocation();
        }

        public void StationSignClicked(Station station) {
            // Uses the DetailPanel of the static GameController.Current, not this component's
            // DetailPanel field.
            Game.GameController.Current.DetailPanel.ShowStation(station);
        }
    }
}
