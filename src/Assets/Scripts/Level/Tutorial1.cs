/*
 * Runs a scripted tutorial as a chain of event handlers, each waiting for one player action on
 * named board nodes before showing the next hint. The string step records which lesson is current,
 * and most handlers compare it before acting. On success a handler resets the time speed,
 * unsubscribes itself, shows the next hint through TutorialProgress and subscribes the next
 * handler. TutorialProgress receives the handler list at construction and turns step into a saved
 * state and back. The last lesson loads the next level.
 */
using System;
using System.Collections.Generic;
using Game.Railroad;
using Game.Schedule;
using Game.Time;
using UnityEngine;
using UnityEngine.Events;

namespace Game.Level
{
    public class Tutorial1 : LevelDefinition
    {
        private readonly GameController gameController;
        private readonly LevelController levelController;
        private readonly Interlocking interlocking;
        private readonly NodeRepository nodeRepository;
        private readonly TimeController timeController;
        /// <summary>
        /// Empty until Start sets the first lesson. Each handler compares it with the lesson it
        /// belongs to.
        /// </summary>
        private string step = string.Empty;
        private readonly TutorialProgress progress;

        public Tutorial1(GameController gameController, LevelController levelController,
            Interlocking interlocking, NodeRepository nodeRepository, TimeController timeController)
        {
            this.gameController = gameController;
            this.levelController = levelController;
            this.interlocking = interlocking;
            this.nodeRepository = nodeRepository;
            this.timeController = timeController;
            // Handlers builds a new array on each access; here it is evaluated once, at
            // construction, and passed to TutorialProgress.
            progress = new TutorialProgress(gameController, nodeRepository, Handlers);
        }

        public string Name => "tutorial1";
        public bool IsEndless => true;
        public bool IsBuildingEnabled => false;
        public ScoringModel ScoringModel => ScoringModel.NONE;
        public bool ContractsEnabled => false;
        public bool ConfirmEachContract => false;

        /// <summary>
        /// With ScoringModel.NONE, this getter throws NotImplementedException whenever anything
        /// reads it.
        /// </summary>
        public int InitialScore => throw new System.NotImplementedException("LevelInstance not scored");

        public void Start()
        {
            gameController.GameBoard.ActivateAll();
            // The "Skip tutorial" button calls LoadLevel1, while "Continue" passes null as its
            // action.
            gameController.ModalDialog.ShowModalDialog("Welcome",
                "Welcome to RailRoute concept preview.\n" +
                "\n" +
                "You are a railroad traffic dispatcher. You work on a railroad scheme comprising tracks and semaphores. Your responsibility is to route trains to reach their destinations on time." +
                "\n\n" +
                "Move with 'W', 'S' 'A', 'D' and zoom with mouse wheel." +
                "\n\n" +
                "Buttons '>' / '>>' / '>>>' in upper right corner control the speed of time, keys '1', '2' and '3' cycles through them." +
                "\n\n" +
                ".",
                "Continue", null, "Skip tutorial", LoadLevel1, true);
            var node1 = nodeRepository.GetNodeByName("Node:Semaphore:4:3");
            var node2 = nodeRepository.GetNodeByName("Node:Track:2:13,3-18,3");
            // A route from this semaphore is created up front, so the scheduled train runs into
            // the first lesson without any player input.
            interlocking.CreatePath((Semaphore) node1, (Connection) node2, false);
            progress.ShowHint(node1, "This is a semaphore acting in eastward direction. Train runs until semaphores in its direction are green and route is reserved (tracks have green color).\n\nFast-fast forward (key '3') until the train stops at the next semaphore!");
            progress.Listen("trainStoppedAtSemaphore", trainStoppedAtSemaphore);
            step = "stopAtSemaphore";
        }

        public LevelDefinitionState Save()
        {
            return progress.Save(step);
        }

        public void Load(LevelDefinitionState state)
        {
            // The step returned from the saved state decides which lesson's handler is awaited.
            step = progress.Load(state);
        }

