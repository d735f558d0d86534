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
        
        private readonly Dictionary<string, Station> stations;
        private readonly TimeController timeController;
        private string listenedEvent;
        private UnityAction<object[]> listener;
        private string hintNode;
        private string hintText;

        public Tutorial2(GameController gameController, Schedule.Timetable timetable, NodeRepository nodeRepository, TimeController timeController, Dictionary<string, Station> stations)
        {
            this.timeController = timeController;
            this.gameController = gameController;
            this.timetable = timetable;
            this.nodeRepository = nodeRepository;
            this.stations = stations;
        }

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

        public int InitialScore => throw new NotImplementedException("LevelInstance not scored");

        public void Start()
        {
            gameController.GameBoard.ActivateAll();

            var node = nodeRepository.GetNodeByName("Node:Semaphore:52:4");
            
            ShowHint(node, "Let's move to a complex scenario. Assume you are going to create a route from Iron Falls to Minestown.\n\nClick this semaphore to start routing!");
            
            Listen("nodeClicked", semaphore1Clicked);

            gameController.CameraController.ResetCamera();
        }

        public LevelDefinitionState Save()
        {
            return new SavedTutorial2(listenedEvent, Array.IndexOf(Handlers, listener), hintNode, hintText);
        }

        public void Load(LevelDefinitionState state)
        {
            var tutorialState = (SavedTutorial2) state;
            ShowHint(nodeRepository.GetNodeByName(tutorialState.HintNode), tutorialState.HintText);
            Listen(tutorialState.ListenedEvent, Handlers[tutorialState.Handler]);
        }

        // the handlers of the lessons in order; a save keeps which one is awaited
        private UnityAction<object[]>[] Handlers => new UnityAction<object[]>[]
        {
            semaphore1Clicked, pathToAutoblockCreated, path3Created, path4Created, path5Created, routingExited,
            path6Created, trainStopped, routeBeginFixed, trainInfoShown, routeEndFixed, trainDisposed
        };

        private void Listen(string eventName, UnityAction<object[]> handler)
        {
            listenedEvent = eventName;
            listener = handler;
            EventManager.StartListening(eventName, handler, transient: true);
        }

        private void ShowHint(Node node, string text)
        {
            hintNode = node.Name;
            hintText = text;
            gameController.DisplayBoardDialog(node.GetBoardNode().GetPosition(), text);
        }

        [Serializable]
        public class SavedTutorial2 : LevelDefinitionState
        {
            public readonly string ListenedEvent;
            public readonly int Handler;
            public readonly string HintNode;
            public readonly string HintText;

            public SavedTutorial2(string listenedEvent, int handler, string hintNode, string hintText)
            {
                ListenedEvent = listenedEvent;
                Handler = handler;
                HintNode = hintNode;
                HintText = hintText;
            }
        }

        private void semaphore1Clicked(object[] args)
        {
            var node = (Node) args[0];
            if (node.Name == "Node:Semaphore:52:4")
            {
                timeController.TimeNormal();
                
                EventManager.StopListening("nodeClicked", semaphore1Clicked);
                
                node = nodeRepository.GetNodeByName("Node:AutoBlock:40:4");
                ShowHint(node, "The dashed section is an autoblock. Autoblocks are long tracks (much longer than displayed) split by automatic semaphores to several blocks. You can send another train to autoblock as soon as its first block is free. All trains in one autoblock must go in same direction.\n\nClick anywhere inside this autoblock to finish first part of the route!");

                Listen("pathCreated", pathToAutoblockCreated);
            }
        }

        private void pathToAutoblockCreated(object[] args)
        {
            var nodes = (List<Node>) args[0];
            
            if (nodes.Contains(nodeRepository.GetNodeByName("Node:Semaphore:52:4"))
                && nodes.Contains(nodeRepository.GetNodeByName("Node:AutoBlock:40:4")))
            { 
                timeController.TimeNormal();
                
                EventManager.StopListening("pathCreated", pathToAutoblockCreated);

                var node = nodeRepository.GetNodeByName("Node:Track:2:30,4-34,4");
                ShowHint(node, "Note the highlighted semaphores and tracks. It indicates that routing is still on.\n\nExtend the route by clicking this track!");
                
                Listen("pathCreated", path3Created);
            }
        }
        
        private void path3Created(object[] args)
        {
            var nodes = (List<Node>) args[0];
            
            if (nodes.Contains(nodeRepository.GetNodeByName("Node:Semaphore:40:4"))
                && nodes.Contains(nodeRepository.GetNodeByName("Node:Track:2:30,4-34,4")))
            { 
                timeController.TimeNormal();
                
                EventManager.StopListening("pathCreated", path3Created);

                var node = nodeRepository.GetNodeByName("Node:AutoBlock:21:4");
                ShowHint(node, "So, you can chain routing commands to speed up route creation.\n\nExtend the route to this autoblock!");
                
                Listen("pathCreated", path4Created);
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
                ShowHint(node, "Remember that just one click is needed to extend the route if routing is on. Ignore semaphore acting in opposite direction. Focus on what is highlighted.\n\nExtend the route to this track (#3)! ");
                
                Listen("pathCreated", path5Created);
            }
        }
        
        private void path5Created(object[] args)
        {
            var nodes = (List<Node>) args[0];
            
            if (nodes.Contains(nodeRepository.GetNodeByName("Node:Semaphore:21:4"))
                && nodes.Contains(nodeRepository.GetNodeByName("Node:Track:2:8,5-15,5")))
            { 
                timeController.TimeNormal();
                
                EventManager.StopListening("pathCreated", path5Created);

                var node = nodeRepository.GetNodeByName("Node:Semaphore:15:5");
                ShowHint(node, "Good! You have created a long route. Note that the semaphores acting in opposite direction switched to a different symbol ('='). Trains ignore them.\n\nRight-click to blank space to exit routing!");
                
                Listen("routingDisabled", routingExited);
            }
        }
        
        private void routingExited(object[] args)
        {
            timeController.TimeNormal();
                
            EventManager.StopListening("routingDisabled", routingExited);

            var node = nodeRepository.GetNodeByName("Node:Track:2:3,3-5,3");
            ShowHint(node, "To start routing again, you have to click the semaphore at the beginning of the subsequent route.\n\nExtend the route to this track (two clicks needed)!");
                
            Listen("pathCreated", path6Created);
        }
        
        private void path6Created(object[] args)
        {
            var nodes = (List<Node>) args[0];
            
            if (nodes.Contains(nodeRepository.GetNodeByName("Node:Semaphore:8:5"))
                && nodes.Contains(nodeRepository.GetNodeByName("Node:Track:2:3,3-5,3")))
            { 
                timeController.TimeNormal();
                
                EventManager.StopListening("pathCreated", path6Created);

                var node = nodeRepository.GetNodeByName("Node:Semaphore:15:5");
                ShowHint(node, "You have finished the route for a train. All tracks, switches and semaphores are set and allocated for the train.\n\nWatch the train approaching the station!");

                var id = $"Os1{100:000}";
                var approachingTrain = new ScheduledTrainBuilder(id, this.timeController.CurrentTime.Add(TimeSpan.FromSeconds(25)), RailroadDirection.West)
                    .WithStop(stations["Iron Falls"],2)
                    .WithTransit(TimeSpan.FromSeconds(180))
                    .WithTerminus(stations["Minestown"],1)
                    .HavingLocomotive().HavingPassengerCars(3)
                    .Build();
                timetable.AddTrain(approachingTrain);

                Listen("trainStopped", trainStopped);
            }
        }
        
        private void trainStopped(object[] args)
        {
            timeController.TimeNormal();
            
            EventManager.StopListening("trainStopped", trainStopped);

            var node = nodeRepository.GetNodeByName("Node:Semaphore:52:4");
            ShowHint(node, "Oops, the route is created from a wrong platform (our mistake, we apologize).\n\nFix the route so that the train can leave the station! (Remember what right click does...)");
                
            Listen("pathCreated", routeBeginFixed);
        }
        
        private void routeBeginFixed(object[] args)
        {
            var nodes = (List<Node>) args[0];
            
            if (nodes.Contains(nodeRepository.GetNodeByName("Node:Semaphore:52:3"))
                && nodes.Contains(nodeRepository.GetNodeByName("Node:AutoBlock:40:4")))
            { 
                timeController.TimeNormal();
                
                EventManager.StopListening("pathCreated", routeBeginFixed);

                var node = nodeRepository.GetNodeByName("Node:Semaphore:15:5");
                ShowHint(node, "Each train has a timetable. You can see it in train info box that displays after clicking a train.\n\nClick the train to see its details!");
                
                Listen("trainInfoShown", trainInfoShown);
            }
        }
        
        private void trainInfoShown(object[] args)
        {
            timeController.TimeNormal();
            
            EventManager.StopListening("trainInfoShown", trainInfoShown);

            var node = nodeRepository.GetNodeByName("Node:Semaphore:15:5");
            ShowHint(node, "You can see the stations as well as platform numbers train should stop at. Each stop has given arrival and departure time. You must follow the timetables and route trains to their destinations.\n\nFix the route according to the timetable (hint: platform number matters).");
                
            Listen("pathCreated", routeEndFixed);
        }
        
        private void routeEndFixed(object[] args)
        {
            var nodes = (List<Node>) args[0];
            
            var node = nodeRepository.GetNodeByName("Node:Track:2:8,4-15,4");
            if (nodes.Contains(nodeRepository.GetNodeByName("Node:Semaphore:21:4"))
                && nodes.Contains(node))
            { 
                timeController.TimeNormal();
                
                EventManager.StopListening("pathCreated", routeEndFixed);

                ShowHint(node, "You fixed the route. You can watch the train reaching its destination. As the train passes the route, track and semaphores are freed again and ready for another route.\n\nUse buttons in upper right corner to control the speed of time. Try using keys '1', '2' and '3' to cycle through them!");
                
                Listen("trainDisposed", trainDisposed);
            }
        }
        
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
