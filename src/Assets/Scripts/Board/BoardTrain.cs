using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using Game.Train;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;

namespace Game.Board
{
    public class BoardTrain : MonoBehaviour
    {
        #region boiler plate

        public Game.Train.Train Train;
        public Transform LightHolder;
        public TrainMesh TrainMesh;
        public TextMeshPro TrainText;

        private bool isHighlighted = false;

        // Used to remember the previously constructed list of track overlays. Used to determine whether the mesh must be
        // updated.
        private List<TrackOverlay> previousTrackOverlays;

        #endregion

        public bool IsHighlighted
        {
            get { return isHighlighted; }
            set
            {
                // The setter may be called after the object is destroyed,
                // hence we should do a soft-null check.
                if (this.Equals(null)) return;

                isHighlighted = value;
                ForceColorChange();
                Refresh();
            }
        }

        /// <summary>
        /// Signals to the BoardTrain, that the mesh must be reconstructed for the next refresh, even if the
        /// positions or types of the track overlays haven't changed.
        /// </summary>
        /// <remarks>
        /// Currently due to the mesh construction considering whether figures are highlighted or not, this is necessary
        /// every time <see cref="IsHighlighted"/> is changed.
        /// </remarks>
        public void ForceColorChange()
        {
            // Clearing the cache makes the next Refresh re-triangulate even when the overlays
            // compare equal, since the mesh also depends on IsHighlighted.
            previousTrackOverlays = null;
        }

        /// <summary>
        /// Refreshes the train and ensures correct display according to the underlying train.
        /// </summary>
        public void Refresh()
        {
            #region Overlay

            var trackOverlays = TrackOverlays();

            var boardTrainPosition = DeterminePosition(trackOverlays);
            if (boardTrainPosition == null)
            {
                // This should not be possible from a user perspective
                transform.position = Vector3.zero;
            }
            else
            {
                transform.position = boardTrainPosition.Value;

                // Transform all positions to train center relative instead of world relative
                // This relieves floating point errors and allows for faster numerical handling since positions are small-scaled
                foreach (var overlay in trackOverlays)
                {
                    overlay.TransformRelativeTo(boardTrainPosition.Value);
                }
            }

            // If the overlay has to be triangulated anew
            if (previousTrackOverlays == null || !previousTrackOverlays.SequenceEqual(trackOverlays))
            {
                // The comparison above is between lists already shifted to be relative to the
                // train position, because TransformRelativeTo changes the overlays in place. A
                // train moving along a straight track can therefore keep the same list and skip
                // triangulation.
                var meshBounds = TrainMesh.Triangulate(trackOverlays, IsHighlighted);

                previousTrackOverlays = trackOverlays;

                if (!Train.InSink)
                {
                    // Align the text depending on the direction the train travels in
                    Vector3 textReference;
                    if (Train.Direction == Railroad.RailroadDirection.West)
                    {
                        TrainText.alignment = TextAlignmentOptions.TopLeft;
                        // center - extents is the minimum corner of the bounds. Only x is then
                        // replaced, so the text always sits at the minimum y and z. West uses the
                        // left edge and every other direction the right edge.
                        textReference = meshBounds.center - meshBounds.extents;
                        textReference.x = meshBounds.center.x - meshBounds.extents.x;
                    }
                    else
                    {
                        TrainText.alignment = TextAlignmentOptions.TopRight;
                        textReference = meshBounds.center - meshBounds.extents;
                        textReference.x = meshBounds.center.x + meshBounds.extents.x;
                    }

                    // Update the train number display
                    if (Train.Direction == Railroad.RailroadDirection.East)
                    {
                        TrainText.text = Train.Schedule.ReportingNumber + " >";
                    }
                    else
                    {
                        TrainText.text = "< " + Train.Schedule.ReportingNumber;
                    }

                    TrainText.transform.localPosition = textReference;


                    // Set lightHolder position to first connection, as it is the head of the train

                    // Safeguard in case the point might not be established yet.
                    if (trackOverlays.Count > 0)
                    {
                        // The first overlay is the first section of the train, because overlays are in order
                        // of the train. Its overlay is where the train is drawn on the track.
                        var overlayConnections = trackOverlays.First().Overlay;

                        // If the track is short
                        // Safety
                        if (overlayConnections.Count >= 2)
                        {
                            // Set the direction that the light looks at: from the second position towards the
                            // first. Then we will rotate that 90 degrees to point at the forward where the train
                            // lights will come from
                            var lookVector = overlayConnections[0] - overlayConnections[1];

                            // Rotate vector (quaternion) by 90 because the train lights will be sticking out of the window on an
                            // uncertain rotation, but we want it only pointing forwards.
                            var lightQuaternion = Quaternion.LookRotation(lookVector);
                            lightQuaternion *= Quaternion.Euler(0, -90, 0);

                            // Rotate the light (spot lights have rotation) and move where the lights are to the
                            // first position of the train's overlay.
                            LightHolder.transform.localPosition = trackOverlays.First().Overlay.First();
                            LightHolder.transform.rotation = lightQuaternion;
                        }
                    }

                    // If in sink
                }
                else
                {
                    TrainText.enabled = false;
                    LightHolder.gameObject.SetActive(false);
                }
            }

            #endregion

            //if train is in yard or in sink
            if (Train.Head is AutoBlock || Train.InSink)
            {
                // This runs on every Refresh, even when the mesh was reused, so text and lights
                // follow the current head node.
                TrainText.gameObject.SetActive(false);
                LightHolder.gameObject.SetActive(false);
            }

            // If train is any other place
            else
            {
                TrainText.gameObject.SetActive(true);
                LightHolder.gameObject.SetActive(true);
            }
        }

