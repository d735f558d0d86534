/*
 * Play-mode tests for the bulldoze tool on the "unitTest" level. Each test builds the scene and
 * switches to build mode. Some tests first lay track or place semaphores, then click grid cells
 * with a build type selected and check the result. Every test starts its expected node counter,
 * nodesCount, from InitialNodesCount and shifts it by the change each step should cause. It then
 * compares the counter with NodeRepository.GetNodes().Count. Cell state is checked with the
 * inherited helpers for track characters, cell content, end-of-track directions and sole
 * connections.
 */
using System.Collections;
using Game;
using Game.Board;
using Game.Board.Build;
using Game.Railroad;
using NUnit.Framework;
using UnityEngine;
using UnityEngine.TestTools;
using UnityEngine.UI;

namespace IntegrationTests
{
	/// <summary>
	/// Scene setup, the click coroutines, the nodesCount counter and the cell assertions all come
	/// from BaseBuildTest. nodesCount is shared state, so every test resets it before acting and
	/// then tracks the expected total step by step.
	/// </summary>
	public class BulldozeTest : BaseBuildTest
	{
		/// <summary>
		/// A static constructor runs once, before the type is first used. This sets the level name
		/// before NUnit creates the fixture or runs any SetUp.
		/// </summary>
		static BulldozeTest()
		{
			LevelConfiguration.CurrentLevel = "unitTest";
		}

		/// <summary>
		/// Runs before every test in this fixture and defers all preparation to
		/// BaseBuildTest.Setup.
		/// </summary>
		[SetUp]
		public void Setup()
		{
			base.Setup();
		}

		[UnityTest]
		public IEnumerator BulldozeSemaphoreWithRightClick()
		{
			// Every test starts the same way: build the scene, enter build mode and reset the
			// expected count. As a result, no test depends on what an earlier test left in
			// nodesCount.
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			// With AutoSemaphore selected rather than Bulldoze, the right click on the placed
			// semaphore is expected to remove it. This gives the same outcome that the next test
			// gets from the Bulldoze tool with a left click.
			PlaceAndTestSemaphoreEast(3, 11);
			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.AutoSemaphore);
			yield return RightClick(3, 11);

