/*
 * Models one square of the build grid as a MonoBehaviour: its coordinates, a content kind and, per
 * connection type, a bit set of directions taken from TrackDefinition.DirectionMasks. The build
 * and bulldoze rules combine these bits with TrackDefinition.PossibleTracks and with the
 * allocation state of the track, semaphore and switch nodes at the same point. Those nodes are
 * found by scanning all nodes in GameController.NodeRepository on every call. InitCell must run
 * before anything else, since it sets the owning GameGrid that neighbour lookup, colours and mouse
 * forwarding use. SavedGridCell copies the state out and back in for saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using TMPro;
using UnityEngine;

namespace Game.Board.Build
{
    /// <summary>
    /// One cell of the level grid: what it holds, in which directions its track leads and what can be built there.
    /// </summary>
    [RequireComponent(typeof(BoxCollider))]
    public class GridCell : MonoBehaviour
    {
        /// <summary>
        /// Null marks a cell without content; such a cell with one or two track bits counts as
        /// plain track, and with three or more as a switch.
        /// </summary>
        public enum ContentType
        {
            Null,
            Wall,
            Station,
            Platform,
            AutoBlock,
            Sink,
            ManualSemaphoreEast,
            ManualSemaphoreWest,
            AutoSemaphoreEast,
            AutoSemaphoreWest,
            ShuntingSemaphoreEast,
            ShuntingSemaphoreWest
        }

        /// <summary>
        /// Only Track exists, so every Connections dictionary holds a single entry, which InitCell
        /// creates.
        /// </summary>
        public enum ConnectionType
        {
            Track
        }

        public SpriteRenderer Border;
        public TextMeshPro PriceText;

        /// <summary>
        /// Set by InitCell and needed by Move, RefreshColor and the mouse handlers.
        /// </summary>
        private GameGrid grid;

        public int Row { get; private set; }
        public int Column { get; private set; }

        /// <summary>
        /// The character of the level file at this cell.
        /// </summary>
        public char Symbol { get; set; }

        public ContentType Content { get; private set; }

        /// <summary>
        /// One bit of <see cref="TrackDefinition.DirectionMasks"/> for every direction the connection leads in.
        /// </summary>
        public Dictionary<ConnectionType, byte> Connections { get; private set; }

        /// <summary>
        /// Order matters: grid must be assigned before RefreshColor reads its colours. The cell
        /// ends with no content, no track bits, and its border and collider off.
        /// </summary>
        public void InitCell(int row, int column, GameGrid gameGrid)
        {
            Row = row;
            Column = column;
            grid = gameGrid;
            name = "GridCell:" + column + ":" + row;
            transform.localPosition = GameBoard.ScalePoint(GetPoint());
            Connections = new Dictionary<ConnectionType, byte> {{ConnectionType.Track, 0}};
            Content = ContentType.Null;
            RefreshColor();
            DisableBorder();
        }

        public void SetContent(ContentType content)
        {
            Content = content;
        }

        public Vector2 GetPoint()
        {
            return new Vector2(Column, Row);
        }

        public GridCell Move(GridDirection direction)
        {
            // Adds the step to this cell's row and column, so Move(GridDirection.Ne) from row 3,
            // column 5 asks the grid for row 4, column 6.
            return grid.GetGridCell(Row + direction.Row, Column + direction.Column);
        }

        public bool HasConnection(ConnectionType type, GridDirection direction)
        {
            // Nonzero only if the direction's bit is set; for example a track of E | W (17)
            // contains E (1) but not N (4).
            return (Connections[type] & TrackDefinition.DirectionMasks[direction]) != 0;
        }

        public void AddConnection(ConnectionType type, GridDirection direction)
        {
            Connections[type] |= TrackDefinition.DirectionMasks[direction];
        }

        public void RemoveConnection(ConnectionType type, GridDirection direction)
        {
            // Clears just that one bit and leaves the other directions as they were.
            Connections[type] &= (byte) ~TrackDefinition.DirectionMasks[direction];
        }

        public void RemoveConnections(ConnectionType type)
        {
            Connections[type] = 0;
        }

        public int ConnectionsCount(ConnectionType type)
        {
            // Counts the set bits by testing each of the eight masks, so E | W | Sw gives 3.
            return TrackDefinition.DirectionMasks.Values.Count(mask => (Connections[type] & mask) != 0);
        }

        public bool IsSemaphore()
        {
            return Content == ContentType.ManualSemaphoreEast || Content == ContentType.ManualSemaphoreWest
                   || Content == ContentType.AutoSemaphoreEast || Content == ContentType.AutoSemaphoreWest
                   || Content == ContentType.ShuntingSemaphoreEast || Content == ContentType.ShuntingSemaphoreWest;
        }

        public bool IsSwitch()
        {
            // Any empty cell with at least three track bits qualifies, so a four-bit crossing from
            // PossibleTracks also passes this test.
            return Content == ContentType.Null && ConnectionsCount(ConnectionType.Track) >= 3;
        }

        public bool IsSink()
        {
            return Content == ContentType.Sink;
        }

        public bool IsPureTrack()
        {
            var count = ConnectionsCount(ConnectionType.Track);
            return Content == ContentType.Null && count >= 1 && count <= 2;
        }

        /// <summary>
        /// A track built to this cell stops here (the cell is not empty).
        /// </summary>
        public bool NewTrackEndsHere()
        {
            // Either condition is enough: a cell with content but no track bits still ends a new
            // track.
            return Content != ContentType.Null || Connections[ConnectionType.Track] != 0;
        }

        /// <summary>
        /// Whether a new track may leave (or enter) this cell in the given direction.
        /// </summary>
        public bool CanBuildNewTrackHere(GridDirection direction)
        {
            // A direction that is already connected, or a wall, station, platform, auto block or
            // sink cell, rules out any new track.
            if (HasConnection(ConnectionType.Track, direction) || IsClosedForTracks())
            {
                return false;
            }

            // Semaphore cells accept only east or west and skip the shape rules below; once both
            // are connected, the check above rejects them.
            if (IsSemaphore())
            {
                return direction.IsEast || direction.IsWest;
            }

            var track = Connections[ConnectionType.Track];
            // An empty cell accepts any direction; otherwise the combined bits must be a shape
            // listed in PossibleTracks. Example: E | W (17) plus Sw (32) gives 49, the entry 'α',
            // so it is allowed; E | W plus N (4) gives 21, which is not listed.
            return track == 0 || TrackDefinition.PossibleTracks.ContainsValue((byte) (track | TrackDefinition.DirectionMasks[direction]));
        }

        public IEnumerable<GridDirection> PossibleTrackDirections()
        {
            // Materialised with ToList, so callers get the directions as they stand at call time.
            return GridDirection.AllDirections.Where(CanBuildNewTrackHere).ToList();
        }

        public bool CanBuildTrackFromThere()
        {
            // A track can only be extended from a cell that already holds track bits.
            if (IsClosedForTracks() || Connections[ConnectionType.Track] == 0)
            {
                return false;
            }

            // Semaphore cells skip the allocation check, while other cells need their track and
            // switch free.
            if (!IsSemaphore() && !IsFree())
            {
                return false;
            }

            return PossibleTrackDirections().Any();
        }

        public bool CanBuildSemaphoreThere(Semaphore.SemaphoreType type)
        {
            if (Content != ContentType.Null && !IsSemaphore())
            {
                return false;
            }

            // This mask, 17, holds just the E and W bits.
            var eastWest = (byte) (TrackDefinition.DirectionMasks[GridDirection.E] | TrackDefinition.DirectionMasks[GridDirection.W]);
            var track = Connections[ConnectionType.Track];
            // The track must be nonempty and lie only on the east-west axis: E alone (1) or E | W
            // (17) pass, while E | Nw (9) gives 25 and fails.
            if (track == 0 || (track | eastWest) != eastWest)
            {
                return false;
            }

            // Replacing an existing semaphore needs it unlocked, and it and its connections free.
            // Without one, the cell's own track and switch must be free.
            var boardSemaphore = GetBoardSemaphore();
            if (boardSemaphore != null)
            {
                return !boardSemaphore.Semaphore.Locked && IsFree(boardSemaphore.Semaphore);
            }

            return IsFree();
        }

        public bool CanBulldozeSemaphore()
        {
            if (!IsSemaphore())
            {
                return false;
            }

            var boardSemaphore = GetBoardSemaphore();
            // A semaphore content without a matching node gives false rather than an exception.
            return boardSemaphore != null && !boardSemaphore.Semaphore.Locked && IsFree(boardSemaphore.Semaphore);
        }

        public bool CanBulldozeSwitch()
        {
            if (!IsSwitch())
            {
                return false;
            }

            var boardSwitch = GetBoardSwitch();
            return boardSwitch != null && IsFree(boardSwitch.Switch);
        }

        /// <summary>
        /// Picks the test by cell kind, trying switch first. Unlike CanBulldozeSemaphore, the
        /// semaphore branch does not consult Locked. Any other cell, including an empty one, gives
        /// false.
        /// </summary>
        public bool CanBulldozeFromThere()
        {
            if (IsSwitch())
            {
                return CanBulldozeSwitch();
            }

            if (IsSemaphore())
            {
                var boardSemaphore = GetBoardSemaphore();
                return boardSemaphore != null && IsFree(boardSemaphore.Semaphore);
            }

            if (IsPureTrack())
            {
                var boardTrack = GetBoardTrack();
                return boardTrack != null && boardTrack.Track.AllocationState == Node.State.Free;
            }

            return false;
        }

        /// <summary>
        /// Directions in which the track of this cell leads to a track, semaphore or switch that can be bulldozed.
        /// </summary>
        public IEnumerable<GridDirection> PossibleBulldozeDirections()
        {
            // Only connected directions count, and the neighbour there must be plain track, a
            // semaphore or a switch; whether that neighbour is free is not checked here.
            return GridDirection.AllDirections.Where(direction =>
            {
                if (!HasConnection(ConnectionType.Track, direction))
                {
                    return false;
                }

                var neighbour = Move(direction);
                return neighbour.IsPureTrack() || neighbour.IsSemaphore() || neighbour.IsSwitch();
            }).ToList();
        }

        public BoardTrack GetBoardTrack()
        {
            return GetBoardTrack(null);
        }

        /// <summary>
        /// Scans every Track node and takes the first whose board track has a point at this cell; a
        /// result of -1 from GameBoard.GetTrackPointIndex means it has none. Passing except skips
        /// that one board track, so a second track through the same cell can be found; null skips
        /// nothing.
        /// </summary>
        public BoardTrack GetBoardTrack(BoardTrack except)
        {
            var point = GetPoint();
            return GameController.NodeRepository.GetNodes().OfType<Track>()
                .Select(track => track.BoardTrack)
                .FirstOrDefault(boardTrack => boardTrack != except && GameBoard.GetTrackPointIndex(boardTrack, point) != -1);
        }

        public BoardSemaphore GetBoardSemaphore()
        {
            var point = GetPoint();
            // Matches on the semaphore's single Point and gives null if none sits here.
            return GameController.NodeRepository.GetNodes().OfType<Semaphore>()
                .Select(semaphore => semaphore.BoardSemaphore)
                .FirstOrDefault(boardSemaphore => boardSemaphore.Point == point);
        }

        public BoardSwitch GetBoardSwitch()
        {
            var point = GetPoint();
            return GameController.NodeRepository.GetNodes().OfType<Switch>()
                .Select(@switch => @switch.BoardSwitch)
                .FirstOrDefault(boardSwitch => boardSwitch.Point == point);
        }

        public void SetColor(Color color)
        {
            Border.color = color;
        }

        public void RefreshColor()
        {
            // Resets both the border colour and the price text.
            SetColor(grid.GridColors.DefaultColor);
            SetText(string.Empty);
        }

        public void EnableBorder()
        {
            Border.enabled = true;
            // The collider is switched together with the border, so the cell only takes collider
            // hits while its border is shown.
            GetComponent<BoxCollider>().enabled = true;
        }

        public void DisableBorder()
        {
            Border.enabled = false;
            GetComponent<BoxCollider>().enabled = false;
        }

        public void SetText(string text)
        {
            PriceText.SetText(text);
        }

        public void MouseClicked()
        {
            // The mouse handlers only forward the cell to the owning grid, which decides what the
            // event means.
            grid.CellMouseUpAsButton(this);
        }

        public void MouseRightClicked()
        {
            grid.CellMouseUpRightButton(this);
        }

        public void MouseEnter()
        {
            grid.CellMouseEnter(this);
        }

        public void MouseExit()
        {
            grid.CellMouseExit(this);
        }

        private bool IsClosedForTracks()
        {
            // Cells with any of these five contents never take new track; semaphore cells are not
            // among them.
            return Content == ContentType.Wall || Content == ContentType.Station || Content == ContentType.Platform
                   || Content == ContentType.AutoBlock || Content == ContentType.Sink;
        }

        /// <summary>
        /// The track and the switch at this cell (if any) are not allocated or occupied.
        /// </summary>
        private bool IsFree()
        {
            // Looks up both nodes at this point, and a missing one counts as free.
            var boardTrack = GetBoardTrack();
            var boardSwitch = GetBoardSwitch();
            return (boardTrack == null || boardTrack.Track.AllocationState == Node.State.Free)
                   && (boardSwitch == null || IsFree(boardSwitch.Switch));
        }

        private static bool IsFree(Point point)
        {
            // A point is free when it and every non-null connection attached to it are in the Free
            // state.
            return point.AllocationState == Node.State.Free
                   && point.Connections.Where(connection => connection != null)
                       .All(connection => connection.AllocationState == Node.State.Free);
        }

        /// <summary>
        /// Serializable snapshot of a cell; Border, PriceText and the grid are not stored.
        /// </summary>
        [Serializable]
        public class SavedGridCell
        {
            private readonly int row;
            private readonly int column;
            private readonly char symbol;
            private readonly ContentType content;
            private readonly Dictionary<ConnectionType, byte> connections;

            public SavedGridCell(GridCell cell)
            {
                row = cell.Row;
                column = cell.Column;
                symbol = cell.Symbol;
                content = cell.Content;
                // Copies the dictionary, so later changes to the live cell do not alter the
                // snapshot.
                connections = new Dictionary<ConnectionType, byte>(cell.Connections);
            }

            public void Load(GridCell cell, GameGrid grid)
            {
                // InitCell runs first because it resets content and connections, and the saved
                // values are applied after it. The grid is passed in again because it is not
                // saved.
                cell.InitCell(row, column, grid);
                cell.Symbol = symbol;
                cell.SetContent(content);
                cell.Connections = new Dictionary<ConnectionType, byte>(connections);
            }
        }
    }
}