        #region helper for main functions

        /// <summary>
        /// Gets that position which the train should be displayed at.
        /// </summary>
        private Vector3? DeterminePosition(List<TrackOverlay> trackOverlays)
        {
            // With East the anchor is the last point of the last overlay, otherwise the first
            // point of the first overlay. An empty list, or an anchor overlay without points,
            // gives null.
            if (!trackOverlays.Any()) return null;

            var lastOverlay =
                Train.Direction == Railroad.RailroadDirection.East
                    ? trackOverlays.LastOrDefault()
                    : trackOverlays.FirstOrDefault();

            if (lastOverlay != null && lastOverlay.Overlay.Any())
            {
                // If boardtrain head is going East ('towards' East) we will find the last position,
                // If it is 'towards' West, take the first.
                return Train.Direction == Railroad.RailroadDirection.East
                    ? lastOverlay.Overlay.LastOrDefault()
                    : lastOverlay.Overlay.FirstOrDefault();
            }

            return null;
        }

        #endregion

        
        /// <summary>
        /// Advances the train to its next position.
        /// </summary>
        public void Move()
        {
            // Update train: Logic only
            Train.Move();
            // Train.Move runs first, so the step uses the updated speed. For example, speed 2 and
            // TimeDelta 0.5 give a step of 1.
            var stepLength = Train.CurrentSpeed * GameController.Current.TimeController.TimeDelta;

            // Display update
            Move(stepLength);
        }

        /// <summary>
        /// Moves the train by a step of a given length. Usually these
        /// would be small distances.
        /// </summary>
        /// <param name="stepLength">The distance to move by. Usually
        ///     this is speed * time in fixed intervals (each new frame).</param>
        public void Move(float stepLength)
        {
            // define current head node here
            var headNode = Train.Head; // the current node that our main node is on
            var nodesAhead = Train.NodesAhead(stepLength).ToList(); // this is the nodes ahead


            // Stay put if there are no nodes ahead
            if (!nodesAhead.Any())
            {
                // Returning here leaves HeadPosition and OccupiedNodes unchanged and skips
                // Refresh.
                return;
            }

            // The last node ahead is where the head lands. When it differs from the head node, the
            // new HeadPosition is the step minus what remained on the old node. For example, node
            // length 10, position 8 and step 3 give 1.
            var lastNodeAhead = nodesAhead.Last();

            // Figure out what type of node we have here
            var connection = lastNodeAhead as Connection;
            // The head must always land on a Connection or a Sink. Any other type throws
            // NotImplementedException further down, even on the single-node path.
            var sink = lastNodeAhead as Sink;

            // Dont accept frames longer than two tiles
            var tracks = nodesAhead.OfType<Track>();
            if (tracks.Count() > 2)
            {
                // Train.Move has already run, so this step is dropped rather than deferred.
                Debug.Log("Frame step too long - skipped");
                return;
            }

            // Actual movement. 
            // If we are on just one tile, simply increment
            if (nodesAhead.Count == 1)
            {
                Train.HeadPosition += stepLength;

                // If the node we are standing on is an autoblock, update the trains position.
                var autoBlock = headNode as AutoBlock;
                if (autoBlock != null) autoBlock.UpdateTrainPosition(Train);
            }

            // Otherwise, we are either on switch, or we'll hit a node. 
            else
            {
                // SingleOrDefault throws if the step crosses more than one switch. The cast below
                // needs the second-to-last node to be a Point.
                var switchOnPreviousNode = nodesAhead.OfType<Switch>().SingleOrDefault();

                // Handle any switches we ran over
                if (switchOnPreviousNode != null)
                    switchOnPreviousNode.HandleRunThrough(Train);


                // Update heading position. Take distance to move (stepLength)
                // and remove the stuff from our old tiles
                Train.HeadPosition = stepLength - (headNode.Length - Train.HeadPosition);

                // Update head node
                headNode = lastNodeAhead;

                // Update heading direction
                if (connection != null)
                    Train.HeadsTowards = connection.GetNextInPath((Point) nodesAhead[nodesAhead.Count - 2]);
                else if (sink != null)
                    Train.HeadsTowards = sink;
                else
                    throw new System.NotImplementedException(headNode.GetType().Name);
            }

            // Update occupied nodes
            if (connection != null)
            {
                // This is the distance from the head to the end of its node. For example, length
                // 10 and HeadPosition 4 give 6, where the walk back over the train length begins.
                var offset = headNode.Length - Train.HeadPosition;
                // The walk goes away from HeadsTowards, so it covers the nodes behind the head.
                var opposite = connection.OppositePoint(Train.HeadsTowards);

                Train.OccupiedNodes = headNode.NodesAhead(offset, Train.Length, opposite);
            }
            // If it's a sink, we need to handle things a little special like
            else if (sink != null)
            {
                // A sink must have at least one connection, because First throws otherwise. The
                // part of the train inside the sink is counted as HeadPosition. For example,
                // length 50 with 12 inside leaves 38 on the connection.
                var connectionLeadingToSink = sink.Connections.First();
                var opposite = connectionLeadingToSink.OppositePoint(sink);
                var sinkNodesAhead = connectionLeadingToSink.NodesAhead(0, Train.Length - Train.HeadPosition, opposite);
                // The sink goes first so that OccupiedNodes[0] is the head node in both branches.
                // TrackOverlays relies on this for its offset.
                Train.OccupiedNodes = new List<Node> {sink}.Concat(sinkNodesAhead).ToList();
            }
            else
                throw new System.NotImplementedException(headNode.GetType().Name);

            // Refresh the display
            Refresh();
        }

