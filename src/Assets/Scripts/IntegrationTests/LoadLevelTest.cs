/*
 * Play-mode test that loads level files through LevelController: it checks the station names of
 * one level, then loads several more, each expected to finish without throwing.
 */
using System.Collections;
using System.Linq;
using Game;
using Game.Board;
using NUnit.Framework;
using UnityEngine;
using UnityEngine.TestTools;

namespace IntegrationTests {
    public class LoadLevelTest : BaseIntegrationTest {
        [UnityTest]
        public IEnumerator CreateLevel() {
            SetupScene();
            yield return new WaitForEndOfFrame();

            LevelInstance instance = GameController.LevelController.LoadLevelFromFile("unitTest");
            // The unitTest level must have exactly two stations, keyed Central and West End.
            Assert.AreEqual(2, instance.Stations.Count);
            CollectionAssert.Contains(instance.Stations.Keys, "Central");
            CollectionAssert.Contains(instance.Stations.Keys, "West End");

            // These loads have no asserts; the test fails here only if one throws.
            GameController.LevelController.LoadLevelFromFile("tutorial1");
            GameController.LevelController.LoadLevelFromFile("tutorial2");
            GameController.LevelController.LoadLevelFromFile("level1");
            GameController.LevelController.LoadLevelFromFile("campaign");
            GameController.LevelController.LoadLevelFromFile("debug");
            GameController.LevelController.LoadLevelFromFile("unitTest");
        }
    }
}
