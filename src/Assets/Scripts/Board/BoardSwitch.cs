/*
 * Draws one Switch as a polyline mesh made of two short stubs taken from the two tracks connected
 * to it, joined at the switch point. Awake creates a mesh of its own on the child "Tracks" and a
 * PolylineMeshBuilder for it. Refresh clears and rebuilds that mesh with a colour chosen from the
 * visual state and the switch's allocation state. Only Hide, HighlightForRoute and Deselect change
 * the state; the buy and route-possible states throw, and Select does nothing. Pointer handlers
 * add and remove a hover highlight like the other board nodes do.
 */
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using Pool;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Game.Board
{
    [SelectionBase]
    public class BoardSwitch : PooledObject, Highlightable, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// World position of the switch, also returned by GetPosition.
        /// </summary>
        public Vector3 ScaledPoint;
        public Switch Switch;


        private Mesh mesh;
        private PolylineMeshBuilder meshBuilder;
        private Colors colors;
        private MeshRenderer meshRenderer;

        public Vector2 Point { get; private set; }

        private VisualState State { get; set; }

        private void Awake()
        {
            // Expects a child named "Tracks" with a MeshFilter and a MeshRenderer; without it the
            // calls below throw.
            var tracksObject = transform.Find("Tracks");
            colors = GameController.Current.Colors;

            // A new Mesh per switch, so each switch draws its own geometry into it.
            mesh = new Mesh();
            tracksObject.GetComponent<MeshFilter>().mesh = mesh;
            meshRenderer = tracksObject.GetComponent<MeshRenderer>();
            mesh.name = "Switch Mesh";

            meshBuilder = new PolylineMeshBuilder(mesh, 8f);
        }


        private void SetVisibility(bool visible)
        {
            // Includes this object's own renderers as well as its children's; Hide turns them all
            // off and Deselect turns them back on.
            LinqExtension.ForEach(gameObject.transform.GetComponentsInChildren<Renderer>(),
                childRenderer => childRenderer.enabled = visible);
        }


        public void InitSwitch(Vector2 point)
        {
            ScaledPoint = GameBoard.ScalePoint(point, transform.position.y);
            Point = point;
            transform.position = ScaledPoint;
        }


        public void OnPointerEnter(PointerEventData eventData)
        {
            // Hover highlights only active, free switches in the Normal state.
            if (Switch.Active && State == VisualState.Normal && Switch.AllocationState == Node.State.Free)
            {
                HighlightForRoute();
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (State == VisualState.HighlightedForRouteDestination)
            {
                Deselect();
            }
        }

        public void Hide()
        {
            State = VisualState.Hidden;
            SetVisibility(false);
            Refresh();
        }

        public void PossibleToBuy()
        {
            // Switches have no buy or route-possible look, so these calls throw.
            throw new System.NotSupportedException();
        }

        public void PossibleToRoute()
        {
            throw new System.NotSupportedException();
        }


        public void HighlightForRoute()
        {
            State = VisualState.HighlightedForRouteDestination;
            Refresh();
        }

        public void HighlightForBuild()
        {
            throw new System.NotSupportedException();
        }

        public void Deselect()
        {
            State = VisualState.Normal;
            SetVisibility(true);
            Refresh();
        }

        /// <summary>
        /// Leaves the state and look unchanged.
        /// </summary>
        public void Select()
        {
        }

        public void Refresh()
        {
            // The builder is cleared first, so if a stub is missing the switch shows no mesh until
            // a later Refresh finds both tracks.
            meshBuilder.Clear();
            var points = new List<Vector3>();
            var segment1 = AddSegment(Switch.Connected[0]);
            var segment2 = AddSegment(Switch.Connected[1]);
            if (segment1.Count == 0 || segment2.Count == 0)
            {
                return;
            }

            var color = colors.DefaultColor;
            // Precedence: Hidden or inactive wins, then the hover highlight, then the allocation
            // state.
            if (State == VisualState.Hidden || !Switch.Active)
            {
                color = colors.NonActiveColor;
            }
            else if (State == VisualState.HighlightedForRouteDestination)
            {
                color = colors.HighlightedColor;
            }
            else
            {
                switch (Switch.AllocationState)
                {
                    case Node.State.Allocated:
                        color = colors.AllocatedColor;
                        break;
                    case Node.State.Occupied:
                        color = colors.OccupiedColor;
                        break;
                    case Node.State.Shunting:
                        color = colors.ShuntingColor;
                        break;
                    case Node.State.Free:
                        color = colors.DefaultColor;
                        break;
                }
            }

            // Single throws unless the two stubs share exactly one equal point, which is the
            // switch point taken from each track.
            var joint = segment1.Intersect(segment2).Single();

            // Orients the stubs so the first ends at the joint and the second starts there.
            // GetRange then drops the second copy of the joint: [A, J] and [J, B] give [A, J, B].
            if (segment1.Last() != joint)
            {
                segment1.Reverse();
            }

            if (segment2.First() != joint)
            {
                segment2.Reverse();
            }

            points.AddRange(segment1);
            points.AddRange(segment2.GetRange(1, segment2.Count - 1));
            meshBuilder.Triangulate(points, color);
        }

        /// <summary>
        /// Always false, even while HighlightedForRoute is set.
        /// </summary>
        public bool IsHighlighted()
        {
            return false;
        }

        public Vector3 GetPosition()
        {
            return ScaledPoint;
        }

        public void Clear()
        {
            ReturnToPool();
            Destroy(Switch);
        }

        public void SetName(string nodeName)
        {
            name = nodeName;
        }

        public Bounds GetBounds()
        {
            return meshRenderer.bounds;
        }

        /// <summary>
        /// Returns an empty list when the node is null, is not a BoardTrack, or when the track's
        /// grid points lack this switch's Point; the last case also logs a warning. Otherwise it
        /// returns the switch point and a point moved up to 40 units toward its neighbour, both
        /// relative to the switch's position. A neighbour 100 units away along x gives (40,0,0).
        /// MoveTowards stops at the neighbour if it is closer than 40.
        /// </summary>
        private List<Vector3> AddSegment(Node connectionNode)
        {
            var branchSegment = new List<Vector3>();
            if (connectionNode != null)
            {
                var track = connectionNode.GetBoardNode() as BoardTrack;
                if (track != null)
                {
                    var switchPointIndex = track.GridTrackPoints.IndexOf(Point);
                    if (switchPointIndex == -1)
                    {
                        Debug.LogWarning("Cannot find switch point on the connected track");
                        return branchSegment;
                    }
                    var p = track.TrackPoints[switchPointIndex] - transform.position;
                    // The neighbour is the second point when the switch is the first one, and the
                    // previous point otherwise.
                    var p2 = track.TrackPoints[(switchPointIndex == 0 ? switchPointIndex + 1 : switchPointIndex - 1)] - transform.position;
                    var p_skewed = Vector3.MoveTowards(p, p2, 40f);
                    // Keeps the track's own point order; Refresh re-orients the stub afterwards.
                    if (switchPointIndex == 0)
                    {
                        branchSegment.Add(p);
                        branchSegment.Add(p_skewed);
                    }
                    else
                    {
                        branchSegment.Add(p_skewed);
                        branchSegment.Add(p);
                    }
                }
            }
            return branchSegment;
        }
    }
}