        /// <summary>
        /// Gets the overlay meshes to construct a mesh in the first place, in their individual positions,
        /// relative to the world.
        /// </summary>
        /// <remarks>
        /// Returns no empty overlays.
        /// </remarks>
        private List<TrackOverlay> TrackOverlays()
        {
            // Guards against null references by providing emptiness instead
            if (Train == null || Train.OccupiedNodes == null || !Train.OccupiedNodes.OfType<Connection>().Any())
            {
                // Return an empty list
                return new List<TrackOverlay>();
            }

            // Retain the point the train backs from, so we know the direction of the overlay. 
            var backsFrom = Train.BacksFrom;

            // Describes the position of the train's head relative to the
            // first node it occupies
            float offset = Train.OccupiedNodes[0].Length - Train.HeadPosition;

            // We will remember the individual overlays in this list, such that we can pass in multiple individual track overlays instead of one continuous list that could have holes in it.
            var trackOverlays = new List<TrackOverlay>();

            // Get all the vehicles in the train
            var activeCars = Train.Vehicles;
            // Consecutive vehicles of the same runtime type form one overlay. Counting restarts
            // after each group ends.
            int overlayElements = 0;

            // We break the track overlays apart based on vehicle type, because this way they can be rendered with different
            // materials for e.g. different locomotives
            for (var i = 0; i < activeCars.Count; i++)
            {
                // The current overlay will be one item longer than the last
                overlayElements++;

                // The check on the last index short-circuits, so i + 1 is never read past the end.
                // With [Loco, Loco, Car, Car, Car] and piece length L, groups end at i = 1,
                // starting at offset with length 2L, and at i = 4, starting at offset + 2L with
                // length 3L.
                if (i == activeCars.Count - 1 || activeCars[i].GetType() != activeCars[i + 1].GetType())
                {
                    // Occupied Nodes is nodes from head to end. offset plus the preceding pieces is where this group begins.
                    var distanceFromHead = offset + (i - overlayElements + 1) * TrainMetrics.PieceLength;
                    var overlayLength = overlayElements * TrainMetrics.PieceLength;


                    // Construct the overlay of positions and skip the overlay if there's nothing left
                    var overlay =
                        ConstructTrackOverlay(Train.OccupiedNodes, distanceFromHead, overlayLength, backsFrom);
                    // Null means the trimming for an autoblock or sink cut the whole group away.
                    // The group is dropped, so there can be fewer overlays than groups. The last
                    // vehicle of the group becomes the prototype.
                    if (overlay != null)
                        trackOverlays.Add(new TrackOverlay(activeCars[i], overlay));

                    overlayElements = 0; // Meaning a new group of vehicles is starting now
                }
            }

            return trackOverlays;
        }

        /// <summary>
        /// Destroys the BoardTrain object entirely.
        /// </summary>
        public void Clear()
        {
            // Destroy all of the sub-parts
            Destroy(TrainMesh);
            Destroy(Train);

            // Destroy it entirely
            Destroy(gameObject);
        }

