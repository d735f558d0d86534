/*
 * Remembers the tutorial's current listened event and hint so they can be saved and restored.
 * Listen and ShowHint record what they register or show, and Save packs these with a step name.
 * Load shows the hint again, registers the listener again and returns the step.
 */
using System;
using Game.Railroad;
using UnityEngine.Events;

namespace Game.Level
{
    /// <summary> The event a tutorial awaits and the hint it shows, so that a save carries on from there. </summary>
    public class TutorialProgress
    {
        private readonly GameController gameController;
        private readonly NodeRepository nodeRepository;
        /// <summary>
        /// Fixed list of handlers. A save stores the listener as its index in this array, so the
        /// same array in the same order must be supplied when loading.
        /// </summary>
        private readonly UnityAction<object[]>[] handlers;
        private string listenedEvent;
        private UnityAction<object[]> listener;
        private string hintNode;
        private string hintText;

        public TutorialProgress(GameController gameController, NodeRepository nodeRepository,
            UnityAction<object[]>[] handlers)
        {
            this.gameController = gameController;
            this.nodeRepository = nodeRepository;
            this.handlers = handlers;
        }

        public void Listen(string eventName, UnityAction<object[]> handler)
        {
            listenedEvent = eventName;
            listener = handler;
            EventManager.StartListening(eventName, handler, true);
        }

        public void ShowHint(Node node, string text)
        {
            // Only the node's name is kept, so the hint can be saved and found again with
            // GetNodeByName.
            hintNode = node.Name;
            hintText = text;
            gameController.DisplayBoardDialog(node.GetBoardNode().GetPosition(), text);
        }

        public LevelDefinitionState Save(string step)
        {
            // Listen must have been given an element of handlers for Load to find it again, since
            // IndexOf yields -1 otherwise.
            return new SavedTutorial(step, listenedEvent, Array.IndexOf(handlers, listener), hintNode, hintText);
        }

        /// <returns> the saved step </returns>
        public string Load(LevelDefinitionState state)
        {
            var tutorialState = (SavedTutorial) state;
            // The hint is shown before the listener is registered, and both use the saved values
            // exactly as stored.
            ShowHint(nodeRepository.GetNodeByName(tutorialState.HintNode), tutorialState.HintText);
            Listen(tutorialState.ListenedEvent, handlers[tutorialState.Handler]);
            return tutorialState.Step;
        }

        [Serializable]
        public class SavedTutorial : LevelDefinitionState
        {
            public readonly string Step;
            public readonly string ListenedEvent;
            public readonly int Handler;
            public readonly string HintNode;
            public readonly string HintText;

            public SavedTutorial(string step, string listenedEvent, int handler, string hintNode, string hintText)
            {
                Step = step;
                ListenedEvent = listenedEvent;
                Handler = handler;
                HintNode = hintNode;
                HintText = hintText;
            }
        }
    }
}
