/*
 * Draws one Track on the board from a polyline of grid points. World points, length and mid
 * position are derived from those points through GameBoard.ScalePoint. InitTrack must come before
 * Refresh, because it sets the grid points and length and empties the colliders. Refresh then
 * retriangulates TrackMesh, shows the platform number for station tracks, places the price label,
 * sets an elevation by state, and builds one box collider per segment if none exist. Pointer
 * handlers move between possible and highlighted states and swap the label between its standard
 * and hover text. Static helpers chain several tracks into one ordered point list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Hud;
using Game.Railroad;
using JetBrains.Annotations;
using Pool;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Game.Board
{
    [SelectionBase]
    public class BoardTrack : BoardConnection, ISerializationCallbackReceiver
    {
        public Track Track;
        public TrackMesh TrackMesh;
        public TextMeshPro PlatformText;
        public TitlePanel Price;
        /// <summary>
        /// Filled in OnBeforeSerialize; OnAfterDeserialize does not read it back into
        /// GridTrackPoints.
        /// </summary>
        public List<Vector2> GridTrackPointsExported;

        /// <summary>
        /// One collider per segment, created by CreateColliders and destroyed by ClearColliders.
        /// </summary>
        private readonly List<BoxCollider> colliders = new List<BoxCollider>();

        protected override Connection Connection => Track;

        public float Length { get; private set; }
        public List<Vector2> GridTrackPoints { get; private set; }

        /// <summary>
        /// Builds a new list on each read, so changes made to the returned list are not kept.
        /// </summary>
        public List<Vector3> TrackPoints => GridTrackPoints
            .Select(vector2 => GameBoard.ScalePoint(vector2, 0f)).ToList();

        public void Awake()
        {
            Colors = GameController.Current.Colors;
            HideLabel();
        }


        /**
         * Initializes the track attributes
         */
        public void InitTrack(List<Vector2> trackPoints)
        {
            // First throws on an empty list.
            transform.position = GameBoard.ScalePoint(trackPoints.First(), 0f);
            GridTrackPoints = trackPoints;
            List<Vector3> scaledPoints = trackPoints.Select(vector2 => GameBoard.ScalePoint(vector2, 0f)).ToList();

            // calculate track length
            if (scaledPoints.Count > 1)
            {
                // Sums the segment lengths; the index from Select points at the previous point
                // because of Skip(1). Scaled points (0,0,0), (30,0,40) and (30,0,100) give 50 + 60
                // = 110.
                Length = scaledPoints.Skip(1).Select((p2, idx) => (p2 - scaledPoints[idx]).magnitude).Aggregate((float a, float b) => a + b);
            }
            else
            {
                Length = 0;
            }

            if (Track != null)
            {
                Track.ConflictingTracks.Clear();
                Track.UpdateName();
            }

            // CreateColliders does nothing while any collider exists, so clearing here lets the
            // next Refresh build colliders for the new points.
            ClearColliders();
        }

        public override void Refresh()
        {
            // Only station tracks with a positive number show the platform text, and they may have
            // at most two points, otherwise this throws.
            if (Track.Station != null && Track.StationNumber > 0)
            {
                PlatformText.gameObject.SetActive(true);
                PlatformText.SetText(Track.StationNumber.ToString());
                if (TrackPoints.Count > 2)
                {
                    throw new InvalidOperationException("Station can be only on stright track with two points.");
                }

                Vector3 midPosition = GetPosition();
                PlatformText.transform.position = new Vector3(midPosition.x, 0, midPosition.z);

                // The mesh is updated first so the bounds handed to TrackMesh fit the new number.
                PlatformText.ForceMeshUpdate();
                TrackMesh.Triangulate(this, PlatformText.GetComponent<Renderer>().bounds);

                Color color;
                // Colour precedence: buy highlight, then possible buy, then active and not hidden,
                // otherwise inactive.
                if (State == VisualState.HighlightedForBuy)
                {
                    color = Colors.HighlightedColor;
                }
                else if (State == VisualState.PossibleToBuy)
                {
                    color = Colors.PossibleBuildColor;
                }
                else if (Track.Active && State != VisualState.Hidden)
                {
                    color = Colors.DefaultColor;
                }
                else
                {
                    color = Colors.NonActiveColor;
                }

                PlatformText.color = color;
            }
            else
            {
                PlatformText.gameObject.SetActive(false);
                TrackMesh.Triangulate(this);
            }

            // The price label is moved to the mid position only while it is shown.
            if (Price.gameObject.activeInHierarchy)
            {
                Vector3 midPosition = GetPosition();
                Price.transform.position = new Vector3(midPosition.x, 0, midPosition.z);
            }

            // Checked in order: highlights lift to .22, possible states or an allocated, occupied
            // or shunting track to .05, inactive tracks sink to -.1. HighlightedBySpeed keeps its
            // elevation and moves to the last sibling. An inactive track in PossibleToBuy thus
            // gets .05.
            if (State == VisualState.HighlightedForBuy || State == VisualState.HighlightedForRouteDestination)
            {
                SetElevation(.22f);
            }
            else if (State == VisualState.PossibleToBuy || State == VisualState.PossibleRouteDestination || Track.AllocationState == Node.State.Allocated || Track.AllocationState == Node.State.Occupied | Track.AllocationState == Node.State.Shunting)
            {
                SetElevation(.05f);
            }
            else if (!Track.Active)
            {
                SetElevation(-.1f);
            }
            else if (State == VisualState.HighlightedBySpeed)
            {
                gameObject.transform.SetSiblingIndex(gameObject.transform.parent.childCount - 1);
            }
            else
            {
                SetElevation(0f);
            }
            
            CreateColliders();
        }

        /// <summary>
        /// Each collider sits on a child on the "ActiveBoardElement" layer named after the track
        /// and segment index; three points give two colliders.
        /// </summary>
        private void CreateColliders()
        {
            if (colliders.Any() || TrackPoints.Count <= 1)
            {
                return;
            }

            for (int i = 0; i < TrackPoints.Count - 1; i++)
            {
                var colliderObject = new GameObject("trackCollider:" + Track.Name + ":" + i);
                int layer = LayerMask.NameToLayer("ActiveBoardElement");
                colliderObject.transform.parent = transform;
                colliderObject.layer = layer;
                colliderObject.isStatic = true;

                Vector3 nextPoint = TrackPoints[i + 1];
                Vector3 point = TrackPoints[i];
                BoxCollider collider = PolylineMeshBuilder.GetBoxCollider(point, nextPoint, colliderObject);

                colliders.Add(collider);
            }
        }

        private void SetElevation(float elevation)
        {
            // Keeps x and z and replaces only y.
            Vector3 position = transform.position;
            position.y = elevation;
            transform.localPosition = position;
        }

        public override Vector3 GetPosition()
        {
            // The last point of the overlay that covers the first half of the length lies halfway
            // along the track.
            return Overlay(0, Length / 2f).Last();
        }


        public override void OnPointerEnter(PointerEventData eventData)
        {
            // With no hover text set, the label keeps its standard text.
            if (onHoverLabel != null)
            {
                Price.SetText(onHoverLabel);
            }

            if (Track.Active && State == VisualState.PossibleRouteDestination)
            {
                HighlightForRoute();
                return;
            }

            if (State == VisualState.PossibleToBuy)
            {
                HighlightForBuild();
                return;
            }

            if (State == VisualState.BySpeed)
            {
                HighlightBySpeed();
            }
        }

        public override void OnPointerExit(PointerEventData eventData)
        {
            // Restores the standard text and steps a hover highlight back to the state it came
            // from.
            Price.SetText(standardLabel);
            if (State == VisualState.HighlightedBySpeed)
            {
                PaintBySpeed();
            }
            else if (State == VisualState.HighlightedForRouteDestination)
            {
                PossibleToRoute();
                Refresh();
            }
            else if (State == VisualState.HighlightedForBuy)
            {
                PossibleToBuy();
            }
        }


        public override void Clear()
        {
            // Colliders and conflicts are cleared before the Track component is destroyed and the
            // object is pooled.
            ClearColliders();
            if (Track != null)
            {
                Track.ConflictingTracks.Clear();
            }

            Destroy(Track);
            ReturnToPool();
        }

        public void ClearColliders()
        {
            TrackMesh.ClearColliders();
            foreach (BoxCollider collider in colliders)
            {
                // DestroyImmediate removes the collider objects at once rather than at the end of
                // the frame.
                DestroyImmediate(collider.gameObject);
            }

            colliders.Clear();
        }

        public override Bounds GetBounds()
        {
            return TrackMesh.GetComponent<MeshRenderer>().bounds;
        }


        /// <summary>
        /// Returns null for an empty list. The first track is reversed when its first end point
        /// equals direction. Each later track is reversed when its last point equals the joined
        /// list's last point, and its first point is dropped as shared. Tracks [a0, a1] and [a1,
        /// b1] join to [a0, a1, b1].
        /// </summary>
        public static List<Vector3> JoinedTrackPoints(List<Track> tracks, Point direction)
        {
            if (!tracks.Any())
            {
                return null;
            }

            return tracks.Skip(1).Aggregate((IEnumerable<Vector3>)CorrectOrderTrackPoints(direction, tracks[0]), (trackPoints, track) =>
            {
                List<Vector3> correctOrder = CorrectOrderTrackPoints(trackPoints, track);
                return trackPoints.Concat(correctOrder.Skip(1));
            }).ToList();
        }

        private static List<Vector3> CorrectOrderTrackPoints(Point direction, Track track)
        {
            var points = new List<Vector3>(track.BoardTrack.TrackPoints);
            if (track.EndPoints.First() == direction)
            {
                points.Reverse();
            }

            return points;
        }

        private static List<Vector3> CorrectOrderTrackPoints(IEnumerable<Vector3> orderBy, Track toOrder)
        {
            var points = new List<Vector3>(toOrder.BoardTrack.TrackPoints);
            if (orderBy.Last() == points.Last())
            {
                points.Reverse();
            }

            return points;
        }

        public List<Vector3> Overlay(float offset, float length)
        {
            return BoardConnection.Overlay(TrackPoints, offset, length);
        }

        public void OnBeforeSerialize()
        {
            if (GridTrackPoints != null)
            {
                GridTrackPointsExported = new List<Vector2>(GridTrackPoints);
            }
        }

        public void OnAfterDeserialize()
        {
        }

        /// <summary>
        /// Returns the angle of the track leaving the given end, measured from up.
        /// </summary>
        /// <param name="from">One of the track's end points.</param>
        /// <returns>Float between 0 and 360.</returns>
        public float Angle(Vector2 from)
        {
            // Needs at least two points; any point other than the first is treated as the last
            // end. From (0,0) with next point (1,0), SignedAngle gives -90, which becomes 270.
            var direction = from == GridTrackPoints.First() ? GridTrackPoints[1] - from : GridTrackPoints[GridTrackPoints.Count - 2] - from;
            float angle = Vector2.SignedAngle(Vector2.up, direction);
            return (angle + 360) % 360;
        }


        public override void ShowLabel()
        {
            Price.gameObject.SetActive(true);
        }

        public override void HideLabel()
        {
            Price.gameObject.SetActive(false);
        }

        public override void SetLabel(string standardLabel)
        {
            // Clears the hover text, so hovering keeps the standard label.
            SetLabel(standardLabel, null);
        }

        public override void SetLabel(string standardLabel, string onHoverLabel)
        {
            this.standardLabel = standardLabel;
            this.onHoverLabel = onHoverLabel;
            Price.SetText(standardLabel);
        }


        [UsedImplicitly]
        public void TrackLabelClicked()
        {
            // Buys only in the BySpeed or HighlightedForBuy states; clicks in other states are
            // ignored.
            if (State != VisualState.BySpeed && State != VisualState.HighlightedForBuy)
            {
                return;
            }

            GameController.Current.BuyController.BuyNode(Track, true);
        }
    }
}
