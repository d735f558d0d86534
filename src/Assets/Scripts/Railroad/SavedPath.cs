/*
 * Serializable form of a Path that stores every node as a name-based reference. Load rebuilds a
 * new Path by looking each name up in the node repository, so the nodes must exist under the same
 * names when it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game.Railroad {
    [Serializable]
    public class SavedPath {
        private readonly SavedNodeReference origin;
        private readonly SavedNodeReference destination;
        private readonly SavedNodeReference nextSemaphore;
        private readonly List<SavedNodeReference> route;
        private readonly List<SavedNodeReference> deallocated;

        /// <summary>
        /// Kept only in memory; it is not serialized, so it is lost after deserialization.
        /// </summary>
        [NonSerialized] private readonly Path original;

        public SavedPath(Path path) {
            origin = new SavedNodeReference(path.Origin);
            destination = new SavedNodeReference(path.Destination);
            // Left null when the path has no next semaphore; Load turns that back into null
            // through the null-conditional call.
            if (path.NextSemaphore != null) {
                nextSemaphore = new SavedNodeReference(path.NextSemaphore);
            }

            route = path.Route
                .Select(node => new SavedNodeReference(node))
                .ToList();

            deallocated = path.Deallocated
                .Select(node => new SavedNodeReference(node))
                .ToList();

            original = path;
        }

        public Path Load() {
            // The casts throw if a name now resolves to a node of a different type.
            Semaphore ns = (Semaphore) nextSemaphore?.GetNode();
            return new Path((Semaphore) origin.GetNode(), (Connection) destination.GetNode(),
                route.Select(node => node.GetNode()).ToList(), deallocated.Select(node => node.GetNode()).ToList(),
                ns);
        }
    }
}
