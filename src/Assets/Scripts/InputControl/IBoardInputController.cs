/*
 * Defines the callbacks a game mode implements for board clicks: one for each kind of object and
 * mouse button, plus clicks on empty board, scheduled trains and station signs.
 */
using Game.Board;
using Game.Railroad;
using Game.Schedule;
using UnityEngine;

namespace InputControl
{
    /// <summary>
    /// Handles the clicks on the board in one game mode.
    /// </summary>
    public interface IBoardInputController
    {
        void TrainLeftClicked(BoardTrain boardTrain);
        void TrainRightClicked(BoardTrain boardTrain);
        void TrainMiddleClicked(BoardTrain boardTrain);
        void ScheduledTrainClicked(ScheduledTrain scheduledTrain);
        void TrackLeftClicked(BoardTrack boardTrack);
        void TrackMiddleClicked(BoardTrack boardTrack);
        void SemaphoreLeftClicked(BoardSemaphore boardSemaphore);
        void SemaphoreRightClicked(BoardSemaphore boardSemaphore);
        void SemaphoreMiddleClicked(BoardSemaphore boardSemaphore);
        /// <summary>
        /// The only callback that also receives the raycast hit, so the handler can tell where on
        /// the auto block the click landed.
        /// </summary>
        void AutoBlockLeftClicked(BoardAutoBlock boardAutoBlock, RaycastHit hit);
        void AutoBlockMiddleClicked(BoardAutoBlock boardAutoBlock);
        void SwitchLeftClicked(BoardSwitch boardSwitch);
        void SwitchRightClicked(BoardSwitch boardSwitch);
        void NothingLeftClicked();
        void NothingRightClicked();
        void StationSignClicked(Station station);
    }
}
