using System.Linq;
using Game.Board;
using Game.Train;
using UnityEngine;

namespace Game.Railroad {
    /// <summary>
    ///     Represents a connection between two points (a <c>BoardTrack</c> combined with <c>Point</c>s).
    ///     A track can be occupied by at most one train.
    /// </summary>
    /// <seealso cref="Connection" />
    /// <seealso cref="Point" />
    public class Track : Connection {
        /// <value>
        ///     The related BoardTrack object, used for drawing.
        /// </value>
        public BoardTrack BoardTrack;

        public readonly System.Collections.Generic.List<Track> ConflictingTracks
            = new System.Collections.Generic.List<Track>();

        /// <value>
        ///     Station on this track if there's any.
        /// </value>
        public Station Station { get; private set; }

        /// <value>
        ///     If this track does holds a station, then this is the number of station.
        ///     However there may be multiple tracks with this number.
        /// </value>
        public int StationNumber { get; private set; }

        public override BoardConnection BoardConnection => BoardTrack;

        public Shunting Shunting { get; private set; }

        public override float Length => BoardTrack.Length;

        /// <summary>
        ///     Returns whether the track is a sink track.
        ///     See <c>Sink</c> class for more details.
        /// </summary>
        /// <returns>
        ///     Returns <c>true</c>, if any of the track EndPoints is a <c>Sink</c>.
        /// </returns>
        public bool IsSinkTrack => EndPoints.OfType<Sink>().Any();

        public Vector2 FreeEndGridPoint {
            get {
                // Index 0 belongs to the first grid point and index 1 to the last, matching
                // AddNeighbour. Throws when both ends are already connected.
                if (EndPoints[0] == null) return BoardTrack.GridTrackPoints.First();
                if (EndPoints[1] == null) return BoardTrack.GridTrackPoints.Last();
                throw new System.InvalidOperationException("No free end");
            }
        }

        /// <summary>
        ///     Set a <c>BoardTrack</c> for this track object and notify the <c>BoardTrack</c> that it belongs to this track.
        /// </summary>
        public void InitTrack(BoardTrack boardTrack) {
            BoardTrack = boardTrack;

            // A null board track is still stored, but the back-link and name update are skipped.
            if (boardTrack == null) return;
            boardTrack.Track = this;
            UpdateName();
        }

        /// <summary>
        ///     Update track's name from the end grid points and the number of track points.
        /// </summary>
        public void UpdateName() {
            if (BoardTrack.GridTrackPoints == null) return;

            Vector2 gridPoint1 = BoardTrack.GridTrackPoints.First();
            Vector2 gridPoint2 = BoardTrack.GridTrackPoints.Last();

            Vector2 trackBeginning;
            Vector2 trackEnd;

            // Ends are ordered by x, then y, so the name does not depend on point order. For
            // example, points (3,1)..(1,1) are named from (1,1) to (3,1).
            if (gridPoint1.x < gridPoint2.x) {
                trackBeginning = gridPoint1;
                trackEnd = gridPoint2;
            } else if (gridPoint1.x > gridPoint2.x) {
                trackBeginning = gridPoint2;
                trackEnd = gridPoint1;
            } else {
                trackBeginning = gridPoint1.y < gridPoint2.y ? gridPoint1 : gridPoint2;
                trackEnd = gridPoint1.y < gridPoint2.y ? gridPoint2 : gridPoint1;
            }

            SetName(trackBeginning.x, trackBeginning.y, trackEnd.x, trackEnd.y, BoardTrack.GridTrackPoints.Count);
        }

        public override Highlightable GetBoardNode() => BoardTrack;

        /// <summary>
        /// The source node is ignored. Entry needs this track and every conflicting track to be
        /// free and active.
        /// </summary>
        public override bool CanEnter(Node from) => CanEnter() &&
                                                    ConflictingTracks.All(track => track.CanEnter());


        private bool CanEnter() {
            return AllocationState == State.Free && Active;
        }

        protected override void AfterReceiveTrain(Train.Train train) {
            UpdateShunting();
        }

        protected override void AfterReleaseTrain(Train.Train train) {
            UpdateShunting();
        }

        public void UpdateShunting() {
            // Calling this repeatedly keeps the existing Shunting. A new one is created only on
            // entering the shunting state, and it is dropped on leaving it.
            if (AllocationState == State.Shunting && Shunting == null) Shunting = new Shunting(this);

            if (AllocationState != State.Shunting && Shunting != null) Shunting = null;
        }

        public void SetStation(Station station, int platformNumber) {
            StationNumber = platformNumber;
            Station = station;
            // Station tracks start inactive, with their semaphores inactive and locked. Activate
            // later enables the station sign.
            Active = false;
            EndPoints.OfType<Semaphore>().ForEach(semaphore => {
                semaphore.Active = false;
                semaphore.Locked = true;
            });
            BoardTrack.Refresh();
        }

        protected override void Activate() {
            base.Activate();
            if (Station != null && Station.StationSign != null) Station.StationSign.SignEnabled = true;
        }


        public override void AddNeighbour(Point point) {
            // A point that matches neither end grid point is ignored. If both ends share a grid
            // point, only index 0 is set.
            if (point.GridPoint == BoardTrack.GridTrackPoints.First()) {
                EndPoints[0] = point;
            } else if (point.GridPoint == BoardTrack.GridTrackPoints.Last()) {
                EndPoints[1] = point;
            }
        }

        public override RailroadDirection HeadingFrom(Point point) {
            var angle = BoardTrack.Angle(point.GridPoint);
            // An angle in (0, 180] means West. Anything else, including exactly 0, means East.
            return 0 < angle && angle <= 180 ? RailroadDirection.West : RailroadDirection.East;
        }

        public void ResetMaxSpeed() {
            MaxSpeedIdx = 0;
        }
    }
}
