/*
 * Integration tests for build-mode economy: each test rebuilds the scene, resets the level wallet
 * to a chosen balance, simulates grid clicks through BaseBuildTest helpers, and then checks both
 * the board cells and the money left. Track, manual semaphore and auto semaphore placement are
 * covered, including refusals when funds fall short and placements that cost nothing. SetupScene
 * must run before the wallet is touched, because it fetches the wallet from the level controller
 * and enables it.
 */
using System.Collections;
using Game;
using Game.Board.Build;
using Game.Score;
using UnityEngine;
using UnityEngine.TestTools;

namespace IntegrationTests
{
    public class BuildEconomyTest : BaseBuildTest
    {
        private const int InitialAmount = 10000;
        private CryptoCurrencyWallet wallet;

        /// <summary>
        /// The static constructor runs before any instance exists, so the "unitTest" level is
        /// selected before setup loads a scene.
        /// </summary>
        static BuildEconomyTest()
        {
            LevelConfiguration.CurrentLevel = "unitTest";
        }

        /// <summary>
        /// NUnit runs this before every test; it only forwards to the base setup.
        /// </summary>
        [NUnit.Framework.SetUp]
        public void Setup()
        {
            base.Setup();
        }

        protected override void SetupScene()
        {
            base.SetupScene();
            // The wallet is re-fetched on each scene setup so tests never hold one from an earlier
            // scene.
            wallet = GameController.LevelController.Wallet;
            wallet.Enable();
            wallet.InitWallet(InitialAmount);
        }

        [UnityTest]
        public IEnumerator TracksCostMoney()
        {
            this.SetupScene();
            // The start of 6000 must be spent exactly by the drawn path, since the final balance
            // is asserted as 0.
            wallet.InitWallet(6000);

            GameController.LevelController.SwitchToBuildMode();
            GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);
            yield return LeftClick(3, 5);
            yield return LeftClick(2, 6);
            yield return LeftClick(2, 8);

            // The right click and end-of-frame wait come before the checks so the drawn path is
            // settled when cells and balance are read.
            yield return RightClick(0, 0);
            yield return new WaitForEndOfFrame();

            NUnit.Framework.Assert.AreEqual(0, wallet.MoneyAmount);
            yield return null;
        }

        [UnityTest]
        public IEnumerator NoMoneyTest()
        {
            this.SetupScene();
            wallet.InitWallet(2000);

            GameController.LevelController.SwitchToBuildMode();
            GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);
            yield return LeftClick(3, 5);
            yield return LeftClick(2, 6);
            yield return LeftClick(2, 7);

            yield return RightClick(0, 0);
            yield return new WaitForEndOfFrame();
            
            // With 2000 the path stops at (2,6) facing Se, so (2,7) stays empty and the balance
            // ends at 0.
            TestEndOfTrack(2, 6, GridDirection.Se);
            TestCellTrack(2, 7, '\0');
            
            NUnit.Framework.Assert.AreEqual(0, wallet.MoneyAmount);
            yield return null;
        }

        
        [UnityTest]
        public IEnumerator CantStartWithoutMoney()
        {
            this.SetupScene();
            wallet.InitWallet(500);

            GameController.LevelController.SwitchToBuildMode();
            GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);
            yield return LeftClick(3, 5);
            yield return LeftClick(2, 6);
            yield return RightClick(0, 0);
            yield return new WaitForEndOfFrame();
            
            // 500 buys nothing: (3,5) stays plain track, (2,6) stays empty and the balance stays
            // 500.
            TestCellTrack(3, 5, '-');
            TestCellTrack(2, 6, '\0');

            NUnit.Framework.Assert.AreEqual(500, wallet.MoneyAmount);
            yield return null;
        }

        [UnityTest]
        public IEnumerator SemaphoreCostsMoney()
        {
            this.SetupScene();
            wallet.InitWallet(InitialAmount);
            GameController.LevelController.SwitchToBuildMode();
            // The semaphore uses all 10000, so 0 is left.
            PlaceAndTestSemaphoreEast(3, 5);
            NUnit.Framework.Assert.AreEqual(0, wallet.MoneyAmount);
            yield return null;
        }
        
        [UnityTest]
        public IEnumerator NoMoneyNoSemaphore()
        {
            this.SetupScene();
            wallet.InitWallet(5000);
            GameController.LevelController.SwitchToBuildMode();
            GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.AutoSemaphore);
            yield return LeftClick(3, 5);
            // 5000 is too little for an auto semaphore, so the cell keeps its plain track and the
            // balance is unchanged.
            TestCellTrack(3, 5, '-');
            NUnit.Framework.Assert.AreEqual(5000, wallet.MoneyAmount);
            yield return null;
        }
        
        [UnityTest]
        public IEnumerator FlipSemaphoreIsFree()
        {
            this.SetupScene();
            wallet.InitWallet(InitialAmount);
            GameController.LevelController.SwitchToBuildMode();
            
            PlaceAndTestSemaphoreEast(3, 5);
            // sem costs 10000
            NUnit.Framework.Assert.AreEqual(0,wallet.MoneyAmount);
            
            GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.AutoSemaphore);
            // Clicking an existing auto semaphore turns it from East to West at no cost, so the
            // balance stays 0.
            yield return LeftClick(3, 5);
            TestCellContent(3, 5, GridCell.ContentType.AutoSemaphoreWest);
            
            NUnit.Framework.Assert.AreEqual(0, wallet.MoneyAmount);
            yield return null;
        }
        
        [UnityTest]
        public IEnumerator UpgradeSemaphore()
        {
            this.SetupScene();
            wallet.InitWallet(12000);
            GameController.LevelController.SwitchToBuildMode();
            
            GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.ManualSemaphore);
            yield return LeftClick(3, 5);
            // The manual semaphore takes 12000 down to 10000, so it costs 2000.
            NUnit.Framework.Assert.AreEqual(InitialAmount, wallet.MoneyAmount);
            
            GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.AutoSemaphore);
            yield return LeftClick(3, 5);
            // Replacing it with an auto semaphore spends the remaining 10000 and leaves it facing
            // East.
            TestCellContent(3, 5, GridCell.ContentType.AutoSemaphoreEast);
            NUnit.Framework.Assert.AreEqual(0, wallet.MoneyAmount);
            yield return null;
        }
    }
}