			// Removing the semaphore should take two nodes out of the repository, measured against
			// nodesCount as it stands after PlaceAndTestSemaphoreEast.
			nodesCount -= 2;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			// The cell must fall back to plain track, given here as the '-' character.
			TestCellTrack(3, 11, '-');

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeSemaphore()
		{
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			// Same placement as the right-click test, but removed through the Bulldoze type with a
			// left click. The expected node drop is again two.
			PlaceAndTestSemaphoreEast(3, 11);
			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			yield return LeftClick(3, 11);

			nodesCount -= 2;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			TestCellTrack(3, 11, '-');

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeLockedSemaphore()
		{
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			// (3,4) holds a semaphore that belongs to the level layout. Bulldozing it is expected
			// to change nothing: the count stays at its start value and the cell keeps
			// AutoSemaphoreEast.
			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			yield return LeftClick(3, 4);

			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
			TestCellContent(3, 4, GridCell.ContentType.AutoSemaphoreEast);

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeStraightTrack()
		{
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			// Two clicks mark the span to bulldoze: the first click at (3,11), the second at
			// (3,15) on the same row.
			yield return LeftClick(3, 11);
			yield return LeftClick(3, 15);

			// Cutting out the middle of the straight run leaves two track ends, so one node more
			// is expected. With a start value of N, the count goes from N to N+1.
			nodesCount++;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
			
			// The cells strictly between the clicks are checked with TestCellTrack's default
			// expectation. This contrasts with the explicit '-' used elsewhere for track that must
			// remain. The clicked cells are checked as ends below.
			TestCellTrack(3, 12);
			TestCellTrack(3, 13);
			TestCellTrack(3, 14);

			// The end-of-track checks in this file come after a wait for the end of the frame,
			// rather than straight after the clicks.
			yield return new WaitForEndOfFrame();

			// (3,11) is expected to be an end facing E and (3,15) an end facing W, both pointing
			// towards the removed span.
			TestEndOfTrack(3, 11, GridDirection.E);
			TestEndOfTrack(3, 15, GridDirection.W);

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeStraightTrackOpposite()
		{
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			// Same cut as the previous test but clicked from east to west. The result must not
			// depend on click order: the count still rises by one, from N to N+1.
			yield return LeftClick(3, 11);
			yield return LeftClick(3, 9);

			nodesCount++;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			TestCellTrack(3, 10);

			yield return new WaitForEndOfFrame();

			TestEndOfTrack(3, 9, GridDirection.E);
			TestEndOfTrack(3, 11, GridDirection.W);

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeSemaphoreAtTheEastEnd()
		{
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			// Lays a path (3,5) → (4,6) → (4,7), which ends in open track at (4,7).
			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);
			yield return LeftClick(3, 5);
			yield return LeftClick(4, 6);
			yield return LeftClick(4, 7);
			// The right click at (0,0) follows the last track point. After it, the new path is
			// counted as three extra nodes, so the count moves from N to N+3.
			yield return RightClick(0, 0);

			nodesCount += 3;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.AutoSemaphore);
			yield return LeftClick(4, 7);

			// A semaphore on the last cell of the path adds only one node, giving N+4. Compare
			// this with the two nodes a semaphore adds in mid-track in the allocated-track test.
			nodesCount++;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			yield return LeftClick(4, 7);

			// Bulldozing the end semaphore takes back exactly that one node, so the count returns
			// to N+3.
			nodesCount--;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			yield return new WaitForEndOfFrame();

			// (4,7) must stay a track end facing E once its semaphore is gone.
			TestEndOfTrack(4, 7, GridDirection.E);

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeSemaphoreAtTheWestEnd()
		{
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			// Mirror image of the east-end test: the path runs (3,7) → (4,6) → (4,5), so the open
			// end and the semaphore sit at the west.
			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);
			yield return LeftClick(3, 7);
			yield return LeftClick(4, 6);
			yield return LeftClick(4, 5);
			yield return RightClick(0, 0);

			nodesCount += 3;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.AutoSemaphore);
			yield return LeftClick(4, 5);

			nodesCount ++;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			yield return LeftClick(4, 5);

			nodesCount--;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			yield return new WaitForEndOfFrame();

			// After the removal, (4,5) should be a track end facing W.
			TestEndOfTrack(4, 5, GridDirection.W);

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeTrackFromTheEnd()
		{
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			// Builds a path (3,7) → (4,8) → (4,10) with a bend at (4,8), then bulldozes from the
			// bend to the far end.
			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);
			yield return LeftClick(3, 7);
			yield return LeftClick(4, 8);
			yield return LeftClick(4, 10);
			yield return RightClick(0, 0);

			nodesCount += 3;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			yield return LeftClick(4, 8);
			yield return LeftClick(4, 10);

			// The count stays at N+3. Shortening the track from its end neither adds nor removes
			// nodes in total.
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
			// Both cells past the bend are cleared, including the clicked end cell (4,10).
			TestCellTrack(4, 9);
			TestCellTrack(4, 10);

			yield return new WaitForEndOfFrame();

			// The bend cell (4,8) remains and becomes an end facing Ne.
			TestEndOfTrack(4, 8, GridDirection.Ne);

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeTrackFromTheEnd2()
		{
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);
			yield return LeftClick(3, 7);
			yield return LeftClick(4, 8);
			yield return LeftClick(4, 10);
			yield return RightClick(0, 0);

			nodesCount += 3;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			// Same layout as the previous test but bulldozed from the far end back to the bend.
			// The expected count, cleared cells and Ne end are identical, so click order must not
			// matter.
			yield return LeftClick(4, 10);
			yield return LeftClick(4, 8);


			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
			TestCellTrack(4, 9);
			TestCellTrack(4, 10);

			yield return new WaitForEndOfFrame();

			TestEndOfTrack(4, 8, GridDirection.Ne);

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeTrackFromTheEndOpposite()
		{
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);
			// Mirrored layout (3,10) → (4,9) → (4,7), cut from the west end back to the bend at
			// (4,9).
			yield return LeftClick(3, 10);
			yield return LeftClick(4, 9);
			yield return LeftClick(4, 7);
			yield return RightClick(0, 0);

			nodesCount += 3;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			yield return LeftClick(4, 7);
			yield return LeftClick(4, 9);

			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
			TestCellTrack(4, 8);
			TestCellTrack(4, 7);

			yield return new WaitForEndOfFrame();

			// With the mirrored layout, the remaining bend cell (4,9) should face Nw.
			TestEndOfTrack(4, 9, GridDirection.Nw);

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeTrackToSemaphore()
		{
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			// Bulldozes from plain track at (3,5) onto the level semaphore at (3,4). The semaphore
			// blocks removal of itself but not of adjacent track handling.
			yield return LeftClick(3, 5);
			yield return LeftClick(3, 4);

			// No node change is expected, and the semaphore cell keeps AutoSemaphoreEast.
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
			TestCellContent(3, 4, GridCell.ContentType.AutoSemaphoreEast);

			yield return new WaitForEndOfFrame();

			// (3,5) is expected to end up as a track end facing W, towards the semaphore side.
			TestEndOfTrack(3, 5, GridDirection.W);

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeTrackToSemaphoreOpposite()
		{
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			// Mirror of the previous test on the east side: the span runs from (3,20) onto the
			// level semaphore at (3,21), which faces West.
			yield return LeftClick(3, 20);
			yield return LeftClick(3, 21);

			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
			TestCellContent(3, 21, GridCell.ContentType.AutoSemaphoreWest);

			yield return new WaitForEndOfFrame();

			TestEndOfTrack(3, 20, GridDirection.E);

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeDestinationUnconnectedTracks()
		{
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			// The first cut, between (3,15) and (3,14), opens a gap. As in the straight-track
			// tests, this raises the count by one, to N+1.
			yield return LeftClick(3, 15);
			yield return LeftClick(3, 14);

			nodesCount++;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			// A fresh click at (3,14) is checked so that it offers no destination at (3,15) across
			// the gap.
			yield return LeftClick(3, 14);

			TestDestinationNotPresent(3, 15);

			// The right click separates the two probes. The reverse probe then starts from (3,15)
			// and must find no destination at (3,14).
			yield return RightClick(0, 0);

			yield return LeftClick(3, 15);

			TestDestinationNotPresent(3, 14);

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeTrackToUserSemaphore()
		{
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			// Unlike the locked level semaphores, this semaphore is placed during the test. The
			// end-of-frame wait comes before the bulldoze tool is selected.
			PlaceAndTestSemaphoreEast(3, 13);
			yield return new WaitForEndOfFrame();

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);

			yield return LeftClick(3, 11);
			yield return LeftClick(3, 13);

			// Bulldozing up to the placed semaphore leaves the node count where it stood after
			// placement. The semaphore itself is expected to stay.
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
			TestCellContent(3, 13, GridCell.ContentType.AutoSemaphoreEast);
			TestCellTrack(3, 12);

			yield return new WaitForEndOfFrame();

			// Only (3,12) is cleared, and the start cell (3,11) is expected to be an end facing E.
			TestEndOfTrack(3, 11, GridDirection.E);

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeNotStraightTrack()
		{
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);
			// Six points form one winding path over rows 3 to 5. The expected count rises by five,
			// from N to N+5.
			yield return LeftClick(3, 6);
			yield return LeftClick(4, 7);
			yield return LeftClick(4, 9);
			yield return LeftClick(5, 10);
			yield return LeftClick(5, 18);
			yield return LeftClick(3, 20);

			nodesCount += 5;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			// The two bulldoze clicks lie on different rows. The cleared cells on rows 4 and 5
			// show that removal follows the laid path around its bend, not a straight line between
			// the clicks.
			yield return LeftClick(4, 7);
			yield return LeftClick(5, 17);

			// As with a straight cut, taking out an inner stretch adds one node: N+5 becomes N+6.
			nodesCount ++;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			TestCellTrack(4, 8);
			TestCellTrack(4, 9);
			TestCellTrack(5, 10);
			TestCellTrack(5, 11);
			TestCellTrack(5, 12);
			TestCellTrack(5, 13);
			TestCellTrack(5, 16);

			yield return new WaitForEndOfFrame();

			// The clicked cells survive as ends: (5,17) faces W, and (4,7), the first bend after
			// the start, faces Ne.
			TestEndOfTrack(5, 17, GridDirection.W);
			TestEndOfTrack(4, 7, GridDirection.Ne);

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeTrackToSwtich()
		{
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);

			// Bulldozes the level track from (2,27) to (3,28), the cell where this branch meets
			// the other row.
			yield return LeftClick(2, 27);
			yield return LeftClick(3, 28);

			// Two nodes are expected to go, so the count moves from N to N-2.
			nodesCount -= 2;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			// (3,28) is expected to become a single '-' track.
			TestCellTrack(3, 28, '-');

			yield return new WaitForEndOfFrame();

			// (2,27) is expected to remain as a track end facing E.
			TestEndOfTrack(2, 27, GridDirection.E);

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeTrackToSwtichToSouth()
		{
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);
			// Adds a branch (3,7) → (2,8) → (2,10) off row 3, counted as three nodes (N+3).
			yield return LeftClick(3, 7);
			yield return LeftClick(2, 8);
			yield return LeftClick(2, 10);
			yield return RightClick(0, 0);

			nodesCount += 3;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);

			// The cut runs along row 3 from (3,9) back to the junction cell (3,7). It removes two
			// nodes, leaving N+1.
			yield return LeftClick(3, 9);
			yield return LeftClick(3, 7);

			nodesCount -= 2;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			// (3,8) is cleared, while (3,7) and (2,8) keep the branch shapes given by their
			// expected characters.
			TestCellTrack(3, 8);
			TestCellTrack(3, 7, 'ν');
			TestCellTrack(2, 8, 'ξ');

			yield return new WaitForEndOfFrame();

			// The row-3 remainder on the far side of the cut starts at (3,9) and faces W.
			TestEndOfTrack(3, 9, GridDirection.W);

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeTrackToSwtichToNorth()
		{
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);
			// Same as the south case, but the branch leaves through row 4 via (4,8). The expected
			// characters for (3,7) and (4,8) differ from the south case accordingly.
			yield return LeftClick(3, 7);
			yield return LeftClick(4, 8);
			yield return LeftClick(4, 10);
			yield return RightClick(0, 0);

			nodesCount += 3;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);

			yield return LeftClick(3, 9);
			yield return LeftClick(3, 7);

			nodesCount -= 2;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
			TestCellTrack(3, 8);
			TestCellTrack(3, 7, 'ς');
			TestCellTrack(4, 8, 'ο');

			yield return new WaitForEndOfFrame();

			TestEndOfTrack(3, 9, GridDirection.W);

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeTrackFromLockedSemaphore()
		{
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			// The span starts on the locked semaphore at (3,4) and ends at (3,6). The semaphore
			// itself stays and the count does not change.
			yield return LeftClick(3, 4);
			yield return LeftClick(3, 6);

			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
			TestCellContent(3, 4, GridCell.ContentType.AutoSemaphoreEast);
			// The semaphore's East reference must be cleared once the track it led to is gone. A
			// non-null value here would point at removed track.
			Assert.IsNull(GetBoardSemaphore(3, 4).Semaphore.East);

			TestCellTrack(3, 5);

			yield return new WaitForEndOfFrame();

			// (3,6) becomes the end of the remaining track, facing W towards the cleared cell
			// (3,5).
			TestEndOfTrack(3, 6, GridDirection.W);

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeTrackFromLockedSemaphore2()
		{
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			// Mirror of the previous test on the west-facing semaphore at (3,31). After the cut,
			// its West reference must be null.
			yield return LeftClick(3, 31);
			yield return LeftClick(3, 30);

			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
			TestCellContent(3, 31, GridCell.ContentType.AutoSemaphoreWest);
			Assert.IsNull(GetBoardSemaphore(3, 31).Semaphore.West);

			yield return new WaitForEndOfFrame();

			TestEndOfTrack(3, 30, GridDirection.E);

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeFromSwitch1()
		{
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			// Bulldozes from (3,28) westward to the semaphore at (3,26).
			yield return LeftClick(3, 28);
			yield return LeftClick(3, 26);

			// Three nodes are expected to go (N to N-3).
			nodesCount -= 3;

			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
			// (3,28) should show the 'ο' character, (3,27) is cleared, and the semaphore at (3,26)
			// keeps only its west connection.
			TestCellTrack(3, 28, 'ο');
			TestCellTrack(3, 27);
			TestCellContent(3, 26, GridCell.ContentType.AutoSemaphoreEast);
			TestCellHasOnlyConnection(3, 26, GridDirection.W);

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeFromSwitch2()
        {
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			// Same start cell as the previous test but ending at (2,26) on the other row. Three
			// nodes go again, and this time (3,28) must become '-'.
			yield return LeftClick(3, 28);
			yield return LeftClick(2, 26);

			nodesCount -= 3;

			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
			TestCellTrack(3, 28, '-');
			TestCellTrack(2, 27);
			TestCellContent(2, 26, GridCell.ContentType.AutoSemaphoreEast);

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeFromSwitchToSwitch()
		{
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);

			// The connector from (3,10) via (2,11) to (2,20) joins two existing lines. No right
			// click follows it.
			yield return LeftClick(3, 10);
			yield return LeftClick(2, 11);
			yield return LeftClick(2, 20);

			// This connector adds five nodes, more than the three seen for the single-ended paths
			// above. The count goes from N to N+5.
			nodesCount += 5;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			yield return LeftClick(3, 10);
			yield return LeftClick(2, 20);

			// Bulldozing the whole connector removes all five nodes, so the count returns to N.
			nodesCount -= 5;

			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
			// Both joined cells go back to their level characters: '-' at (3,10) and 'ξ' at
			// (2,20). (2,20) has the same character in the allocated-switch tests, where nothing
			// is removed.
			TestCellTrack(3, 10, '-');
			TestCellTrack(2, 20, 'ξ');
			TestCellTrack(2, 11);

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeToInvalidSwitch()
        {
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			// A long cut along row 3, from the locked semaphore at (3,4) to (3,19), the cell just
			// before the junction at (3,20).
			yield return LeftClick(3, 4);
			yield return LeftClick(3, 19);

			yield return new WaitForEndOfFrame();

			// Two nodes are expected to go (N to N-2).
			nodesCount -= 2;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			TestCellContent(3, 4, GridCell.ContentType.AutoSemaphoreEast);
			TestCellTrack(3, 5);
			TestCellTrack(3, 6);
			TestCellTrack(3, 18);
			TestCellTrack(3, 19);

			yield return new WaitForEndOfFrame();

			// Both (3,20) and (2,20) are expected to be ends facing W, each with only its east
			// connection left.
			TestEndOfTrack(3, 20, GridDirection.W);
			TestEndOfTrack(2, 20, GridDirection.W);

			TestCellHasOnlyConnection(3, 20, GridDirection.E);
			TestCellHasOnlyConnection(2, 20, GridDirection.E);

			// A further cut from (3,20) to (3,21) removes one more node (N-3). It leaves (3,21)
			// with only its east connection.
			yield return LeftClick(3, 20);
			yield return LeftClick(3, 21);
			nodesCount--;

			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
			TestCellTrack(3, 20);
			TestCellHasOnlyConnection(3, 21, GridDirection.E);

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeToInvalidSwitch2()
		{
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			// Cuts from the west-facing semaphore at (3,31) to (3,28), removing two nodes (N to
			// N-2).
			yield return LeftClick(3, 31);
			yield return LeftClick(3, 28);
			
			yield return new WaitForEndOfFrame();

			nodesCount -= 2;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			TestCellTrack(3, 28);

			yield return new WaitForEndOfFrame();

			// Both row ends west of the cleared cell, (3,27) and (2,27), are expected to face E.
			TestEndOfTrack(3, 27, GridDirection.E);
			TestEndOfTrack(2, 27, GridDirection.E);

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeToInvalidSwitch3()
		{
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			// Repeats the long cut of the earlier invalid-switch test, leaving the count at N-2.
			yield return LeftClick(3, 4);
			yield return LeftClick(3, 19);

			yield return new WaitForEndOfFrame();

			nodesCount -= 2;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			// Relays track from (2,20) through (3,19) to (3,4).
			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);
			yield return LeftClick(2, 20);

			yield return LeftClick(3, 19);
			yield return LeftClick(3, 4);

			// After the track is relaid, the count is expected to stay at N-2.
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			// The rebuilt cells regain their characters: 'ξ' and 'ν' at the junction, and '-'
			// along row 3.
			TestCellTrack(2, 20, 'ξ');
			TestCellTrack(3, 19, 'ν');
			TestCellTrack(3, 18, '-');
			TestCellTrack(3, 5, '-');

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeToInvalidSwitchPropagation()
		{
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);
			// Lays the connector (3,18) → (2,19) → (2,20), adding five nodes (N to N+5).
			yield return LeftClick(3, 18);
			yield return LeftClick(2, 19);
			yield return LeftClick(2, 20);

			nodesCount += 5;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			// The cut from (3,15) to (3,18) ends at the connector's start cell. The effect reaches
			// beyond the clicked span, as sketched in the diagram below.
			yield return LeftClick(3, 15);
			yield return LeftClick(3, 18);

			yield return new WaitForEndOfFrame();

			/*	--trtt---const switch---t---t	| -> delete here	T is end od station
			 *		*trt-->X switch X destroyed S--t---t	|
			*/

			nodesCount -= 6;
			// From N+5, six nodes are expected to go, leaving N-1.
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);


			// (3,15) is an end facing E. Cells (3,16) to (3,19) are cleared, including (3,19),
			// which lies outside the clicked span.
			TestEndOfTrack(3, 15, GridDirection.E);
			TestCellTrack(3, 16);
			TestCellTrack(3, 17);
			TestCellTrack(3, 18);
			TestCellTrack(3, 19);

			// (3,20) and (2,19) become ends facing W, each left with only its east connection.
			TestEndOfTrack(3, 20, GridDirection.W);
			TestCellHasOnlyConnection(3, 20, GridDirection.E);

			TestEndOfTrack(2, 19, GridDirection.W);
			TestCellHasOnlyConnection(2, 19, GridDirection.E);

			// (2,20) is expected to be plain '-' track.
			TestCellTrack(2, 20, '-');

			// Removing (3,20) to (3,21) takes one more node, leaving N-2.
			yield return LeftClick(3, 20);
			yield return LeftClick(3, 21);
			nodesCount--;

			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
			TestCellTrack(3, 20);
			TestCellHasOnlyConnection(3, 21, GridDirection.E);

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeToInvalidSwitchWithNearSemaphore()
		{
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			// A semaphore facing West is placed on the junction cell (3,20) before the same long
			// cut as the earlier invalid-switch test.
			PlaceAndTestSemaphoreWest(3, 20);

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			yield return LeftClick(3, 4);
			yield return LeftClick(3, 19);

			// The expected drop is three, one more than the two seen without the semaphore.
			nodesCount -= 3;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			TestCellContent(3, 4, GridCell.ContentType.AutoSemaphoreEast);
			TestCellTrack(3, 5);
			TestCellTrack(3, 18);
			TestCellTrack(3, 19);

			TestCellContent(3, 20, GridCell.ContentType.AutoSemaphoreWest);
			// The semaphore stays, but its West reference must be null once the track on that side
			// has gone.
			Semaphore semaphore = GetBoardSemaphore(3, 20).Semaphore;
			Assert.IsNull(semaphore.West);

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeNorthTrackPart()
		{
			SetupScene();
			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);
			// Builds a path (3,5) → (4,6) → (5,6) that turns north, counted as three nodes (N to
			// N+3).
			yield return LeftClick(3, 5);
			yield return LeftClick(4, 6);
			yield return LeftClick(5, 6);
			yield return RightClick(0, 0);

			nodesCount += 3;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);

			// Cutting only the last step, from (5,6) back to (4,6), leaves the count at N+3. It
			// clears (5,6) and leaves (4,6) as an end facing Ne.
			yield return LeftClick(5, 6);
			yield return LeftClick(4, 6);

			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
			TestCellTrack(5, 6);
			TestEndOfTrack(4, 6, GridDirection.Ne);

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeNorthTrackFull()
		{
			SetupScene();
			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);
			yield return LeftClick(3, 5);
			yield return LeftClick(4, 6);
			yield return LeftClick(5, 6);
			yield return RightClick(0, 0);

			nodesCount += 3;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);

			// Same path, bulldozed from the far end (5,6) all the way back to its start (3,5).
			yield return LeftClick(5, 6);
			yield return LeftClick(3, 5);

			// The whole path goes, so all three nodes are removed and the count returns to N.
			nodesCount -= 3;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			TestCellTrack(5, 6);
			TestCellTrack(4, 6);
			// The start cell (3,5) reverts to '-' level track.
			TestCellTrack(3, 5, '-');

			yield return null;
		}


		[UnityTest]
		public IEnumerator BulldozeSouthTrackPartial()
		{
			SetupScene();
			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);

			// Four points form a path going south, counted as three new nodes (N to N+3).
			yield return LeftClick(3, 5);
			yield return LeftClick(2, 6);
			yield return LeftClick(1, 6);
			yield return LeftClick(0, 7);
			yield return RightClick(0, 0);
			nodesCount += 3;

			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			// Cutting from the start (3,5) to (2,6) removes two nodes (N+1). This restores (3,5)
			// to '-' and leaves (2,6) as an end facing N.
			yield return LeftClick(3, 5);
			yield return LeftClick(2, 6);
			nodesCount -= 2;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			TestCellTrack(3, 5, '-');
			TestEndOfTrack(2, 6, GridDirection.N);
			

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeSouthTrackPartial2()
		{
			SetupScene();
			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);

			yield return LeftClick(3, 5);
			yield return LeftClick(2, 6);
			yield return LeftClick(1, 6);
			yield return LeftClick(0, 7);
			yield return RightClick(0, 0);
			nodesCount += 3;

			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			// Cutting the inner step from (2,6) to (1,6) instead adds one node (N+4).
			yield return LeftClick(2, 6);
			yield return LeftClick(1, 6);
			nodesCount += 1;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			// The cut leaves two ends: (2,6) facing Se and (1,6) facing Nw.
			TestEndOfTrack(2, 6, GridDirection.Se);
			TestEndOfTrack(1, 6, GridDirection.Nw);


			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeInvalidSouthSwitch()
		{
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);
			yield return LeftClick(3, 5);
			yield return LeftClick(2, 6);
			yield return LeftClick(1, 6);
			yield return RightClick(0, 0);

			// A second path from (3,7) meets the first one at (2,6).
			yield return LeftClick(3, 7);
			yield return LeftClick(2, 6);
			// The expected total is N + 3 + 2 + 3, that is N+8, after both paths are laid.
			nodesCount += 3 + 2 + 3;

			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);

			// Bulldozes from (1,6) to the meeting cell (2,6). The checks cover only the cells:
			// both are cleared and both row-3 starts return to '-'.
			yield return LeftClick(1, 6);
			yield return LeftClick(2, 6);

			TestCellTrack(1, 6);
			TestCellTrack(2, 6);
			TestCellTrack(3, 5, '-');
			TestCellTrack(3, 7, '-');

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeYSwitch()
		{
			SetupScene();

			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);
			yield return LeftClick(3, 5);
			yield return LeftClick(2, 6);
			yield return LeftClick(1, 6);
			yield return RightClick(0, 0);

			yield return LeftClick(3, 7);
			yield return LeftClick(2, 6);
			nodesCount += 3 + 2 + 3;

			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);

			// Same two paths, but the cut runs from the meeting cell (2,6) to (3,7).
			yield return LeftClick(2, 6);
			yield return LeftClick(3, 7);

			// Five nodes are expected to go, taking the count from N+8 to N+3.
			nodesCount -= 3 + 2;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			// (3,7) returns to '-' and (2,6) is expected to show the 'ρ' character.
			TestCellTrack(3, 7, '-');
			TestCellTrack(2, 6, 'ρ');

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeSemaphoreOnAllocatedTrack()
		{
			SetupScene();
			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;
			// With ManualSemaphore selected, one click places a semaphore mid-track. It adds two
			// nodes (N to N+2), and the cell reads ManualSemaphoreEast.
			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.ManualSemaphore);

			yield return LeftClick(3, 15);

			nodesCount += 2;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
			TestCellContent(3, 15, GridCell.ContentType.ManualSemaphoreEast);

			// A train is spawned at (3,12) before the tool changes.
			SpawnTrain(3, 12);

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			// The bulldoze click is expected to be refused. The count stays at N+2 and the
			// semaphore remains.
			yield return LeftClick(3, 15);

			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
			TestCellContent(3, 15, GridCell.ContentType.ManualSemaphoreEast);

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeAllocatedTrack()
		{
			SetupScene();
			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			// With a train at (3,12), bulldozing track from (3,15) to (3,17) is expected to do
			// nothing. The count stays N and all three cells keep '-'.
			SpawnTrain(3, 12);

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			yield return LeftClick(3, 15);
			yield return LeftClick(3, 17);

			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
			TestCellTrack(3, 15, '-');
			TestCellTrack(3, 16, '-');
			TestCellTrack(3, 17, '-');

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeFromAllocatedSwitch()
		{
			SetupScene();
			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			SpawnTrain(3, 12);

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			// With the train present, cutting from (3,19) to (2,20) must leave both cells and the
			// count unchanged.
			yield return LeftClick(3, 19);
			yield return LeftClick(2, 20);

			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			TestCellTrack(2, 20, 'ξ');
			TestCellTrack(3, 19, 'δ');
		}

		[UnityTest]
		public IEnumerator BulldozeToAllocatedSwitch()
		{
			SetupScene();
			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;

			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			SpawnTrain(3, 12);

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			// Same refusal, clicked in the reverse order, from (2,20) to (3,19).
			yield return LeftClick(2, 20);
			yield return LeftClick(3, 19);

			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			TestCellTrack(2, 20, 'ξ');
			TestCellTrack(3, 19, 'δ');

			yield return null;
		}

		[UnityTest]
		public IEnumerator BulldozeLockedNotConnectedSemaphore()
        {
			SetupScene();
			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			// Bulldozing from the west-facing semaphore at (4,21) to (4,20) must leave the count
			// at N and keep the semaphore.
			yield return LeftClick(4, 21);
			yield return LeftClick(4, 20);

			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
			TestCellContent(4, 21, GridCell.ContentType.AutoSemaphoreWest);

			yield return null;
		}


		[UnityTest]
		public IEnumerator BulldozeBug1()
		{
			SetupScene();
			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			// First cut: from (3,19) to (2,20), removing two nodes (N to N-2).
			yield return LeftClick(3, 19);
			yield return LeftClick(2, 20);
			nodesCount -= 2;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
			// Second cut: from (3,19) to (3,15), adding one node (N-1).
			yield return LeftClick(3, 19);
			yield return LeftClick(3, 15);
			nodesCount += 1;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);
			// Laying track from (3,19) to (0,16) is expected to leave the count at N-1.
			yield return LeftClick(3, 19);
			yield return LeftClick(0, 16);
			yield return RightClick(0, 0);
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			// A vertical run from (2,18) to (5,18) adds three nodes (N+2).
			yield return LeftClick(2, 18);
			yield return LeftClick(5, 18);
			yield return RightClick(0, 0);
			nodesCount += 3;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			// Joining (4,18) to (3,19) adds five nodes (N+7).
			yield return LeftClick(4, 18);
			yield return LeftClick(3, 19);
			nodesCount += 5;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			// Bulldozing that join removes the same five nodes (back to N+2). (4,18) returns to
			// '|' and (3,19) to 'ο'.
			yield return LeftClick(4, 18);
			yield return LeftClick(3, 19);
			nodesCount -= 5;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			TestCellTrack(4, 18, '|');
			TestCellTrack(3, 19, 'ο');
			yield return null;
		}

		[UnityTest]
		public IEnumerator SwitchFromBulldoze()
        {
			SetupScene();
			GameController.LevelController.SwitchToBuildMode();
			nodesCount = InitialNodesCount;
			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
			// A single bulldoze click at (3,8) is followed directly by a change to the Track type.
			yield return LeftClick(3, 8);

			GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);
			// Neither the bulldoze click nor the later track clicks on (3,10) and (3,11) are
			// expected to change the node count.
			yield return LeftClick(3, 10);
			yield return LeftClick(3, 11);

			Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
			yield return null;
		}

	}
}
