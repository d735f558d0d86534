/*
 * Integration tests that drive the board's build mode through simulated mouse clicks and check the
 * resulting rail graph. Each test rebuilds the scene and resets the shared nodesCount counter from
 * InitialNodesCount. It then enters build mode and picks what to build, and yields coroutine
 * clicks given as two grid coordinates so each click is processed before the next. After groups of
 * clicks it compares the running nodesCount with NodeRepository and checks the track code or
 * content of single cells. After leaving build mode, it checks how many destinations a selected
 * semaphore offers.
 */
using System.Collections;
using Game.Board.Build;
using NUnit.Framework;
using UnityEngine;
using UnityEngine.TestTools;

namespace IntegrationTests
{
public class BuildTest : BaseBuildTest
{
    /// <summary>
    /// Runs once, before the first instance is created and so before any SetUp, which makes every
    /// test in this class load the "unitTest" level.
    /// </summary>
    static BuildTest() {
        Game.LevelConfiguration.CurrentLevel = "unitTest";
    }

    /// <summary>
    /// NUnit runs this before each test. It only delegates to the base class, so per-test
    /// preparation lives there.
    /// </summary>
    [SetUp]
    public void Setup() {
        base.Setup();
    }

    [UnityTest]
    public IEnumerator TestSwitch1Switch5() {
        // ARRANGE
        SetupScene();
        // nodesCount is shared instance state, so each test resets it here. The later additions
        // then count only this test's own building. The assert confirms the level starts from the
        // expected baseline.
        nodesCount = InitialNodesCount;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

        // Build mode is entered before choosing the build type, and every test that builds keeps
        // this order.
        GameController.LevelController.SwitchToBuildMode();
        GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);

        // ACT & ASSERT
        yield return LeftClick(3, 5);
        // Three clicks lay one track from 3,5 through 2,6 and straight along the row to 2,20. The
        // frame wait lets the build finish before the graph is counted.
        yield return LeftClick(2, 6);
        yield return LeftClick(2, 20);
        yield return new WaitForEndOfFrame();
        // One finished track is expected to add five nodes to the repository. The same +5 step is
        // used for every completed track in the switch tests.
        nodesCount = nodesCount + 5;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        // The character codes are the track shapes expected in each cell. Both ends of the new
        // track carry codes, and the straight cells between them read '-'.
        TestCellTrack(3, 5, 'δ');
        TestCellTrack(2, 6, 'ξ');
        TestCellTrack(2, 7, '-');
        TestCellTrack(2, 19, '-');
        TestCellTrack(2, 20, 'β');

        // This second track branches from the same row and also adds five nodes. Afterwards 3,12
        // and 2,13 get their own expected codes.
        yield return LeftClick(3, 12);
        yield return LeftClick(2, 13);
        nodesCount = nodesCount + 5;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        TestCellTrack(3, 12, 'δ');
        TestCellTrack(2, 13, 'β');
        yield return new WaitForEndOfFrame();
        // Semaphores go on the straight track cells next to the new switches, with a frame between
        // batches.
        PlaceAndTestSemaphoreEast(3, 11);
        PlaceAndTestSemaphoreEast(2, 19);
        yield return new WaitForEndOfFrame();
        PlaceAndTestSemaphoreWest(3, 6);
        PlaceAndTestSemaphoreWest(3, 13);

        // Semaphore destinations are only checked after build mode is left. The last argument is
        // the number of destinations the selected semaphore must offer.
        GameController.LevelController.SwitchFromBuildMode();
        yield return new WaitForEndOfFrame();

        SelectSemaphoreAndTestDestinations(3, 4, 2);
        SelectSemaphoreAndTestDestinations(2, 21, 3);
        SelectSemaphoreAndTestDestinations(3, 21, 1);
        yield return null;
    }

    [UnityTest]
    public IEnumerator TestSwitch2Switch3Switch4Switch6() {
        // ARRANGE
        SetupScene();
        // Same arrangement as the first test: reset the counter, enter build mode, build tracks.
        nodesCount = InitialNodesCount;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

        GameController.LevelController.SwitchToBuildMode();
        GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);

