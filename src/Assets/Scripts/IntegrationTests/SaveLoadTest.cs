/*
 * Integration tests that build or load railroad layouts, run them through the SaveLoad helper and
 * check what comes back. Each test first calls SetupScene. It then either loads a named level file
 * or builds track with simulated grid clicks in build mode. It compares the node count in
 * NodeRepository with the running nodesCount before and after SaveLoad. The tests that build track
 * also look up a board track by grid cell at the end and require its Track to be active, so a
 * round trip must keep both the number of nodes and their active state. The static constructor
 * fixes the level before any test of the class runs.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Game.Board.Build;
using Game.Railroad;
using Game.Schedule;
using Game.Train;
using NUnit.Framework;
using UnityEngine;
using UnityEngine.TestTools;

namespace IntegrationTests
{
    public class SaveLoadTest : BaseBuildTest
    {
        /// <summary>
        /// A static constructor runs before the first instance is created, so CurrentLevel is
        /// already "unitTest" when NUnit creates the fixture and calls Setup.
        /// </summary>
        static SaveLoadTest()
        {
            Game.LevelConfiguration.CurrentLevel = "unitTest";
        }
        /// <summary>
        /// NUnit runs this before every test; it only forwards to the base class setup.
        /// </summary>
        [SetUp]
        public void Setup()
        {
            base.Setup();
        }

        /// <summary>
        /// Round-trips the untouched unitTest scene and expects InitialNodesCount nodes both before
        /// and after.
        /// </summary>
        [UnityTest]
        public IEnumerator TestSimpleLoad()
        {
            SetupScene();

            nodesCount = InitialNodesCount;
            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

            SaveLoad();

            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            yield return null;
        }

        /// <summary>
        /// Loads each listed level in turn on the same scene and round-trips it. Only
        /// AssertionException is caught, so a failed check on one level is logged and the loop
        /// moves on to the next level. Any other exception ends the test at once. allOk records a
        /// failure and is asserted only after every level has been tried, and the frame wait
        /// between levels lets the scene settle after each load.
        /// </summary>
        [UnityTest]
        public IEnumerator LevelsSaveLoad()
        {
            SetupScene();

            bool allOk = true;
            List<string> levelNames = new List<string>() {
                "tutorial1", "unitTest", "tutorial2", "trainMovementTest", "shuntingTest", "gameBoardTest", "debug"
            };

            foreach (string levelName in levelNames)
            {
                Game.GameController.Current.LevelController.LoadLevelFromFile(levelName);

                try
                {
                    SaveLoad();
                    Debug.Log("Succeeded for " + levelName);
                }
                catch (AssertionException e)
                {
                    Debug.LogError(string.Format("Failed for {0}: {1}", levelName, e));
                    allOk = false;
                }
                yield return new WaitForEndOfFrame();
            }

            Assert.IsTrue(allOk);
            yield return null;
        }

        /// <summary>
        /// Loads a single level and passes if SaveLoad throws nothing, so a failure points at this
        /// one level rather than at the whole list.
        /// </summary>
        [UnityTest]
        public IEnumerator Tutorial1SaveLoad()
        {
            SetupScene();

            Game.GameController.Current.LevelController.LoadLevelFromFile("tutorial1");
            SaveLoad();
            yield return null;
        }

        [UnityTest]
        public IEnumerator Tutorial2SaveLoad()
        {
            SetupScene();

            Game.GameController.Current.LevelController.LoadLevelFromFile("tutorial2");
            SaveLoad();
            yield return null;
        }

        /// <summary>
        /// The Ignore attribute makes NUnit skip this test and report the given reason; the same
        /// applies to Level2SaveLoad.
        /// </summary>
        [UnityTest]
        [Ignore("Saving is not supported for this level")]
        public IEnumerator Level1SaveLoad()
        {
            SetupScene();

            Game.GameController.Current.LevelController.LoadLevelFromFile("level1");
            SaveLoad();
            yield return null;
        }

        [UnityTest]
        [Ignore("Saving is not supported for this level")]
        public IEnumerator Level2SaveLoad()
        {
            SetupScene();

            Game.GameController.Current.LevelController.LoadLevelFromFile("level2");
            SaveLoad();
            yield return null;
        }

        [UnityTest]
        public IEnumerator TrainmovementtestSaveLoad()
        {
            SetupScene();

            Game.GameController.Current.LevelController.LoadLevelFromFile("trainMovementTest");
            SaveLoad();
            yield return null;
        }

        [UnityTest]
        public IEnumerator ShuntingtestSaveLoad()
        {
            SetupScene();

            Game.GameController.Current.LevelController.LoadLevelFromFile("shuntingTest");
            SaveLoad();
            yield return null;
        }

        [UnityTest]
        public IEnumerator GameboardtestSaveLoad()
        {
            SetupScene();

            Game.GameController.Current.LevelController.LoadLevelFromFile("gameBoardTest");
            SaveLoad();
            yield return null;
        }

        [UnityTest]
        public IEnumerator DebugSaveLoad()
        {
            SetupScene();
            Game.GameController.Current.LevelController.LoadLevelFromFile("debug");
            SaveLoad();
            yield return null;
        }

        /// <summary>
        /// The campaign level is round-tripped only here; it is not in the LevelsSaveLoad list.
        /// </summary>
        [UnityTest]
        public IEnumerator CampaignSaveLoad()
        {
            SetupScene();
            Game.GameController.Current.LevelController.LoadLevelFromFile("campaign");
            SaveLoad();
            yield return null;
        }

        /// <summary>
        /// Builds a short track through the build-mode UI, then checks the node count and the state
        /// of one track across SaveLoad.
        /// </summary>
        [UnityTest]
        public IEnumerator TestUnfinishedTrackLoad()
        {
            SetupScene();

            nodesCount = InitialNodesCount;
            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

            GameController.LevelController.SwitchToBuildMode();
            // build part of a track
            GameController.GameGrid.SetTypeToBuild(Game.Board.Build.GameGrid.TypeToBuild.Track);
            // Each click coroutine is yielded, so it runs to its end before the next click starts.
            // The right click at 0,0 comes after the last track point.
            yield return LeftClick(3, 5);
            yield return LeftClick(4, 6);
            yield return LeftClick(4, 7);
            yield return RightClick(0, 0);

            // 2 tracks, 1 switch
            nodesCount += 3;
            // With N initial nodes the expected total is now N + 3, and the same figure must still
            // hold after SaveLoad.
            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            SaveLoad();
            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            // The cell 4,6 lies on the built track, and its Track must still be active after
            // loading.
            var boardTrack = GetBoardTrackFromGrid(4, 6);
            Assert.IsTrue(boardTrack.Track.Active);

            yield return null;
        }

        /// <summary>
        /// Same as TestUnfinishedTrackLoad but with a fourth point at 4,8. The expected count is
        /// still initial + 3, so the extra click must add no node, and the reloaded layout must
        /// agree.
        /// </summary>
        [UnityTest]
        public IEnumerator TestMultipleGridPointsLoad()
        {
            SetupScene();

            nodesCount = InitialNodesCount;
            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

            GameController.LevelController.SwitchToBuildMode();
            // build part of a track
            GameController.GameGrid.SetTypeToBuild(Game.Board.Build.GameGrid.TypeToBuild.Track);
            yield return LeftClick(3, 5);
            yield return LeftClick(4, 6);
            yield return LeftClick(4, 7);
            yield return LeftClick(4, 8);
            yield return RightClick(0, 0);

            // 2 tracks, 1 switch
            nodesCount += 3;
            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            SaveLoad();
            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            var boardTrack = GetBoardTrackFromGrid(4, 6);
            Assert.IsTrue(boardTrack.Track.Active);

            yield return null;
        }


        /// <summary>
        /// Bulldozes part of the existing line, builds a loop around that spot and checks that the
        /// loop survives SaveLoad.
        /// </summary>
        [UnityTest]
        public IEnumerator CycleLoad()
        {
            SetupScene();

            nodesCount = InitialNodesCount;
            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            
            GameController.LevelController.SwitchToBuildMode();
            // build profitable cycle
            GameController.GameGrid.SetTypeToBuild(Game.Board.Build.GameGrid.TypeToBuild.Bulldoze);
            // Bulldozing from 3,10 to 3,11 is expected to raise the node count by one. The
            // semaphore is then placed and checked at 3,9.
            yield return LeftClick(3, 10);
            yield return LeftClick(3, 11);
            nodesCount++;
            PlaceAndTestSemaphoreEast(3, 9);

            GameController.GameGrid.SetTypeToBuild(Game.Board.Build.GameGrid.TypeToBuild.Track);
            // The new track runs from 3,10 through 2,11, 1,11 and 0,10 to 0,8. nodesCount is not
            // changed for it or for the second semaphore, so the next assertion expects the total
            // to stay as it was after the bulldoze.
            yield return LeftClick(3, 10);
            yield return LeftClick(2, 11);
            yield return LeftClick(1, 11);
            yield return LeftClick(0, 10);
            yield return LeftClick(0, 8);
            yield return RightClick(0, 0);
            PlaceAndTestSemaphoreEast(0, 9);

            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

            SaveLoad();
            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

            // After loading, both the join at 0,10 and the track at 3,11 must be active.
            var boardTrack = GetBoardTrackFromGrid(0, 10); // join
            Assert.IsTrue(boardTrack.Track.Active);
            var boardTrack1 = GetBoardTrackFromGrid(3, 11); // track
            Assert.IsTrue(boardTrack1.Track.Active);

            yield return null;
        }

        /// <summary>
        /// Drives the node count up and down by building and bulldozing. With N initial nodes the
        /// expected totals run N+1, N, N+3, N+8 and back to N+3 before SaveLoad.
        /// </summary>
        [UnityTest]
        public IEnumerator TestJoinTracksNormalizing()
        {
            SetupScene();

            nodesCount = InitialNodesCount;
            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

            GameController.LevelController.SwitchToBuildMode();
            // build profitable cycle
            GameController.GameGrid.SetTypeToBuild(Game.Board.Build.GameGrid.TypeToBuild.Bulldoze);
            // Bulldozing from 3,9 to 3,15 is expected to add one node.
            yield return LeftClick(3, 9);
            yield return LeftClick(3, 15);
            nodesCount++;
            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

            GameController.GameGrid.SetTypeToBuild(Game.Board.Build.GameGrid.TypeToBuild.Track);
            // The track from 3,9 via 1,11 and 1,13 back to 3,15 is expected to leave one node
            // fewer than there was after the bulldoze.
            yield return LeftClick(3, 9);
            yield return LeftClick(1, 11);
            yield return LeftClick(1, 13);
            yield return LeftClick(3, 15);
            nodesCount--;
            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            // The track from 2,14 to 5,14 adds three nodes.
            yield return LeftClick(2, 14);
            yield return LeftClick(5, 14);
            nodesCount += 3;
            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            // The track from 3,15 to 4,14 adds five nodes. Bulldozing the same two cells right
            // after is expected to remove exactly those five, which brings the total back to its
            // value before this track.
            yield return LeftClick(3, 15);
            yield return LeftClick(4, 14);
            nodesCount += 5;
            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

            GameController.GameGrid.SetTypeToBuild(Game.Board.Build.GameGrid.TypeToBuild.Bulldoze);
            yield return LeftClick(3, 15);
            yield return LeftClick(4, 14);
            nodesCount -= 5;
            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

            SaveLoad();
            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

            // The track at 2,14, built before the removed one, must remain active after loading.
            var boardTrack = GetBoardTrackFromGrid(2, 14);
            Assert.IsTrue(boardTrack.Track.Active);

            yield return null;
        }
    }
}
