/*
 * Builds the visible mesh of one board track and a row of trigger colliders along it, and records
 * the other tracks those colliders touch. Triangulate turns the track's points into vertices
 * relative to the track's position, either as one polyline or, when a bounds box is given, as two
 * pieces that stop short of the box. Both paths end in TriangulateFinish, which adds one box
 * collider per segment. Awake must run first: it creates the mesh and builder and finds the
 * BoardTrack that OnTriggerEnter uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Game.Board
{
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public class TrackMesh : MonoBehaviour
    {
        private Mesh mesh;
        private PolylineMeshBuilder meshBuilder;
        private BoardTrack boardTrack;

        private readonly List<BoxCollider> colliders = new List<BoxCollider>();

        void Awake()
        {
            // The same new Mesh goes into the MeshFilter and the field, so whatever the builder
            // writes into it is what gets drawn.
            GetComponent<MeshFilter>().mesh = mesh = new Mesh();
            meshBuilder = new PolylineMeshBuilder(mesh, 8);
            mesh.name = "Track Mesh";
            boardTrack = GetComponentInParent<BoardTrack>();
        }

        public void Triangulate(BoardTrack boardTrack)
        {
            meshBuilder.Triangulate(NormalizePoints(boardTrack, boardTrack.TrackPoints), boardTrack.CurrentColor);
            TriangulateFinish(boardTrack);
        }

        public void Triangulate(BoardTrack boardTrack, Bounds bounds)
        {
            // A zero-size box leaves no room to cut out, so the whole track is drawn as one
            // polyline.
            if (bounds.size == Vector3.zero)
            {
                //empty bounds
                Triangulate(boardTrack);
                return;
            }

            var trackPoints = boardTrack.TrackPoints;

            //text is possible only on straight track
            if (trackPoints.Count != 2)
                throw new Exception("Text can be only on straight track.");

            // The first piece runs from the start point to 20 units left of the box, keeping the
            // start's y and z. For example, a box centred at x 50 with extents 10 ends it at x 20
            // and starts the second piece at x 80.
            var firstPathPoints = new List<Vector3> { trackPoints[0] };
            var firstPoint = trackPoints[0];
            firstPoint.x = bounds.center.x - bounds.extents.x - 20f;
            firstPathPoints.Add(firstPoint);

            var secondPathPoints = new List<Vector3>();
            var secondPoint = trackPoints[1];
            secondPoint.x = bounds.center.x + bounds.extents.x + 20f;
            secondPathPoints.Add(secondPoint);
            secondPathPoints.Add(trackPoints[1]);

            // Clear, both AddSegment calls and Finish must come in this order so that the two
            // pieces end up in one mesh.
            meshBuilder.Clear();
            meshBuilder.AddSegment(NormalizePoints(boardTrack, firstPathPoints), boardTrack.CurrentColor);
            meshBuilder.AddSegment(NormalizePoints(boardTrack, secondPathPoints), boardTrack.CurrentColor);
            meshBuilder.Finish();
            TriangulateFinish(boardTrack);
        }

        private void TriangulateFinish(BoardTrack boardTrack) {
            // Colliders are built only once. Any existing collider, or fewer than two points,
            // skips the build until ClearColliders empties the list.
            if (colliders.Any() || boardTrack.TrackPoints.Count <= 1)
                return;

            for (var i = 0; i < boardTrack.TrackPoints.Count - 1; i++)
            {
                var gameObject = new GameObject("trackCollider:" + boardTrack.Track.Name + ":" + i);
                //remmeber about object's coordinates!
                var point = boardTrack.TrackPoints[i + 1];
                var previousPoint = boardTrack.TrackPoints[i];
                gameObject.transform.parent = transform;
                var collider = gameObject.AddComponent<BoxCollider>();
                // Each collider sits at the segment midpoint and is 8 wide, flat and as long as
                // the segment; LookRotation turns it so its z axis follows the segment. For
                // example, points (0,0,0) and (0,0,10) give centre (0,0,5) and length 10.
                gameObject.transform.position = Vector3.Lerp(previousPoint, point, 0.5f);
                collider.size = new Vector3(8, 0, Vector3.Distance(previousPoint, point));
                collider.isTrigger = true;

                var heading = point - previousPoint;
                var lookRotation = Quaternion.LookRotation(heading);
                collider.transform.rotation = lookRotation;
                colliders.Add(collider);
            }
        }

        /// <summary>
        /// Only the track's position is subtracted, not its rotation or scale. For example, point
        /// (10,0,5) with the track at (4,0,0) becomes (6,0,5).
        /// </summary>
        private static List<Vector3> NormalizePoints(Component boardTrack, IEnumerable<Vector3> points)
        {
            return points.Select(point => point - boardTrack.transform.position).ToList();
        }

        public void ClearColliders()
        {
            foreach (var boxCollider in colliders)
            {
                // DestroyImmediate removes the collider objects at once, so the scene matches the
                // emptied list before the next TriangulateFinish.
                DestroyImmediate(boxCollider.gameObject);
            }
            colliders.Clear();
        }

        private void OnTriggerEnter(Collider other) {
            var otherTrack = other.GetComponentInParent<BoardTrack>();

            if (otherTrack == null)
            {
                return;
            }

            // A track that shares any grid point with this one is not counted as a conflict. Any
            // other track is added to this track's ConflictingTracks.
            if (otherTrack.GridTrackPoints.Any(boardTrack.GridTrackPoints.Contains))
            {
                return;
            }

            boardTrack.Track.ConflictingTracks.Add(otherTrack.Track);
        }
    }
}