        // the handlers of the lessons in order; a save keeps which one is awaited
        private UnityAction<object[]>[] Handlers => new UnityAction<object[]>[]
        {
            trainStoppedAtSemaphore, nodeClicked, pathCreated, trainDisposed, createdC2E1, deletedW1C2, deletedC2E2,
            createdE1C1, deletedE1C1
        };

        private void LoadLevel1()
        {
            // Unsubscribes the first lesson's handler before switching levels, so it is not left
            // listening once level1 is loaded.
            EventManager.StopListening("trainStoppedAtSemaphore", trainStoppedAtSemaphore);
            levelController.LoadLevelFromFile("level1");
        }

        private void trainStoppedAtSemaphore(params object[] args)
        {
            if (step == "stopAtSemaphore")
            {
                // Time is reset to normal speed because the previous hint told the player to
                // fast-forward until this point.
                timeController.TimeNormal();
                EventManager.StopListening("trainStoppedAtSemaphore", trainStoppedAtSemaphore);
                var node1 = nodeRepository.GetNodeByName("Node:Semaphore:18:3");
                progress.ShowHint(node1,
                    "To create next part of the route, click this semaphore first!");
                step = "selectTrack";
                progress.Listen("nodeClicked", nodeClicked);
            }
        }

        private void nodeClicked(params object[] args)
        {
            var node = (Node) args[0];
            // Any other clicked node, or a click during another lesson, is ignored and the
            // listener stays subscribed.
            if (step == "selectTrack" && node.Name == "Node:Semaphore:18:3")
            {
                timeController.TimeNormal();
                var node1 = nodeRepository.GetNodeByName("Node:Track:2:28,3-33,3");
                progress.ShowHint(node1, "You can see one possible destination being highlighted.\n\nClick this track to finish the route!");
                step = "switchNote";
                EventManager.StopListening("nodeClicked", nodeClicked);
                progress.Listen("pathCreated", pathCreated);
            }
        }

        private void pathCreated(params object[] args)
        {
            var nodes = (List<Node>) args[0];
            // The created path must contain both the semaphore and the target track from the hint,
            // so routes between other nodes do not advance the lesson.
            if (step == "switchNote"
                && nodes.Contains(nodeRepository.GetNodeByName("Node:Semaphore:18:3"))
                && nodes.Contains(nodeRepository.GetNodeByName("Node:Track:2:28,3-33,3")))
            {
                timeController.TimeNormal();
                EventManager.StopListening("pathCreated", pathCreated);
                var node1 = nodeRepository.GetNodeByName("Node:Track:2:28,3-33,3");
                progress.ShowHint(node1, "Great! You created the route, the semaphore is green and the train is moving on again. Note that you do not have to operate switches - they are set automatically.\n\nWait until the train leaves the board!");
                step = "delete1";
                progress.Listen("trainDisposed", trainDisposed);
            }
        }

        private void trainDisposed(params object[] args)
        {
            // This handler has no step check: any disposed train moves the tutorial on to the
            // route-building lesson.
            timeController.TimeNormal();
            EventManager.StopListening("trainDisposed", trainDisposed);
            progress.ShowHint(
                nodeRepository.GetNodeByName("Node:Semaphore:18:2"),
                "Create route from Central platform #2 to East End platform #1!");
            step = "createC2E1";
            progress.Listen("pathCreated", createdC2E1);
        }

