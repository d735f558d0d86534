/*
 * Sends board clicks made in automation mode to the AutomationController. Left clicks on trains,
 * scheduled trains, semaphores, switches and station signs pass the clicked model object on, and
 * every other input callback is an empty handler. The AutomationController field must be assigned
 * before any of the forwarding handlers run.
 */
using Game;
using Game.Board;
using Game.Railroad;
using UnityEngine;

namespace InputControl {
    public class AutomationInputController : MonoBehaviour, IBoardInputController {
        public AutomationController AutomationController;
        public void TrainLeftClicked(BoardTrain boardTrain) {
            // Passes the train's Schedule, not the Train itself, so a train clicked on the board
            // reaches the same TrainSelected call that a clicked scheduled train does.
            AutomationController.TrainSelected(boardTrain.Train.Schedule);
        }

        public void ScheduledTrainClicked(Game.Schedule.ScheduledTrain scheduledTrain) {
            AutomationController.TrainSelected(scheduledTrain);
        }

        /// <summary>
        /// In this mode, track, auto block, right and middle clicks and hover events are ignored,
        /// so they have no effect on automation state.
        /// </summary>
        public void TrackLeftClicked(BoardTrack boardTrack) {}

        public void SemaphoreLeftClicked(BoardSemaphore boardSemaphore) {
            AutomationController.SemaphoreClicked(boardSemaphore.Semaphore);
        }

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

        public void SwitchLeftClicked(BoardSwitch boardSwitch) {
            AutomationController.SwitchClicked(boardSwitch.Switch);
        }

        public void NothingLeftClicked() {}

        public void NothingRightClicked() {}

        public void SwitchRightClicked(BoardSwitch boardSwitch) {}
        public void StationSignClicked(Station station) {
            AutomationController.StationClicked(station);
        }
    }
}