        // ACT & ASSERT
        yield return LeftClick(3, 5);
        // Four clicks make a single track that loops from 3,5 through row 1 back to 3,18. It still
        // counts as one +5 addition.
        yield return LeftClick(1, 7);
        yield return LeftClick(1, 16);
        yield return LeftClick(3, 18);
        nodesCount = nodesCount + 5;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        TestCellTrack(3, 5, 'δ');
        TestCellTrack(3, 18, 'α');
        yield return LeftClick(2, 6);
        yield return LeftClick(2, 17);
        nodesCount = nodesCount + 5;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        // Building the second track along row 2 changes the codes expected at 2,6 and 2,17. The
        // earlier asserts only checked the track ends at 3,5 and 3,18.
        TestCellTrack(2, 6, 'η');
        TestCellTrack(2, 17, 'κ');
        yield return LeftClick(3, 17);
        yield return LeftClick(5, 15);
        yield return LeftClick(5, 8);
        yield return LeftClick(3, 6);
        nodesCount = nodesCount + 5;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        TestCellTrack(3, 6, 'γ');
        TestCellTrack(3, 17, 'β');
        yield return LeftClick(4, 16);
        yield return LeftClick(4, 7);
        nodesCount = nodesCount + 5;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        TestCellTrack(4, 7, 'ι');
        TestCellTrack(4, 16, 'ζ');
        // Each pair of left clicks is closed by a right click. No node count is checked for these
        // three tracks; only the final codes at 4,29 and 4,28 are asserted.
        yield return LeftClick(3, 30);
        yield return LeftClick(5, 28);
        yield return RightClick(0, 0);
        yield return LeftClick(3, 29);
        yield return LeftClick(5, 27);
        yield return RightClick(0, 0);
        yield return LeftClick(4, 29);
        yield return LeftClick(4, 28);
        yield return RightClick(0, 0);
        TestCellTrack(4, 29, 'ζ');
        TestCellTrack(4, 28, 'η');
        yield return null;
    }

    [UnityTest]
    public IEnumerator TestSwitch8Switch9() {
        // ARRANGE
        SetupScene();
        nodesCount = InitialNodesCount;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);

        GameController.LevelController.SwitchToBuildMode();
        GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);

        // ACT & ASSERT
        yield return LeftClick(3, 9);
        yield return LeftClick(4, 10);
        yield return LeftClick(4, 13);
        yield return LeftClick(3, 14);
        nodesCount = nodesCount + 5;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        yield return LeftClick(3, 17);
        yield return LeftClick(5, 15);
        yield return LeftClick(5, 14);
        yield return LeftClick(4, 13);
        nodesCount = nodesCount + 5;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        // Once a second track ends on 4,13, that cell must carry the '↢' code. The count still
        // rises by the usual five.
        TestCellTrack(4, 13, '↢');
        yield return LeftClick(3, 6);
        yield return LeftClick(5, 8);
        yield return LeftClick(5, 9);
        yield return LeftClick(4, 10);
        nodesCount = nodesCount + 5;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        // The mirror case: the third track ends on 4,10, which must carry the '↣' code.
        TestCellTrack(4, 10, '↣');
        yield return new WaitForEndOfFrame();
        // The semaphores are placed between the two joined cells and on row 3, one frame apart.
        PlaceAndTestSemaphoreEast(4, 12);
        yield return new WaitForEndOfFrame();
        PlaceAndTestSemaphoreWest(4, 11);
        yield return new WaitForEndOfFrame();
        PlaceAndTestSemaphoreWest(3, 7);
        yield return new WaitForEndOfFrame();
        PlaceAndTestSemaphoreEast(3, 16);

        GameController.LevelController.SwitchFromBuildMode();
        yield return new WaitForEndOfFrame();
        // The two row 4 semaphores face opposite ways and must offer 2 and 3 destinations
        // respectively.
        SelectSemaphoreAndTestDestinations(4, 11, 2);
        SelectSemaphoreAndTestDestinations(4, 12, 3);
        yield return null;
    }

    [UnityTest]
    public IEnumerator TestUnfinishedTracks1() {
        // ARRANGE
        SetupScene();
        // Here build mode is entered before the counter is reset, and no baseline assert is made.
        GameController.LevelController.SwitchToBuildMode();
        nodesCount = InitialNodesCount;
        GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);

        // ACT & ASSERT
        yield return LeftClick(3, 5);
        yield return LeftClick(4, 6);
        yield return RightClick(4, 6);
        nodesCount = nodesCount + 3;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        TestCellTrack(3, 5, 'γ');
        TestEndOfTrack(4, 6, GridDirection.Ne);
        // The second track ends on the open end at 4,6 and completes it. Only two more nodes are
        // expected: 3 + 2 gives the five a finished track would add.
        yield return LeftClick(3, 9);
        yield return LeftClick(4, 8);
        yield return LeftClick(4, 6);
        nodesCount = nodesCount + 2;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        TestCellTrack(3, 9, 'β');
        TestCellTrack(4, 8, 'ν');
        TestCellTrack(4, 7, '-');
        TestCellTrack(4, 6, 'ο');
        yield return LeftClick(3, 10);
        yield return LeftClick(2, 11);
        yield return RightClick(2, 11);
        // Same open-end-then-join pattern on row 2, ending facing Se at 2,11. It again adds 3
        // nodes, then 2 when the track from 3,13 reaches it.
        TestEndOfTrack(2, 11, GridDirection.Se);
        nodesCount = nodesCount + 3;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        yield return LeftClick(3, 13);
        yield return LeftClick(2, 12);
        yield return LeftClick(2, 11);
        nodesCount = nodesCount + 2;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        TestCellTrack(3, 13, 'α');
        TestCellTrack(2, 12, 'ς');
        TestCellTrack(2, 11, 'ξ');
        // Two open-ended tracks are built toward each other, with ends at 2,15 and 2,16. Together
        // they add 3 + 3 = 6 nodes.
        yield return LeftClick(3, 14);
        yield return LeftClick(2, 15);
        yield return RightClick(2, 15);
        yield return LeftClick(3, 17);
        yield return LeftClick(2, 16);
        yield return RightClick(2, 16);
        nodesCount = nodesCount + 6;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        // Joining the two open ends from 2,16 to 2,15 is expected to lower the count by one. The
        // two separate end nodes merge, so the total becomes 6 - 1 = 5, the same as one finished
        // track.
        yield return LeftClick(2, 16);
        yield return LeftClick(2, 15);
        nodesCount = nodesCount - 1;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        TestCellTrack(3, 14, 'δ');
        TestCellTrack(2, 15, 'ξ');
        TestCellTrack(2, 16, 'ς');
        TestCellTrack(3, 17, 'α');
        yield return LeftClick(3, 11);
        yield return LeftClick(4, 12);
        yield return RightClick(4, 12);
        nodesCount = nodesCount + 3;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        yield return LeftClick(3, 15);
        yield return LeftClick(4, 14);
        yield return RightClick(4, 14);
        nodesCount = nodesCount + 3;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        // Same merge on row 4, but the open ends at 4,12 and 4,14 are one cell apart. The join
        // passes through 4,13, which must become '-'. The count again drops by one.
        yield return LeftClick(4, 12);
        yield return LeftClick(4, 13);
        yield return LeftClick(4, 14);
        nodesCount = nodesCount - 1;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        TestCellTrack(3, 11, 'γ');
        TestCellTrack(4, 12, 'ο');
        TestCellTrack(4, 13, '-');
        TestCellTrack(4, 14, 'ν');
        TestCellTrack(3, 15, 'β');
        yield return null;
    }

    [UnityTest]
    public IEnumerator TestUnfinishedTracksSameDirection() {
        // ARRANGE
        SetupScene();
        GameController.LevelController.SwitchToBuildMode();
        nodesCount = InitialNodesCount;
        GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);

        // ACT & ASSERT
        yield return LeftClick(3, 7);
        yield return LeftClick(4, 8);
        yield return RightClick();
        nodesCount = nodesCount + 3;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        TestEndOfTrack(4, 8, GridDirection.Ne);
        yield return LeftClick(3, 9);
        yield return LeftClick(4, 10);
        yield return RightClick();
        nodesCount = nodesCount + 3;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        // Starting a track from the open end at 4,8 must not offer 4,10, the end of the parallel
        // open track. The right click then abandons that attempt, and no count is checked.
        yield return LeftClick(4, 8);
        TestDestinationNotPresent(4, 10);
        yield return RightClick();
        yield return LeftClick(4, 10);
        yield return LeftClick(4, 12);
        yield return RightClick();
        // A second attempt from 4,8 runs along row 5. It must not offer 4,12, the end of the track
        // just extended from 4,10.
        yield return LeftClick(4, 8);
        yield return LeftClick(5, 9);
        yield return LeftClick(5, 11);
        TestDestinationNotPresent(4, 12);
        yield return RightClick();
        yield return new WaitForEndOfFrame();
        // An AutoSemaphore placed on 5,11, on the track laid from 4,8, is expected to face East.
        GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.AutoSemaphore);
        yield return LeftClick(5, 11);
        TestCellContent(5, 11, GridCell.ContentType.AutoSemaphoreEast);
        yield return null;
    }

    [UnityTest]
    public IEnumerator TestJoiningTrackFromWest() {
        // ARRANGE
        SetupScene();
        GameController.LevelController.SwitchToBuildMode();
        nodesCount = InitialNodesCount;
        GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);

        // ACT & ASSERT
        yield return LeftClick(3, 5);
        yield return LeftClick(2, 6);
        yield return LeftClick(2, 8);
        yield return RightClick();
        nodesCount = nodesCount + 3;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        yield return LeftClick(2, 20);
        yield return LeftClick(2, 18);
        yield return RightClick();
        nodesCount = nodesCount + 3;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        yield return new WaitForEndOfFrame();
        // The build type returns to Track after the semaphores, because placing them does not
        // restore it.
        PlaceAndTestSemaphoreWest(2, 7);
        yield return new WaitForEndOfFrame();
        PlaceAndTestSemaphoreEast(2, 19);
        GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);
        // The tracks are joined from the west end toward the east end. The next test makes the
        // same join in the opposite order and expects the same destination counts.
        yield return LeftClick(2, 8);
        yield return LeftClick(2, 18);

        GameController.LevelController.SwitchFromBuildMode();
        yield return new WaitForEndOfFrame();

        // No node count is asserted after the join; only the destination counts of 3 and 2 are
        // checked.
        SelectSemaphoreAndTestDestinations(3, 4, 3);
        SelectSemaphoreAndTestDestinations(2, 21, 2);
    }

    [UnityTest]
    public IEnumerator TestJoiningTrackFromEast() {
        // ARRANGE
        SetupScene();
        GameController.LevelController.SwitchToBuildMode();
        nodesCount = InitialNodesCount;
        GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);

        // ACT & ASSERT
        yield return LeftClick(3, 5);
        yield return LeftClick(2, 6);
        yield return LeftClick(2, 8);
        yield return RightClick();
        nodesCount = nodesCount + 3;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        yield return LeftClick(2, 20);
        yield return LeftClick(2, 18);
        yield return RightClick();
        nodesCount = nodesCount + 3;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        yield return new WaitForEndOfFrame();
        PlaceAndTestSemaphoreWest(2, 7);
        yield return new WaitForEndOfFrame();
        PlaceAndTestSemaphoreEast(2, 19);
        GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);
        // Here the join runs from 2,18 to 2,8, the reverse of the previous test.
        yield return LeftClick(2, 18);
        yield return LeftClick(2, 8);

        GameController.LevelController.SwitchFromBuildMode();
        yield return new WaitForEndOfFrame();

        SelectSemaphoreAndTestDestinations(3, 4, 3);
        SelectSemaphoreAndTestDestinations(2, 21, 2);
    }

    [UnityTest]
    public IEnumerator TestLockedSemaphores() {
        // ARRANGE
        SetupScene();
        GameController.LevelController.SwitchToBuildMode();
        nodesCount = InitialNodesCount;
        GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.AutoSemaphore);

        // ACT & ASSERT
        yield return LeftClick(3, 21);
        yield return LeftClick(3, 26);
        yield return LeftClick(3, 31);

        TestCellContent(3, 31, GridCell.ContentType.AutoSemaphoreWest);
        TestCellContent(3, 21, GridCell.ContentType.AutoSemaphoreWest);
        TestCellContent(3, 26, GridCell.ContentType.AutoSemaphoreEast);
        yield return null;
    }

    [UnityTest]
    public IEnumerator TestTrackFromLockedSemaphore() {
        // ARRANGE
        SetupScene();
        // No build type is set here, so the clicks use whatever type build mode starts with.
        // Starting at the semaphore cell 4,21 adds one node, its content stays AutoSemaphoreWest,
        // and 4,20 becomes an open end facing W.
        GameController.LevelController.SwitchToBuildMode();
        nodesCount = InitialNodesCount;

        // ACT & ASSERT
        yield return LeftClick(4, 21);
        yield return LeftClick(4, 20);
        yield return RightClick();
        nodesCount++;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        TestCellContent(4, 21, GridCell.ContentType.AutoSemaphoreWest);
        TestEndOfTrack(4, 20, GridDirection.W);
        yield return null;
    }

    [UnityTest]
    public IEnumerator TestShuntingSemaphore() {
        // ARRANGE
        SetupScene();
        GameController.LevelController.SwitchToBuildMode();
        nodesCount = InitialNodesCount;
        GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.ShuntingSemaphore);

        // ACT & ASSERT
        yield return LeftClick(3, 10);
        TestCellContent(3, 10, GridCell.ContentType.ShuntingSemaphoreEast);
        yield return LeftClick(3, 10);
        TestCellContent(3, 10, GridCell.ContentType.ShuntingSemaphoreWest);
        // Changing the build type keeps the existing direction. West stays West when switching to
        // AutoSemaphore and back to ShuntingSemaphore.
        GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.AutoSemaphore);
        yield return LeftClick(3, 10);
        TestCellContent(3, 10, GridCell.ContentType.AutoSemaphoreWest);
        GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.ShuntingSemaphore);
        yield return LeftClick(3, 10);
        TestCellContent(3, 10, GridCell.ContentType.ShuntingSemaphoreWest);

        // On 3,11 the direction stays East through the same type changes, since no same-type
        // repeat click is made.
        yield return LeftClick(3, 11);
        TestCellContent(3, 11, GridCell.ContentType.ShuntingSemaphoreEast);
        GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.AutoSemaphore);
        yield return LeftClick(3, 11);
        TestCellContent(3, 11, GridCell.ContentType.AutoSemaphoreEast);
        GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.ShuntingSemaphore);
        yield return LeftClick(3, 11);
        TestCellContent(3, 11, GridCell.ContentType.ShuntingSemaphoreEast);
        yield return null;
    }

    [UnityTest]
    public IEnumerator UnfinishedTrackToSwitch1() {
        // ARRANGE
        SetupScene();
        GameController.LevelController.SwitchToBuildMode();
        nodesCount = InitialNodesCount;
        GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);

        // ACT & ASSERT
        yield return LeftClick(3, 11);
        yield return LeftClick(2, 10);
        yield return LeftClick(2, 8);
        yield return RightClick();
        nodesCount = nodesCount + 3;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        yield return new WaitForEndOfFrame();
        yield return LeftClick(2, 8);
        yield return LeftClick(3, 7);
        nodesCount = nodesCount + 2;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        TestCellTrack(3, 7, 'δ');
        yield return null;
    }

    [UnityTest]
    public IEnumerator UnfinishedTrackToSwitch3() {
        // ARRANGE
        SetupScene();
        GameController.LevelController.SwitchToBuildMode();
        nodesCount = InitialNodesCount;
        GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);

        // ACT & ASSERT
        yield return LeftClick(3, 11);
        yield return LeftClick(4, 10);
        yield return LeftClick(4, 8);
        yield return RightClick();
        nodesCount = nodesCount + 3;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        yield return new WaitForEndOfFrame();
        yield return LeftClick(4, 8);
        yield return LeftClick(3, 7);
        nodesCount = nodesCount + 2;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        // The mirror case through row 4 instead gives 3,7 the 'γ' code.
        TestCellTrack(3, 7, 'γ');
        yield return null;
    }

    [UnityTest]
    public IEnumerator ConflictingTracks() {
        // ARRANGE
        SetupScene();
        GameController.LevelController.SwitchToBuildMode();
        nodesCount = InitialNodesCount;
        GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);

        // ACT & ASSERT
        yield return LeftClick(3, 20);
        yield return LeftClick(2, 19);
        yield return LeftClick(2, 15);
        yield return RightClick();
        nodesCount = nodesCount + 3;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        PlaceAndTestSemaphoreWest(2, 16);

        GameController.LevelController.SwitchFromBuildMode();
        yield return new WaitForEndOfFrame();

        // The 3,21 semaphore must first offer 2 destinations. After routing to 2,17 and waiting a
        // frame, the 2,21 semaphore must offer none.
        SelectSemaphoreAndTestDestinations(3, 21, 2);
        RouteToTrackAt(2, 17);
        yield return new WaitForEndOfFrame();
        SelectSemaphoreAndTestDestinations(2, 21, 0);
        yield return null;
    }

    [UnityTest]
    public IEnumerator DoubleSwitch() {
        // ARRANGE
        SetupScene();
        GameController.LevelController.SwitchToBuildMode();
        nodesCount = InitialNodesCount;
        GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);

        // ACT & ASSERT
        yield return LeftClick(3, 9);
        yield return LeftClick(4, 10);
        yield return LeftClick(4, 11);
        yield return RightClick();
        nodesCount = nodesCount + 3;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        yield return LeftClick(3, 9);
        yield return LeftClick(2, 8);
        yield return RightClick();
        nodesCount++;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        TestCellTrack(3, 9, 'θ');
        TestEndOfTrack(2, 8, GridDirection.Sw);
        yield return null;
    }

    [UnityTest]
    public IEnumerator PlatformConnections() {
        // No build mode is needed here. Each platform cell from 3,22 to 3,26 must have exactly two
        // connections.
        SetupScene();
        TestCellConnectionCount(3, 26, 2);
        TestCellConnectionCount(3, 25, 2);
        TestCellConnectionCount(3, 24, 2);
        TestCellConnectionCount(3, 23, 2);
        TestCellConnectionCount(3, 22, 2);
        yield return null;
    }

    [UnityTest]
    public IEnumerator BuildSemaphoreOnAllocatedTrack() {
        // ARRANGE
        SetupScene();
        // A train is spawned before build mode. With it present, a ManualSemaphore click at 3,15
        // must leave the node count unchanged and the cell content Null.
        SpawnTrain(3, 5);
        GameController.LevelController.SwitchToBuildMode();
        nodesCount = InitialNodesCount;
        GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.ManualSemaphore);

        // ACT & ASSERT
        yield return LeftClick(3, 15);
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        TestCellContent(3, 15, GridCell.ContentType.Null);
        yield return null;
    }

    [UnityTest]
    public IEnumerator BuildFromPlatformForbidden() {
        // ARRANGE
        SetupScene();
        GameController.LevelController.SwitchToBuildMode();
        nodesCount = InitialNodesCount;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);

        // ACT & ASSERT
        yield return LeftClick(3, 3);
        yield return LeftClick(4, 4);
        yield return RightClick();
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        TestCellContent(3, 3, GridCell.ContentType.Platform);
        TestCellTrack(3, 3, '-');
        yield return null;
    }

    [UnityTest]
    public IEnumerator BuildToPlatformForbidden() {
        // ARRANGE
        SetupScene();
        GameController.LevelController.SwitchToBuildMode();
        nodesCount = InitialNodesCount;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);

        // ACT & ASSERT
        yield return LeftClick(3, 5);
        yield return LeftClick(4, 4);
        yield return LeftClick(4, 3);
        yield return LeftClick(3, 2);
        yield return RightClick();
        nodesCount = nodesCount + 3;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        TestCellContent(3, 2, GridCell.ContentType.Platform);
        TestCellTrack(3, 2, '-');
        yield return null;
    }

    [UnityTest]
    public IEnumerator BuildSemaphoreOnPlatformForbidden() {
        // ARRANGE
        SetupScene();
        GameController.LevelController.SwitchToBuildMode();
        nodesCount = InitialNodesCount;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.AutoSemaphore);

        // ACT & ASSERT
        yield return LeftClick(3, 3);
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        TestCellContent(3, 3, GridCell.ContentType.Platform);
        TestCellTrack(3, 3, '-');
        yield return null;
    }

    [UnityTest]
    public IEnumerator BuildSemaphoreOnAutoBlockForbidden() {
        // ARRANGE
        SetupScene();
        GameController.LevelController.SwitchToBuildMode();
        nodesCount = InitialNodesCount;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.AutoSemaphore);

        // ACT & ASSERT
        yield return LeftClick(3, 32);
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        TestCellContent(3, 32, GridCell.ContentType.AutoBlock);
        yield return null;
    }

    [UnityTest]
    public IEnumerator PlatformSemaphoresConnections() {
        // The platform semaphores at 4,21 and 4,26 must each have one connection only, toward E
        // and W respectively.
        SetupScene();
        TestCellHasOnlyConnection(4, 21, GridDirection.E);
        TestCellHasOnlyConnection(4, 26, GridDirection.W);
        yield return null;
    }

    [UnityTest]
    public IEnumerator CanBuildFromSemaphoreWithAllocatedConnection() {
        // ARRANGE
        SetupScene();
        // A train is spawned at 4,25 beside the semaphore at 4,26. Building from that semaphore to
        // 4,28 must still work: one node is added, 4,27 becomes '-', and 4,28 is an open end
        // facing E.
        SpawnTrain(4, 25);
        GameController.LevelController.SwitchToBuildMode();
        nodesCount = InitialNodesCount;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);

        // ACT & ASSERT
        yield return LeftClick(4, 26);
        yield return LeftClick(4, 28);
        yield return RightClick();
        nodesCount++;
        Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
        TestCellTrack(4, 27, '-');
        TestEndOfTrack(4, 28, GridDirection.E);
        yield return null;
    }
}
}
