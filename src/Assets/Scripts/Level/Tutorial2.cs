/*
 * Runs the second tutorial as a chain of event-driven lessons on a fixed board, with building,
 * contracts and scoring turned off. Start shows the first hint and listens for a node click. Each
 * handler checks that the event matches the expected node or path, stops its own subscription,
 * shows the next hint through TutorialProgress and subscribes the next handler. Midway it adds one
 * scheduled train to the timetable. The level ends when a train is disposed: a correct terminus
 * platform loads the next level, and any other platform restarts this one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contract;
using Game.Railroad;
using Game.Schedule;
using Game.Time;
using UnityEngine.Events;

namespace Game.Level
{
    public class Tutorial2 : LevelDefinition
    {

        private readonly GameController gameController;
        
        private readonly Schedule.Timetable timetable;
        
        private readonly NodeRepository nodeRepository;
        
        /// <summary>
        /// Stations keyed by display name; the tutorial train is built from the "Iron Falls" and
        /// "Minestown" entries, so both keys must be present.
        /// </summary>
        private readonly Dictionary<string, Station> stations;
        private readonly TimeController timeController;
        private readonly TutorialProgress progress;

        public Tutorial2(GameController gameController, Schedule.Timetable timetable, NodeRepository nodeRepository, TimeController timeController, Dictionary<string, Station> stations)
        {
            this.timeController = timeController;
            this.gameController = gameController;
            this.timetable = timetable;
            this.nodeRepository = nodeRepository;
            this.stations = stations;
            // TutorialProgress receives the ordered array from Handlers; reordering that array
            // changes which lesson a loaded state resumes at.
            progress = new TutorialProgress(gameController, nodeRepository, Handlers);
        }

        /// <summary>
        /// No trains are scheduled up front; the only train of the level is added later by
        /// path6Created.
        /// </summary>
        public List<ScheduledTrain> CreateTimetable(Dictionary<string, Station> stations)
        {
            return new List<ScheduledTrain>();
        }

        public string Name => "tutorial2";
        
        public bool IsEndless => true;

        public bool IsBuildingEnabled => false;

        public ScoringModel ScoringModel => ScoringModel.NONE;

        public bool ContractsEnabled => false;
	    
        public bool ConfirmEachContract => false;

        /// <summary>
        /// Reading this throws; LevelController reads InitialScore only for the DECREASING_SCORE
        /// and ECONOMY models, and this level reports NONE.
        /// </summary>
        public int InitialScore => throw new NotImplementedException("LevelInstance not scored");

        /// <summary>
        /// Activates the whole board, anchors the first hint on the semaphore where the route
        /// begins and waits for a click on it.
        /// </summary>
        public void Start()
        {
            gameController.GameBoard.ActivateAll();

            var node = nodeRepository.GetNodeByName("Node:Semaphore:52:4");
            
            progress.ShowHint(node, "Let's move to a complex scenario. Assume you are going to create a route from Iron Falls to Minestown.\n\nClick this semaphore to start routing!");
            
            progress.Listen("nodeClicked", semaphore1Clicked);

            gameController.CameraController.ResetCamera();
        }

        public LevelDefinitionState Save()
        {
            return progress.Save(null);
        }

        public void Load(LevelDefinitionState state)
        {
            // Delegates entirely to TutorialProgress, which restores the awaited handler.
            progress.Load(state);
        }

        // the handlers of the lessons in order; a save keeps which one is awaited
        private UnityAction<object[]>[] Handlers => new UnityAction<object[]>[]
        {
            semaphore1Clicked, pathToAutoblockCreated, path3Created, path4Created, path5Created, routingExited,
            path6Created, trainStopped, routeBeginFixed, trainInfoShown, routeEndFixed, trainDisposed
        };

        /// <summary>
        /// Every node click arrives here; clicks on other nodes are ignored, and the handler stays
        /// subscribed until Node:Semaphore:52:4 is clicked.
        /// </summary>
        private void semaphore1Clicked(object[] args)
        {
            var node = (Node) args[0];
            if (node.Name == "Node:Semaphore:52:4")
            {
                timeController.TimeNormal();
                
                // The handler unsubscribes through EventManager before registering the next one
                // through progress, so this lesson cannot fire again.
                EventManager.StopListening("nodeClicked", semaphore1Clicked);
                
                node = nodeRepository.GetNodeByName("Node:AutoBlock:40:4");
                progress.ShowHint(node, "The dashed section is an autoblock. Autoblocks are long tracks (much longer than displayed) split by automatic semaphores to several blocks. You can send another train to autoblock as soon as its first block is free. All trains in one autoblock must go in same direction.\n\nClick anywhere inside this autoblock to finish first part of the route!");

                progress.Listen("pathCreated", pathToAutoblockCreated);
            }
        }

        /// <summary>
        /// Receives the node list of each newly created path. The lesson advances only when one
        /// path contains both the starting semaphore and the first autoblock; a path built
        /// elsewhere leaves this handler waiting.
        /// </summary>
        private void pathToAutoblockCreated(object[] args)
        {
            var nodes = (List<Node>) args[0];
            
            if (nodes.Contains(nodeRepository.GetNodeByName("Node:Semaphore:52:4"))
                && nodes.Contains(nodeRepository.GetNodeByName("Node:AutoBlock:40:4")))
            { 
                timeController.TimeNormal();
                
                EventManager.StopListening("pathCreated", pathToAutoblockCreated);

                var node = nodeRepository.GetNodeByName("Node:Track:2:30,4-34,4");
                progress.ShowHint(node, "Note the highlighted semaphores and tracks. It indicates that routing is still on.\n\nExtend the route by clicking this track!");
                
                progress.Listen("pathCreated", path3Created);
            }
        }
        
        /// <summary>
        /// Same pattern as the previous step: the next segment must join Node:Semaphore:40:4 to the
        /// track named in the hint.
        /// </summary>
        private void path3Created(object[] args)
        {
            var nodes = (List<Node>) args[0];
            
            if (nodes.Contains(nodeRepository.GetNodeByName("Node:Semaphore:40:4"))
                && nodes.Contains(nodeRepository.GetNodeByName("Node:Track:2:30,4-34,4")))
            { 
                timeController.TimeNormal();
                
                EventManager.StopListening("pathCreated", path3Created);

                var node = nodeRepository.GetNodeByName("Node:AutoBlock:21:4");
                progress.ShowHint(node, "So, you can chain routing commands to speed up route creation.\n\nExtend the route to this autoblock!");
                
                progress.Listen("pathCreated", path4Created);
            }
        }
        
        private void path4Created(object[] args)
        {
            var nodes = (List<Node>) args[0];
            
            if (nodes.Contains(nodeRepository.GetNodeByName("Node:Semaphore:30:4"))
                && nodes.Contains(nodeRepository.GetNodeByName("Node:AutoBlock:21:4")))
            { 
                timeController.TimeNormal();
                
                EventManager.StopListening("pathCreated", path4Created);

                var node = nodeRepository.GetNodeByName("Node:Track:2:8,5-15,5");
                progress.ShowHint(node, "Remember that just one click is needed to extend the route if routing is on. Ignore semaphore acting in opposite direction. Focus on what is highlighted.\n\nExtend the route to this track (#3)! ");
                
                progress.Listen("pathCreated", path5Created);
            }
        }
        
        /// <summary>
        /// Once the segment into track #3 exists, the next lesson waits for routing to be switched
        /// off rather than for another path.
        /// </summary>
        private void path5Created(object[] args)
        {
            var nodes = (List<Node>) args[0];
            
            if (nodes.Contains(nodeRepository.GetNodeByName("Node:Semaphore:21:4"))
                && nodes.Contains(nodeRepository.GetNodeByName("Node:Track:2:8,5-15,5")))
            { 
                timeController.TimeNormal();
                
                EventManager.StopListening("pathCreated", path5Created);

                var node = nodeRepository.GetNodeByName("Node:Semaphore:15:5");
                progress.ShowHint(node, "Good! You have created a long route. Note that the semaphores acting in opposite direction switched to a different symbol ('='). Trains ignore them.\n\nRight-click to blank space to exit routing!");
                
                progress.Listen("routingDisabled", routingExited);
            }
        }
        
        /// <summary>
        /// Accepts any routingDisabled event without checking its arguments.
        /// </summary>
        private void routingExited(object[] args)
        {
            timeController.TimeNormal();
                
            EventManager.StopListening("routingDisabled", routingExited);

            var node = nodeRepository.GetNodeByName("Node:Track:2:3,3-5,3");
            progress.ShowHint(node, "To start routing again, you have to click the semaphore at the beginning of the subsequent route.\n\nExtend the route to this track (two clicks needed)!");
                
            progress.Listen("pathCreated", path6Created);
        }
        
        /// <summary>
        /// The route is complete once a path joins Node:Semaphore:8:5 to the last track; only then
        /// is the tutorial's train created.
        /// </summary>
        private void path6Created(object[] args)
        {
            var nodes = (List<Node>) args[0];
            
            if (nodes.Contains(nodeRepository.GetNodeByName("Node:Semaphore:8:5"))
                && nodes.Contains(nodeRepository.GetNodeByName("Node:Track:2:3,3-5,3")))
            { 
                timeController.TimeNormal();
                
                EventManager.StopListening("pathCreated", path6Created);

                var node = nodeRepository.GetNodeByName("Node:Semaphore:15:5");
                progress.ShowHint(node, "You have finished the route for a train. All tracks, switches and semaphores are set and allocated for the train.\n\nWatch the train approaching the station!");

                // The interpolation formats 100 with the pattern 000, so the identifier is Os1100.
                var id = $"Os1{100:000}";
                // Due 25 seconds after the current game time, heading west, with a stop at Iron
                // Falls given number 2, a 180-second transit and a terminus at Minestown given
                // number 1, made of a locomotive and three passenger cars.
                var approachingTrain = new ScheduledTrainBuilder(id, this.timeController.CurrentTime.Add(TimeSpan.FromSeconds(25)), RailroadDirection.West)
                    .WithStop(stations["Iron Falls"],2)
                    .WithTransit(TimeSpan.FromSeconds(180))
                    .WithTerminus(stations["Minestown"],1)
                    .HavingLocomotive().HavingPassengerCars(3)
                    .Build();
                // Added directly to the shared timetable, because CreateTimetable returned an
                // empty list.
                timetable.AddTrain(approachingTrain);

                progress.Listen("trainStopped", trainStopped);
            }
        }
        
        /// <summary>
        /// Advances on any trainStopped event, with no check of which train stopped.
        /// </summary>
        private void trainStopped(object[] args)
        {
            timeController.TimeNormal();
            
            EventManager.StopListening("trainStopped", trainStopped);

            var node = nodeRepository.GetNodeByName("Node:Semaphore:52:4");
            progress.ShowHint(node, "Oops, the route is created from a wrong platform (our mistake, we apologize).\n\nFix the route so that the train can leave the station! (Remember what right click does...)");
                
            progress.Listen("pathCreated", routeBeginFixed);
        }
        
        /// <summary>
        /// The repaired start must run from Node:Semaphore:52:3 into the same autoblock as the
        /// first path, so a new path from 52:4 does not count.
        /// </summary>
        private void routeBeginFixed(object[] args)
        {
            var nodes = (List<Node>) args[0];
            
            if (nodes.Contains(nodeRepository.GetNodeByName("Node:Semaphore:52:3"))
                && nodes.Contains(nodeRepository.GetNodeByName("Node:AutoBlock:40:4")))
            { 
                timeController.TimeNormal();
                
                EventManager.StopListening("pathCreated", routeBeginFixed);

                var node = nodeRepository.GetNodeByName("Node:Semaphore:15:5");
                progress.ShowHint(node, "Each train has a timetable. You can see it in train info box that displays after clicking a train.\n\nClick the train to see its details!");
                
                progress.Listen("trainInfoShown", trainInfoShown);
            }
        }
        
        /// <summary>
        /// Advances on any trainInfoShown event.
        /// </summary>
        private void trainInfoShown(object[] args)
        {
            timeController.TimeNormal();
            
            EventManager.StopListening("trainInfoShown", trainInfoShown);

            var node = nodeRepository.GetNodeByName("Node:Semaphore:15:5");
            progress.ShowHint(node, "You can see the stations as well as platform numbers train should stop at. Each stop has given arrival and departure time. You must follow the timetables and route trains to their destinations.\n\nFix the route according to the timetable (hint: platform number matters).");
                
            progress.Listen("pathCreated", routeEndFixed);
        }
        
        private void routeEndFixed(object[] args)
        {
            var nodes = (List<Node>) args[0];
            
            // The track is looked up once and used both for the check and as the hint anchor; a
            // path from Node:Semaphore:21:4 into it completes the fix.
            var node = nodeRepository.GetNodeByName("Node:Track:2:8,4-15,4");
            if (nodes.Contains(nodeRepository.GetNodeByName("Node:Semaphore:21:4"))
                && nodes.Contains(node))
            { 
                timeController.TimeNormal();
                
                EventManager.StopListening("pathCreated", routeEndFixed);

                progress.ShowHint(node, "You fixed the route. You can watch the train reaching its destination. As the train passes the route, track and semaphores are freed again and ready for another route.\n\nUse buttons in upper right corner to control the speed of time. Try using keys '1', '2' and '3' to cycle through them!");
                
                progress.Listen("trainDisposed", trainDisposed);
            }
        }
        
        /// <summary>
        /// Judges the outcome when a train is disposed. The handler unsubscribes first, so only the
        /// first disposal is judged. A last stop whose track has station number 1, the number given
        /// to WithTerminus, loads the next level (LevelController maps tutorial2 to level1). A null
        /// last stop compares unequal and takes the failure branch, whose dialog restarts the
        /// level.
        /// </summary>
        private void trainDisposed(object[] args)
        {
            var train = (global::Game.Train.Train) args[0];
            EventManager.StopListening("trainDisposed", trainDisposed);

            if (train.Stops.Last()?.Track.StationNumber == 1)
            {
                gameController.LoadNextLevel();
            }
            else
            {
                gameController.ModalDialog.ShowModalDialog("Failed", "Train arrived to a bad destination platform. Please, try again!", gameController.RestartLevel);
            }
        }

    }
}
