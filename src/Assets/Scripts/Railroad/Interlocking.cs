/*
 * Holds candidate routes from semaphores to destinations (PossiblePaths) and the routes currently
 * set (createdPaths). The lookups filter candidates by origin and by whether they can be used for
 * routing or for building. CreatePath copies the shortest usable candidate into a new Path and
 * allocates it, which sets switches along the route and frees semaphores passed from behind. The
 * path is then tracked until DeallocateNode has released every node on its route. DeallocatePath
 * frees the stretch ahead of a semaphore when no node on it is occupied. SavedInterlocking stores
 * the set paths and shunting tracks, and restores them through AllocatePath.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Game.Railroad
{
    public class Interlocking : MonoBehaviour
    {
        /// <summary>
        /// Readonly reference, so Clear empties it in place and holders of the list see the change.
        /// </summary>
        public readonly List<Path> PossiblePaths = new List<Path>();
        private List<Path> createdPaths = new List<Path>();

        public List<Connection> GetPossibleDestinations(Semaphore origin, bool shunting)
        {
            return PossiblePaths
                .Where(path => path.Origin == origin && path.CanUseForRouting(shunting))
                .Select(path => path.Destination)
                .ToList();
        }

        public List<Connection> GetPossibleBuildDestinations(Semaphore origin)
        {
            return PossiblePaths
                .Where(path => path.Origin == origin && path.CanUseForBuilding())
                .Select(path => path.Destination)
                .ToList();
        }

        /// <summary>
        /// Candidates are sorted by Length, so the shortest usable one wins; null if none is
        /// usable.
        /// </summary>
        public Path GetPath(Node origin, Node destination, bool shunting)
        {
            return PossiblePaths
                .Where(path => path.Origin == origin && path.Destination == destination)
                .OrderBy(path => path.Length)
                .FirstOrDefault(path => path.CanUseForRouting(shunting));
        }

        /// <summary>
        /// Unlike GetPath, there is no ordering: the first usable candidate in list order is
        /// returned.
        /// </summary>
        public Path GetPathForBuild(Node origin, Node destination)
        {
            return PossiblePaths
                .Where(path => path.Origin == origin && path.Destination == destination)
                .FirstOrDefault(path => path.CanUseForBuilding());
        }

        public Path CreatePath(Semaphore origin, Connection destination, bool shunting)
        {
            var pathTemplate = GetPath(origin, destination, shunting);
            if (pathTemplate == null) return null;
            // The allocated copy goes into createdPaths, while the caller receives the template.
            var path = new Path(origin, destination, pathTemplate.Route, pathTemplate.NextSemaphore);
            AllocatePath(path);
            
            if (shunting)
            {
                // Shunting requires a Track destination; otherwise track is null and the next line
                // throws.
                var track = destination as Track;
                track.AllocationState = Node.State.Shunting;
                track.UpdateShunting();
            }
            
            return pathTemplate;
        }

        public void DeallocateNode(Node node)
        {
            // If a node lies on several set paths, the earliest path still holding it releases it
            // first.
            var path = createdPaths.FirstOrDefault(p => p.Route.Contains(node) && !p.Deallocated.Contains(node));
            if (path == null) return;
            path.DeallocateNode(node);
            // Once every route node is released, the path stops being tracked.
            if (path.Deallocated.Count == path.Route.Count)
            {
                createdPaths.Remove(path);
            }
        }

        private void AllocatePath(Path path)
        {
            for (var i = 0; i < path.Route.Count; ++i)
            {
                var current = path.Route[i];
                current.AllocationState = Node.State.Allocated;
                if (current is Switch switchPoint)
                {
                    // A switch at index 0 would read index -1, so a route must not start with a
                    // switch.
                    var previous = path.Route[i - 1];
                    // The destination is not part of Route, so the last switch joins its
                    // predecessor to the destination. For example, route [S, T1, W] connects W
                    // between T1 and the destination.
                    var next = i + 1 >= path.Route.Count ? path.Destination : path.Route[i + 1];
                    switchPoint.SetConnected((Connection)previous, (Connection)next);
                }
                else if (current is Semaphore semaphore)
                {
                    // The first semaphore is the origin and stays allocated.
                    if (i == 0)
                        continue;
                    var previous = path.Route[i - 1];
                    // A semaphore that acts when entered from the previous piece stays allocated;
                    // one passed from the other side is freed and stops acting.
                    if (semaphore.IsActingFrom((Connection)previous))
                        continue;
                    semaphore.AllocationState = Node.State.Free;
                    semaphore.IsActing = false;
                }
            }

            createdPaths.Add(path);
            // Runs after the loop, so nodes already listed as released end up Free even though the
            // loop marked them Allocated. The path then starts with an empty release list.
            var deallocated = new List<Node>(path.Deallocated);
            path.Deallocated = new List<Node>();
            
            foreach (var node in deallocated)
            {
                node.AllocationState = Node.State.Free;
            }
        }

        public void DeallocatePath(Semaphore semaphore)
        {
            if (semaphore.AllocationState != Node.State.Allocated || !semaphore.IsActing) return;
            var pathToNextSemaphore = semaphore.PathToNextSemaphore();
            // All or nothing: one occupied node anywhere ahead keeps the whole stretch allocated.
            if (pathToNextSemaphore.Any(node => node.AllocationState == Node.State.Occupied))
            {
                return;
            }

            // Frees allocated nodes plus any non-acting semaphore, whatever that semaphore's
            // state. Shunting tracks are untouched because they are not Allocated.
            pathToNextSemaphore
                .Where(node => node.AllocationState == Node.State.Allocated || node is Semaphore passed && !passed.IsActing)
                .ForEach(node => node.AllocationState = Node.State.Free);

            // A shunting track holding exactly one train becomes Occupied; others stay in
            // shunting.
            pathToNextSemaphore
                .OfType<Track>()
                .Where(track => track.AllocationState == Node.State.Shunting && track.Trains.Count == 1)
                .ForEach(
                    track =>
                    {
                        track.AllocationState = Node.State.Occupied;
                        track.UpdateShunting();
                    });
        }

        public void Clear()
        {
            PossiblePaths.Clear();
            createdPaths.Clear();
        }
        
        [System.Serializable]
        public class SavedInterlocking
        {
            private readonly List<SavedPath> createdPaths;
            private readonly List<SavedNodeReference> shuntingTracks;
            public SavedInterlocking(Interlocking interlocking)
            {
                createdPaths = interlocking.createdPaths.Select(path => new SavedPath(path)).ToList();
                shuntingTracks = GameController.NodeRepository.GetNodes().OfType<Track>()
                    .Where(track => track.AllocationState == Node.State.Shunting)
                    .Select(track => new SavedNodeReference(track)).ToList();
            }

            public void Load(Interlocking interlocking)
            {
                // Replaced rather than cleared, then refilled by AllocatePath as each saved path
                // is rebuilt.
                interlocking.createdPaths = new List<Path>();
                createdPaths.ForEach(path => interlocking.AllocatePath(path.Load()));
                // Applied after the paths, so these tracks end in the Shunting state even if a
                // restored path marked them Allocated.
                shuntingTracks.Select(track => (Track) track.GetNode()).ForEach(track =>
                {
                    track.AllocationState = Node.State.Shunting;
                    track.UpdateShunting();
                });
            }
        }
    }
}
