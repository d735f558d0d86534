/*
 * Play-mode tests drive one GridCell, the cell at grid position (0, 0), through its
 * track-connection and building-rule methods and assert the expected answers. Each test builds the
 * scene with SetupScene, activates the whole board and fetches the cell. It then checks that the
 * cell starts with no track connections. After that it adds or removes connections and sets
 * content step by step, asserting after each step. State carries from one step to the next within
 * a test, so the order of calls in each test is part of what is checked. Setup fixes the level
 * name before the inherited setup runs.
 */
using System.Collections;
using System.Linq;
using NUnit.Framework;
using UnityEngine.TestTools;
using Game;
using Game.Board.Build;
using static Game.Railroad.Semaphore;


namespace IntegrationTests
{
    /// <summary>
    /// Derives from BaseBuildTest, which supplies the Setup and SetupScene calls used below.
    /// </summary>
    public class GridCellTest : BaseBuildTest
    {

        [SetUp]
        public void Setup()
        {
            // The level name is assigned first and the inherited setup runs after it; swapping
            // these two lines would run base setup while CurrentLevel still holds its previous
            // value.
            LevelConfiguration.CurrentLevel = "gameBoardTest";
            base.Setup();
        }

        [UnityTest]
        public IEnumerator TestAddConnection()
        {
            // The scene is set up first; the board and grid are read through GameController only
            // after that.
            SetupScene();
            GameController.GameBoard.ActivateAll();
            // Every test in this class works on the cell at (0, 0).
            GridCell gridCell = GameController.GameGrid.GetGridCell(0, 0);
            // A fresh cell must hold 0 for Track, because every later check assumes nothing was
            // connected beforehand.
            Assert.AreEqual(0, gridCell.Connections[GridCell.ConnectionType.Track]);

            // After only E is added, HasConnection must report E alone; the seven asserts after
            // the E check cover each other direction, so a stray bit for any of them fails the
            // test.
            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.E);

            Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.E));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Sw));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.S));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Ne));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Se));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.N));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Nw));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.W));

            // Yielding once makes the method an iterator, which UnityTest requires; all asserts
            // above run before the first yield.
            yield return null;
        }


        [UnityTest]
        public IEnumerator TestRemoveConnection()
        {
            SetupScene();
            GameController.GameBoard.ActivateAll();
            GridCell gridCell = GameController.GameGrid.GetGridCell(0, 0);
            Assert.AreEqual(0, gridCell.Connections[GridCell.ConnectionType.Track]);

            // Four directions are set up so removal can be checked against neighbours that must
            // stay: E, W, N and Nw are on, and Ne, Sw, S and Se are off.
            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.E);
            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.W);
            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.N);
            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.Nw);

            Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.E));
            Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.W));
            Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.N));
            Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Nw));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Ne));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Sw));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.S));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Se));

            // Removing N must clear only N, leaving E, W and Nw set.
            gridCell.RemoveConnection(GridCell.ConnectionType.Track, GridDirection.N);

            Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.E));
            Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.W));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.N));
            Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Nw));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Ne));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Sw));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.S));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Se));


            // E is removed next, leaving W and Nw.
            gridCell.RemoveConnection(GridCell.ConnectionType.Track, GridDirection.E);
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.E));
            Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.W));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.N));
            Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Nw));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Ne));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Sw));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.S));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Se));

            // N is already gone, so this second removal must change nothing; the asserts match the
            // previous block exactly.
            gridCell.RemoveConnection(GridCell.ConnectionType.Track, GridDirection.N);
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.E));
            Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.W));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.N));
            Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Nw));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Ne));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Sw));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.S));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Se));

            // Ne was never added, so removing it must also leave W and Nw unchanged.
            gridCell.RemoveConnection(GridCell.ConnectionType.Track, GridDirection.Ne);
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.E));
            Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.W));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.N));
            Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Nw));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Ne));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Sw));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.S));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Se));

            // Once Nw goes, W is the only connection left, and it must survive every removal
            // above.
            gridCell.RemoveConnection(GridCell.ConnectionType.Track, GridDirection.Nw);
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.E));
            Assert.IsTrue(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.W));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.N));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Nw));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Ne));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Sw));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.S));
            Assert.IsFalse(gridCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Se));

            yield return null;
        }


        [UnityTest]
        public IEnumerator TestConnectionCount()
        {
            SetupScene();
            GameController.GameBoard.ActivateAll();
            GridCell gridCell = GameController.GameGrid.GetGridCell(0, 0);
            // ConnectionsCount gives the number of track directions set; an empty cell gives 0.
            Assert.AreEqual(0, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));

            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.E);
            Assert.AreEqual(1, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));

            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.W);
            Assert.AreEqual(2, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));

            // W is already present, so adding it again must leave the count at 2, not 3; a
            // duplicate add is not counted twice.
            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.W);
            Assert.AreEqual(2, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));

            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.Sw);
            Assert.AreEqual(3, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));

            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.Nw);
            Assert.AreEqual(4, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));

            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.N);
            Assert.AreEqual(5, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));

            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.Ne);
            Assert.AreEqual(6, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));

            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.Se);
            Assert.AreEqual(7, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));

            // With all eight directions exercised in this class set, the count reaches 8.
            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.S);
            Assert.AreEqual(8, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));

            yield return null;
        }


        [UnityTest]
        public IEnumerator TestCanBuildSemaphoreThere()
        {
            SetupScene();
            GameController.GameBoard.ActivateAll();
            GridCell gridCell = GameController.GameGrid.GetGridCell(0, 0);
            Assert.AreEqual(0, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));

            // A single E connection must allow a manual semaphore.
            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.E);
            Assert.IsTrue(gridCell.CanBuildSemaphoreThere(SemaphoreType.Manual));

            // E plus W, a straight line through the cell, still allows it.
            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.W);
            Assert.IsTrue(gridCell.CanBuildSemaphoreThere(SemaphoreType.Manual));

            // Adding Ne to E and W must forbid it.
            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.Ne);
            Assert.IsFalse(gridCell.CanBuildSemaphoreThere(SemaphoreType.Manual));
            // Writing 0 into the Track entry, the value a fresh cell holds, clears E, W and Ne, so
            // the next case starts from Ne alone.
            gridCell.Connections[GridCell.ConnectionType.Track] = 0;

            // Ne by itself must also be rejected.
            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.Ne);
            Assert.IsFalse(gridCell.CanBuildSemaphoreThere(SemaphoreType.Manual));

            // With automatic semaphore content placed on the cell, a manual semaphore is still
            // rejected.
            gridCell.SetContent(GridCell.ContentType.AutoSemaphoreEast);
            Assert.IsFalse(gridCell.CanBuildSemaphoreThere(SemaphoreType.Manual));

            yield return null;
        }

        [UnityTest]
        public IEnumerator TestNewTrackEndsHere()
        {
            SetupScene();
            GameController.GameBoard.ActivateAll();
            GridCell gridCell = GameController.GameGrid.GetGridCell(0, 0);
            Assert.AreEqual(0, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));

            // With no track at all, auto semaphore content alone makes NewTrackEndsHere true.
            gridCell.SetContent(GridCell.ContentType.AutoSemaphoreEast);
            Assert.IsTrue(gridCell.NewTrackEndsHere());

            // Setting the content back to Null on a cell with no track gives false.
            gridCell.SetContent(GridCell.ContentType.Null);
            Assert.IsFalse(gridCell.NewTrackEndsHere());

            // One track connection with Null content makes it true again, so either content or
            // track is enough.
            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.E);
            Assert.IsTrue(gridCell.NewTrackEndsHere());

            yield return null;
        }

        [UnityTest]
        public IEnumerator TestCanBuildNewTrackHere()
        {
            SetupScene();
            GameController.GameBoard.ActivateAll();
            GridCell gridCell = GameController.GameGrid.GetGridCell(0, 0);
            Assert.AreEqual(0, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));
            // An empty cell accepts a new track in direction E.
            Assert.IsTrue(gridCell.CanBuildNewTrackHere(GridDirection.E));

            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.E);
            // Once E exists, building E again is refused.
            Assert.IsFalse(gridCell.CanBuildNewTrackHere(GridDirection.E));

            // With only E present, S, Ne and Se are refused, while W, Nw and Sw are accepted.
            Assert.IsFalse(gridCell.CanBuildNewTrackHere(GridDirection.S));
            Assert.IsFalse(gridCell.CanBuildNewTrackHere(GridDirection.Ne));
            Assert.IsFalse(gridCell.CanBuildNewTrackHere(GridDirection.Se));
            Assert.IsTrue(gridCell.CanBuildNewTrackHere(GridDirection.W));
            Assert.IsTrue(gridCell.CanBuildNewTrackHere(GridDirection.Nw));
            Assert.IsTrue(gridCell.CanBuildNewTrackHere(GridDirection.Sw));

            // With both E and W set, N is refused but Ne, refused with E alone, is now accepted;
            // the answer depends on the whole set of connections, not on the queried direction
            // alone.
            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.W);
            Assert.IsFalse(gridCell.CanBuildNewTrackHere(GridDirection.N));
            Assert.IsTrue(gridCell.CanBuildNewTrackHere(GridDirection.Ne));

            yield return null;
        }

        [UnityTest]
        public IEnumerator TestCanBuildNewTrackHere2()
        {
            SetupScene();
            GameController.GameBoard.ActivateAll();
            GridCell gridCell = GameController.GameGrid.GetGridCell(0, 0);
            Assert.AreEqual(0, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));

            // E, Nw and Sw make a cell where W, accepted with E alone in the previous test, must
            // be refused.
            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.E);
            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.Nw);
            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.Sw);
            Assert.IsFalse(gridCell.CanBuildNewTrackHere(GridDirection.W));

            yield return null;
        }

        [UnityTest]
        public IEnumerator TestCanBuildTrackFromThereFromSemaphore()
        {
            SetupScene();
            GameController.GameBoard.ActivateAll();
            GridCell gridCell = GameController.GameGrid.GetGridCell(0, 0);
            // Shunting semaphore content is set before any track, so the checks below run with it
            // in place.
            gridCell.SetContent(GridCell.ContentType.ShuntingSemaphoreEast);
            Assert.AreEqual(0, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));
            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.E);
            // With the semaphore and one E connection, building onward from this cell is allowed;
            // adding W then makes it false.
            Assert.IsTrue(gridCell.CanBuildTrackFromThere());
            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.W);
            Assert.IsFalse(gridCell.CanBuildTrackFromThere());

            yield return null;
        }
        
        [UnityTest]
        public IEnumerator TestCanBuildTrackFromThereFromSwitch()
        {
            SetupScene();
            GameController.GameBoard.ActivateAll();
            GridCell gridCell = GameController.GameGrid.GetGridCell(0, 0);
            Assert.AreEqual(0, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));
            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.E);
            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.W);
            // Without special content, a straight E-W pair allows building from the cell, and
            // adding a third branch Ne still allows it.
            Assert.IsTrue(gridCell.CanBuildTrackFromThere());
            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.Ne);
            Assert.IsTrue(gridCell.CanBuildTrackFromThere());
            // A fourth connection, Sw, makes it false.
            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.Sw);
            Assert.IsFalse(gridCell.CanBuildTrackFromThere());

            yield return null;
        }
        
        [UnityTest]
        public IEnumerator TestCanBuildTrackFromThereFromSwitch2()
        {
            SetupScene();
            GameController.GameBoard.ActivateAll();
            GridCell gridCell = GameController.GameGrid.GetGridCell(0, 0);
            Assert.AreEqual(0, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));
            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.E);
            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.W);
            Assert.IsTrue(gridCell.CanBuildTrackFromThere());
            // This test mirrors the previous one with the other diagonal pair: Nw keeps the answer
            // true, and Se then makes it false.
            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.Nw);
            Assert.IsTrue(gridCell.CanBuildTrackFromThere());
            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.Se);
            Assert.IsFalse(gridCell.CanBuildTrackFromThere());

            yield return null;
        }
        
        [UnityTest]
        public IEnumerator TestCanBuildTrackFromThereFromPlatform()
        {
            SetupScene();
            GameController.GameBoard.ActivateAll();
            GridCell gridCell = GameController.GameGrid.GetGridCell(0, 0);
            // With Platform content the answer is false at zero, one and two connections.
            gridCell.SetContent(GridCell.ContentType.Platform);
            Assert.AreEqual(0, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));
            Assert.IsFalse(gridCell.CanBuildTrackFromThere());
            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.E);
            Assert.IsFalse(gridCell.CanBuildTrackFromThere());
            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.W);
            Assert.IsFalse(gridCell.CanBuildTrackFromThere());

            yield return null;
        }

        [UnityTest]
        public IEnumerator TestPossibleTrackDirectionsFromSemaphore()
        {
            SetupScene();
            GameController.GameBoard.ActivateAll();
            GridCell gridCell = GameController.GameGrid.GetGridCell(0, 0);
            gridCell.SetContent(GridCell.ContentType.ShuntingSemaphoreEast);
            Assert.AreEqual(0, gridCell.ConnectionsCount(GridCell.ConnectionType.Track));
            // With a shunting semaphore facing east and no track, two directions are offered;
            // Count comes from System.Linq over the returned sequence.
            var possibleDirections = gridCell.PossibleTrackDirections();
            Assert.AreEqual(2, possibleDirections.Count());
            // After E is connected, only one direction remains.
            gridCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.E);
            possibleDirections = gridCell.PossibleTrackDirections();
            Assert.AreEqual(1, possibleDirections.Count());

            yield return null;
        }
    }
}
