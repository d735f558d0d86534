/*
 * Gives build-mode tests helpers that act on grid cells by row and column. Coroutines simulate
 * left and right mouse releases on a cell, and assertion helpers check a cell's track value,
 * content, connections and track ends. Semaphore placement helpers also check the node count, and
 * further shortcuts handle routing and spawning trains. The placement helpers keep a running node
 * total in nodesCount, which a derived test sets before placing; while it stays at zero, no count
 * is checked.
 */
using System.Collections;
using System.Linq;
using Game.Board;
using Game.Board.Build;
using NUnit.Framework;
using UnityEngine;
using NodeRepository = Game.NodeRepository;

namespace IntegrationTests
{
    /// <summary>
    /// NOTES:
    /// Nodes [0-25) are the standard grid in square form - 5 wide
    /// </summary>
    public abstract class BaseBuildTest : BaseIntegrationTest
    {
        /// <summary>
        /// The node count of the bare 5 by 5 grid (5 × 5 = 25), for derived tests to start
        /// nodesCount from.
        /// </summary>
        protected const int InitialNodesCount = 25;

        /// <summary>
        /// The expected node total; zero, the default, turns off the node-count checks in the
        /// placement helpers.
        /// </summary>
        protected int nodesCount;

        #region Helpers

        /// <summary>
        /// A coroutine that waits for the end of the frame and then sends a left mouse release to
        /// the cell, so a test yields it to let the current frame finish first.
        /// </summary>
        protected IEnumerator LeftClick(int row, int column)
        {
            yield return new WaitForEndOfFrame();
            GameController.GameGrid.CellMouseUpAsButton(GameController.GameGrid.GetGridCell(row, column));
        }

        /// <summary>
        /// The same as LeftClick but with the right button; called with no arguments, it targets
        /// the cell at row 0, column 0.
        /// </summary>
        protected IEnumerator RightClick(int row = 0, int column = 0)
        {
            yield return new WaitForEndOfFrame();
            GameController.GameGrid.CellMouseUpRightButton(GameController.GameGrid.GetGridCell(row, column));
        }

        #region Test

        protected void TestCellTrack(int row, int column, char c = '\0')
        {
            // The null character means no track is expected, so the cell's track value must be 0;
            // any other character is looked up in TrackDefinition.PossibleTracks and compared with
            // the cell's stored value.
            var result = c == '\0' ? 0 : TrackDefinition.PossibleTracks[c];

            Assert.AreEqual(result, GameController.GameGrid.GetGridCell(row, column).Connections[GridCell.ConnectionType.Track]);
        }

        protected void TestCellContent(int row, int column, GridCell.ContentType type)
        {
            Assert.AreEqual(type, GameController.GameGrid.GetGridCell(row, column).Content);
        }

        protected void TestCellHasConnection(int row, int column, GridDirection direction)
        {
            Assert.IsTrue(GameController.GameGrid.GetGridCell(row, column).HasConnection(GridCell.ConnectionType.Track, direction));
        }

        protected void TestCellConnectionCount(int row, int column, int count)
        {
            Assert.AreEqual(count, GameController.GameGrid.GetGridCell(row, column).ConnectionsCount(GridCell.ConnectionType.Track));
        }

        /// <summary>
        /// Passes only if the cell connects toward direction and has no other track connection.
        /// </summary>
        protected void TestCellHasOnlyConnection(int row, int column, GridDirection direction)
        {
            TestCellHasConnection(row, column, direction);
            TestCellConnectionCount(row, column, 1);
        }

        /// <summary>
        /// Here direction points away from the track: the cell must have exactly one track
        /// connection, on the opposite side.
        /// </summary>
        protected void TestEndOfTrack(int row, int column, GridDirection direction)
        {
            var cell = GameController.GameGrid.GetGridCell(row, column);
            TestCellConnectionCount(row, column, 1);
            Assert.IsTrue(cell.HasConnection(GridCell.ConnectionType.Track, direction.Opposite()));
            var boardTrack = GetBoardTrackFromGrid(row, column);
            // EndPoints[0] is taken when this cell is the board track's first grid point and
            // EndPoints[1] otherwise; the chosen end must be a TrackEnd that links back to the
            // track.
            var trackEnd = cell.GetPoint() == boardTrack.GridTrackPoints.First()
                ? boardTrack.Track.EndPoints[0]
                : boardTrack.Track.EndPoints[1];
            Assert.IsNotNull(trackEnd);
            Assert.IsTrue(trackEnd is Game.Railroad.TrackEnd);
            Assert.IsTrue(trackEnd.Connections.Contains(boardTrack.Track));
        }

        protected void SelectSemaphoreAndTestDestinations(int row, int column, int expectedDestinationCount)
        {
            // Selecting the semaphore node makes the routing controller offer destinations, and
            // their count must match the expected value.
            GameController.NodeSelected(GetBoardSemaphore(row, column).Semaphore);
            Assert.AreEqual(expectedDestinationCount, GameController.RoutingController.GetPossibleDestinations().Count);
        }

        protected void RouteToTrackAt(int row, int column)
        {
            // Passes the track in that cell to ConnectionSelected.
            GameController.ConnectionSelected(GetBoardTrackFromGrid(row, column).Track);
        }

        protected BoardTrack GetBoardTrackFromGrid(int row, int column)
        {
            return GameController.GameGrid.GetGridCell(row, column).GetBoardTrack();
        }

        protected void PlaceAndTestSemaphoreEast(int row, int column)
        {
            GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.AutoSemaphore);
            GameController.GameGrid.CellMouseUpAsButton(GameController.GameGrid.GetGridCell(row, column));
            Assert.AreEqual(GridCell.ContentType.AutoSemaphoreEast, GameController.GameGrid.GetGridCell(row, column).Content);
            // Node counts are checked only after a test has set nodesCount; each placement must
            // add two nodes, so a count of 25 must become 27.
            if (nodesCount > 0)
            {
                // Expect two nodes were added.
                nodesCount += 2;
                Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            }
        }

        protected void PlaceAndTestSemaphoreWest(int row, int column)
        {
            GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.AutoSemaphore);
            GameController.GameGrid.CellMouseUpAsButton(GameController.GameGrid.GetGridCell(row, column));
            // The first click places the semaphore facing east, as in PlaceAndTestSemaphoreEast;
            // clicking the same cell again is what gives AutoSemaphoreWest.
            GameController.GameGrid.CellMouseUpAsButton(GameController.GameGrid.GetGridCell(row, column));
            Assert.AreEqual(GridCell.ContentType.AutoSemaphoreWest, GameController.GameGrid.GetGridCell(row, column).Content);
            if (nodesCount > 0)
            {
                // Expect two nodes were added.
                nodesCount += 2;
                Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            }
        }

        protected void TestDestinationNotPresent(int row, int column)
        {
            // Asserts that the cell is not among the grid's current build destinations.
            CollectionAssert.DoesNotContain(GameController.GameGrid.GetBuildDestinations(), GameController.GameGrid.GetGridCell(row, column));
        }

        #endregion

        protected void SpawnTrain(int row, int column)
        {
            var track = GetBoardTrackFromGrid(row, column);
            // Spawns a debug train on the track in that cell.
            GameController.TrainController.SpawnDebugTrain(track.Track);
        }

        #endregion
    }
}
