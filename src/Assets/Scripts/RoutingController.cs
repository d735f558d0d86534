/*
 * Handles building a route in two clicks: first a start semaphore, then a destination connection.
 * Selecting a semaphore stores it, asks the Interlocking for reachable connections and highlights
 * them. Update repeats this query every frame while a semaphore is selected, so the highlight
 * follows the Left Ctrl key and any change in the railroad. Choosing a connection asks the
 * Interlocking for a path, redraws the route and raises pathCreated. selectedSemaphore and
 * possibleDestinations are the shared state that the clearing methods reset together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Board;
using Game.Railroad;
using UnityEngine;

namespace Game {
    public class RoutingController : MonoBehaviour {
        public Railroad.Interlocking Interlocking;

        [SerializeField] private Semaphore selectedSemaphore;
        [SerializeField] private List<Connection> possibleDestinations;

        private void Update() {
            if (selectedSemaphore != null)
                UpdatePossibleDesinations();
        }

        public void NodeSelectedForRoute(Semaphore newSelectedSemaphore) {
            // Inactive semaphores, and those whose IsActing is false, cannot start a route.
            if (!newSelectedSemaphore.Active) return;

            if (!newSelectedSemaphore.IsActing) return;

            if (selectedSemaphore != null)
                ClearSelection();

            selectedSemaphore = newSelectedSemaphore;

            UpdatePossibleDesinations();

            selectedSemaphore.BoardSemaphore.Select();
        }

        public void NodeSelectedForRoute(Connection connection) {
            if (!connection.Active) return;

            // A click on a connection only builds a route when a start is selected; otherwise it
            // cancels the selection.
            if (selectedSemaphore != null && possibleDestinations != null) {
                Railroad.Path path = Interlocking.CreatePath(selectedSemaphore, connection, ModifKeyPressed());

                if (path == null) return;
                var route = path.Route;

                if (route == null) return;
                ClearSelection();

                // Routing continues from the path's next non-manual semaphore. This runs after
                // ClearSelection so that the new selection is not wiped.
                if (path.NextSemaphore != null && path.NextSemaphore.Type != Semaphore.SemaphoreType.Manual)
                    NodeSelectedForRoute(path.NextSemaphore);

                route.Select(n => n.GetBoardNode())
                    .Where(boardNode => boardNode != null)
                    .ForEach(boardNode => boardNode.Refresh());

                EventManager.TriggerEvent("pathCreated", route);
            } else {
                ClearSelection();
            }
        }

        public void ClearSelection(bool notify = false) {
            RemovePossibleDestinationHighlight();

            if (selectedSemaphore != null) {
                selectedSemaphore.BoardSemaphore.Deselect();

                // routingDisabled is raised only when a semaphore was actually selected.
                if (notify)
                    EventManager.TriggerEvent("routingDisabled");
            }

            selectedSemaphore = null;
            possibleDestinations = null;
        }
        
        /// <summary>
        /// Drops the selection without deselecting or removing highlights on the board.
        /// </summary>
        public void Clear() {
            selectedSemaphore = null;
            possibleDestinations = null;
        }

        private void UpdatePossibleDesinations() {
            List<Connection> newPossibleDestinations =
                Interlocking.GetPossibleDestinations(selectedSemaphore, ModifKeyPressed());

            // Destinations that are unchanged (same count, with every old one present) skip the
            // redraw, so the per-frame call does not re-highlight every frame.
            if (possibleDestinations != null &&
                possibleDestinations.Count == newPossibleDestinations.Count &&
                possibleDestinations.All(newPossibleDestinations.Contains)) return;

            RemovePossibleDestinationHighlight();

            possibleDestinations = newPossibleDestinations;

            possibleDestinations.Select(node => node.GetBoardNode())
                .Where(highlightable => highlightable != null)
                .ForEach(node => node.PossibleToRoute());
        }

        private void RemovePossibleDestinationHighlight() {
            if (possibleDestinations != null)
                possibleDestinations.Select(node => node.GetBoardNode())
                    .Where(highlightable => highlightable != null)
                    .ForEach(node => node.Deselect());
        }

        public void DeletePathFromSemaphore(Semaphore semaphore) {
            ClearSelection();
            Interlocking.DeallocatePath(semaphore);
        }

        /// <summary>
        /// Held Left Ctrl is passed to the Interlocking for both the destination lookup and path
        /// creation.
        /// </summary>
        private static bool ModifKeyPressed() => UnityEngine.Input.GetKey(KeyCode.LeftControl);

        public List<Node> GetPossibleDestinations() {
            // Returns a copy, so callers cannot change the stored list.
            return new List<Node>(possibleDestinations);
        }
    }
}
