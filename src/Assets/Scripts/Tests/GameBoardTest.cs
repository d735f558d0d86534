/*
 * Integration tests that load a fixed board level, activate it and check how splitting a track
 * changes the graph. Each test starts from a known node count, splits one track cell with a
 * semaphore or a switch, then reads the track cells on both sides of the split. The inherited
 * nodesCount counter is updated by hand after each change and compared with the node repository.
 * Removing a semaphore is expected to reverse a split.
 */
using System.Collections;
using Game;
using Game.Board;
using NUnit.Framework;
using UnityEngine;
using UnityEngine.TestTools;
using Game.Railroad;

namespace IntegrationTests
{
    public class GameBoardTest: BaseBuildTest
    {
        /// <summary>
        /// Node count expected right after ActivateAll on this level, before any track is split.
        /// </summary>
        private const int InitialNodesCount = 5;

        public GameBoardTest()
        {
        }

        [SetUp]
        public new void Setup()
        {
            // The level name has to be set before base.Setup runs, so the base setup sees this
            // level rather than whichever was set before.
            LevelConfiguration.CurrentLevel = "gameBoardTest";
            base.Setup();
        }

        [UnityTest]
        public IEnumerator SplitTrackHorizontalWithSemaphore()
        {
            SetupScene();
            GameController.GameBoard.ActivateAll();
            nodesCount = InitialNodesCount;
            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            // The grid helper takes the row first and the column second, while the Vector2 passed
            // to the split is (x, y), so grid (3, 10) is the same cell as Vector2(10, 3).
            BoardTrack boardTrack = GetBoardTrackFromGrid(3, 10);
            GameController.GameBoard.SplitTrackWithSemaphore(new Vector2(10, 3), boardTrack, Game.Railroad.Semaphore.SemaphoreType.Auto);
            // A split adds two nodes, so the expected count goes from 5 to 7.
            nodesCount += 2;
            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            BoardTrack left = GetBoardTrackFromGrid(3, 9);
            BoardTrack right = GetBoardTrackFromGrid(3, 11);
            // Once split, the cells at columns 9 and 11 must belong to two separate tracks.
            Assert.AreNotEqual(left, right);
            // The checks all run before this yield, which only makes the method a coroutine as
            // UnityTest requires.
            yield return null;
        }

        [UnityTest]
        public IEnumerator SplitTrackHorizontalWithSwitch()
        {
            SetupScene();
            GameController.GameBoard.ActivateAll();
            nodesCount = InitialNodesCount;
            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            BoardTrack boardTrack = GetBoardTrackFromGrid(3, 10);
            GameController.GameBoard.SplitTrackWithSwitch(new Vector2(10, 3), boardTrack);
            nodesCount += 2;
            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            BoardTrack left = GetBoardTrackFromGrid(3, 9);
            BoardTrack right = GetBoardTrackFromGrid(3, 11);
            Assert.AreNotEqual(left, right);
            yield return null;
        }
        
         [UnityTest]
        public IEnumerator SplitTrackVerticalWithSemaphore()
        {
            SetupScene();
            GameController.GameBoard.ActivateAll();
            nodesCount = InitialNodesCount;
            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            BoardTrack boardTrack = GetBoardTrackFromGrid(6, 18);
            GameController.GameBoard.SplitTrackWithSemaphore(new Vector2(18, 6), boardTrack, Game.Railroad.Semaphore.SemaphoreType.Auto);
            nodesCount += 2;
            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            // On a vertical track the neighbours of the split are in the rows above and below, 5
            // and 7, within column 18.
            BoardTrack left = GetBoardTrackFromGrid(5, 18);
            BoardTrack right = GetBoardTrackFromGrid(7, 18);
            Assert.AreNotEqual(left, right);
            yield return null;
        }
        
        [UnityTest]
        public IEnumerator RemoveSemaphore()
        {
            SetupScene();
            GameController.GameBoard.ActivateAll();
            nodesCount = InitialNodesCount;
            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            BoardTrack boardTrack = GetBoardTrackFromGrid(3, 10);
            GameController.GameBoard.SplitTrackWithSemaphore(new Vector2(10, 3), boardTrack, Game.Railroad.Semaphore.SemaphoreType.Auto);
            nodesCount += 2;
            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            GameController.GameBoard.RemoveSemaphore(GetBoardSemaphore(3, 10));
            // Removing the semaphore takes away the two nodes the split added, so the count goes
            // from 7 back to 5.
            nodesCount -= 2;
            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            BoardTrack left = GetBoardTrackFromGrid(3, 9);
            BoardTrack right = GetBoardTrackFromGrid(3, 11);
            // With the semaphore gone, both sides must be the same track again.
            Assert.AreEqual(left, right);
            yield return null;
        }
    }
}