        private void createdC2E1(params object[] args)
        {
            var nodes = (List<Node>) args[0];
            var semaphore = nodeRepository.GetNodeByName("Node:Semaphore:18:2");
            // Checks the semaphore named in the hint and the track 28,3-33,3; any other route
            // leaves the listener in place.
            if (step == "createC2E1" && nodes.Contains(semaphore)
                                     && nodes.Contains(nodeRepository
                                         .GetNodeByName("Node:Track:2:28,3-33,3")))
            {
                timeController.TimeNormal();
                EventManager.StopListening("pathCreated", createdC2E1);
                var westSemaphore = nodeRepository.GetNodeByName("Node:Semaphore:4:3");
                var centralTrack2 = nodeRepository.GetNodeByName("Node:Track:2:13,2-18,2");
                // Two routes are built in code, one into a Central track and one out of it, so the
                // following lessons have routes to delete. Step is left at createC2E1 here.
                interlocking.CreatePath((Semaphore) westSemaphore, (Connection) centralTrack2, false);
                var centralSemaphore2 = nodeRepository.GetNodeByName("Node:Semaphore:18:2");
                var eastTrack2 = nodeRepository.GetNodeByName("Node:Track:2:28,2-33,2");
                interlocking.CreatePath((Semaphore) centralSemaphore2, (Connection) eastTrack2, false);
                //show dialog here
                var node = nodeRepository.GetNodeByName("Node:Semaphore:4:3");
                progress.ShowHint(node,
                    "Assume this route was created by mistake and you want to delete it.\n\nRight-click this semaphore to delete first section of the route");
                progress.Listen("nodeRightClicked", deletedW1C2);
            }
        }

        private void deletedW1C2(params object[] args)
        {
            var node = (Node) args[0];
            // Only the node name is checked here, not step.
            if (node.Name == "Node:Semaphore:4:3")
            {
                EventManager.StopListening("nodeRightClicked", deletedW1C2);
                timeController.TimeNormal();
                var node1 = nodeRepository.GetNodeByName("Node:Semaphore:18:2");
                progress.ShowHint(node1,
                    "Well, first section of the route is deleted. Right-click always deletes subsequent section of the route.\n\nRight-click this semaphore to delete rest of the route!");
                // Set to "deleted", a value that no handler compares against.
                step = "deleted";
                progress.Listen("nodeRightClicked", deletedC2E2);
            }
        }

        private void deletedC2E2(params object[] args)
        {
            var node = (Node) args[0];
            if (node.Name == "Node:Semaphore:18:2")
            {
                timeController.TimeNormal();
                EventManager.StopListening("nodeRightClicked", deletedC2E2);
                progress.ShowHint(
                    nodeRepository.GetNodeByName("Node:Track:2:28,3-33,3"),
                    "Create route from East End platform #1 to Central platform #1!");
                step = "createE1C1";
                progress.Listen("pathCreated", createdE1C1);
            }
        }

        private void createdE1C1(params object[] args)
        {
            var nodes = (List<Node>) args[0];
            // Requires both the semaphore and the track in the path; the next hint is anchored on
            // that track.
            if (step == "createE1C1" && nodes.Contains(nodeRepository.GetNodeByName("Node:Semaphore:28:3"))
                                     && nodes.Contains(nodeRepository
                                         .GetNodeByName("Node:Track:2:13,3-18,3")))
            {
                timeController.TimeNormal();
                EventManager.StopListening("pathCreated", createdE1C1);
                var node = nodeRepository.GetNodeByName("Node:Track:2:13,3-18,3");
                progress.ShowHint(node, "Great! Now delete it!");
                step = "deleteE1C1";
                progress.Listen("nodeRightClicked", deletedE1C1);
            }
        }

        private void deletedE1C1(params object[] args)
        {
            var node = (Node) args[0];
            // Completing this lesson calls LoadNextLevel, which ends the tutorial.
            if (step == "deleteE1C1" && node.Name == "Node:Semaphore:28:3")
            {
                timeController.TimeNormal();
                EventManager.StopListening("nodeRightClicked", deletedE1C1);
                gameController.LoadNextLevel();
            }
        }

        public List<ScheduledTrain> CreateTimetable(Dictionary<string, Railroad.Station> stations)
        {
            var list = new List<ScheduledTrain>();
            // A single eastbound train at 08:00 that passes all three stations, with 1 as the
            // argument for each. The dictionary indexer throws KeyNotFoundException if any of the
            // three names is missing.
            var train = new ScheduledTrainBuilder("Os 1000", new TimeSpan(8, 0, 0), RailroadDirection.East)
                .WithPass(stations["West End"], 1)
                .WithPass(stations["Central"], 1)
                .WithPass(stations["East End"], 1)
                .HavingLocomotive().HavingPassengerCars(2).Build();
            list.Add(train);
            return list;
        }
    }
}
