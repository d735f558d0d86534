/*
 * A base for scene-level tests: it loads the Main scene before each test and, once a test calls
 * SetupScene, holds the game controller and the node and station repositories that tests read.
 */
using Game;
using Game.Board;
using NUnit.Framework;
using UnityEngine;
using UnityEngine.SceneManagement;
using NodeRepository = Game.NodeRepository;
using Switch = Game.Railroad.Switch;

namespace IntegrationTests
{
    public abstract class BaseIntegrationTest
    {
        protected Game.GameController GameController;
        protected StationRepository StationRepository;
        protected Game.NodeRepository NodeRepository;

        #region Boilerplate

        [SetUp]
        public void Setup()
        {
            SceneManager.LoadScene("Main");
        }

        protected virtual void SetupScene()
        {
            AssignRepositories();
        }

        /// <summary>
        /// Saves to and reloads the unitTest slot, then fetches the references again.
        /// </summary>
        protected void SaveLoad()
        {
            GameController.Save("unitTest");
            GameController.Load("unitTest");
            AssignRepositories();
        }

        #endregion

        protected BoardSemaphore GetBoardSemaphore(int row, int column)
        {
            // The path puts column before row, so row 4, column 14 finds Game
            // Board/Node:Semaphore:14:4.
            var result = GameObject.Find($"Game Board/Node:Semaphore:{column}:{row}").GetComponent<BoardSemaphore>();
            Assert.NotNull(result);
            return result;
        }

        private void AssignRepositories()
        {
            GameController = Object.FindObjectOfType<GameController>();
            // global:: names the type, whose repositories are static, rather than the field with
            // the same name.
            NodeRepository = global::Game.GameController.NodeRepository;
            StationRepository = global::Game.GameController.StationRepository;
            Assert.IsNotNull(GameController);
        }
    }
}