        /// <summary>
        /// Constructs the overlay of a train on a track defined by the nodes.
        /// </summary>
        /// <returns>the overlay as world positions</returns>
        private List<Vector3> ConstructTrackOverlay(List<Node> nodesToOverlay, float offset, float length,
            Point overlayDirection)
        {
            // Shorter means cutting off a beginning
            // Safeguard: if the first element is an autoblock, alter the position 
            var autoBlock = nodesToOverlay.First() as AutoBlock;
            if (autoBlock != null) // The track we're overlaying has an autoblock on it
            {
                // This removes the part of the span lying on the autoblock. For example, block
                // length 5, offset 3 and length 8 give length 6 and offset 0. With offset 7 the
                // length stays 8 and the offset becomes 2.
                length -= Mathf.Max(autoBlock.Length - offset, 0f);
                offset = Mathf.Max(offset - autoBlock.Length, 0f);

                // Remove two from the list
                nodesToOverlay = nodesToOverlay.Skip(2).ToList();

                // Parse the connection following the autoblock and then find the next thing in our path
                var connection = overlayDirection.GetNextInPath(autoBlock);
                // After skipping two nodes, the direction is advanced twice through the path so
                // that it matches the new first node.
                overlayDirection = connection.GetNextInPath(overlayDirection);


                // If the above cut the rest of the overlay off, return nothing.
                if (length < 0f) return null;
            }

            // Safeguard: if the first element is a sink, alter the position
            var sink = nodesToOverlay.First() as Sink;
            if (sink != null) // The track we're overlaying has a Sink on it
            {
                // This is the same trimming as for the autoblock, but only the sink itself is
                // skipped and the direction stays unchanged.
                length -= Mathf.Max(sink.Length - offset, 0f);
                offset = Mathf.Max(offset - sink.Length, 0f);

                // Remove only one from the list
                nodesToOverlay = nodesToOverlay.Skip(1).ToList();

                // If the above cut the rest of the overlay off, return nothing.
                if (length < 0f) return null;
            }

            // Parse out track from nodes
            // We need to know the overlayDirection for trains facing West.
            var trackPoints =
                BoardTrack.JoinedTrackPoints(nodesToOverlay.OfType<Track>().ToList(),
                    overlayDirection);

            // Then cut the track points to the overlay and return 
            return BoardConnection.Overlay(trackPoints, offset, length);
        }

        #region helper for construct overlay

        /// <summary>
        /// Represents an overlay for a board track with metadata about matching vehicles.
        /// </summary>
        public class TrackOverlay
        {
            [NotNull] public readonly Vehicle Prototype;
            [NotNull] public readonly List<Vector3> Overlay;

            /// <summary>
            /// Both arguments are required, so Equals and GetHashCode can use them without null
            /// checks.
            /// </summary>
            public TrackOverlay([NotNull] Vehicle prototype, [NotNull] List<Vector3> overlay)
            {
                // NotNull Check
                if (prototype == null) throw new System.ArgumentNullException(nameof(prototype));
                if (overlay == null) throw new System.ArgumentNullException(nameof(overlay));

                // Store values
                this.Prototype = prototype;
                this.Overlay = overlay;
            }

            /// <summary>
            /// Changes all overlay positions to be relative to the given position instead of world positions.
            /// </summary>
            public void TransformRelativeTo(Vector3 position)
            {
                for (int i = 0; i < Overlay.Count; i++)
                {
                    // Vector3 is a struct, so each element has to be written back through the
                    // indexer for the shift to stick.
                    Overlay[i] -= position;
                }
            }

            #region Equals and HashCode

            /// <summary>
            /// SequenceEqual uses Vector3.Equals, which compares components exactly, so any tiny
            /// shift in position counts as a change and triggers re-triangulation.
            /// </summary>
            protected bool Equals(TrackOverlay other)
            {
                var overlayEqual = Overlay.SequenceEqual(other.Overlay);
                return Prototype.Equals(other.Prototype) && overlayEqual;
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                if (ReferenceEquals(this, obj)) return true;
                // Exact type match, so instances of a derived type never equal a base
                // TrackOverlay.
                if (obj.GetType() != this.GetType()) return false;
                return Equals((TrackOverlay) obj);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    // The hash is order-dependent like SequenceEqual, and it uses the same fields
                    // as Equals. unchecked lets the multiply by 397 wrap on overflow instead of
                    // throwing.
                    return Overlay.Aggregate(Prototype.GetHashCode(), (hash, point) => (hash * 397) ^ point.GetHashCode());
                }
            }

            #endregion
        }

        #endregion
    }
}
