/*
 * Turns a level's character map into a grid of cells and lets the player edit the railroad on it
 * with mouse clicks: laying straight track segments, placing, retyping or removing semaphores, and
 * bulldozing track between two nodes. Clicks arrive through the CellMouse methods, which branch on
 * the current build mode and on whether a track or bulldoze is in progress (currentlyBuiltTrack or
 * bulldozeOrigin set). Each edit changes the cells' track connections, charges the wallet, and
 * mirrors the change in the GameBoard and the node repository. Candidate target cells are kept in
 * destinations and highlighted until the action ends. Most members read cells, so LoadLevel or
 * SavedGameGrid.Load must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using Game.Score;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Game.Board.Build
{
	/// <summary>
	/// At most one track build or one bulldoze selection is open at a time, because starting either
	/// needs its field to be null and SetTypeToBuild closes the open one before the mode changes.
	/// </summary>
	public class GameGrid : MonoBehaviour
	{

		public GridColors GridColors;
		public GridCell GridCellPrefab;
		public BoardTrack BoardTrackPrefab;
		public GameBoard GameBoard;
		public CryptoCurrencyWallet CurrencyWallet;
		public ScrollText ScrollTextPrefab;

		/// <summary>
		/// Jagged array indexed [row][column]; each row gets the level's MaxColumns cells, and the
		/// field is null before a level is loaded and after Clear.
		/// </summary>
		private GridCell[][] cells;
		/// <summary>
		/// Cells currently offered as targets for the track or bulldoze in progress; membership
		/// decides both click handling and hover colours.
		/// </summary>
		private readonly HashSet<GridCell> destinations = new HashSet<GridCell>();

		public void LoadLevel(LevelData levelData)
		{
			// Placeholder returned by GetGridCell for coordinates outside the grid, so such
			// lookups get a cell instead of an index error; it is deactivated so it never shows on
			// the board.
			voidCell = Instantiate(GridCellPrefab, transform);
			voidCell.InitCell(0, 0, this);
			voidCell.gameObject.SetActive(false);

			HashSet<GridCell> semaphoreCells = new HashSet<GridCell>();
			// Rows are read character by character up to MaxColumns, so each level row must hold
			// at least that many symbols.
			cells = new GridCell[levelData.LevelRows][];
			for (int row = 0; row < levelData.LevelRows; row++)
			{
				cells[row] = new GridCell[levelData.MaxColumns];
				
				for (int col = 0; col < levelData.MaxColumns; col++)
				{
					GridCell cell = Instantiate(GridCellPrefab, transform);
					cell.InitCell(row, col, this);
					cells[row][col] = cell;
					
					char symbol = levelData.Level[row][col];
					// One symbol of lookahead lets DetermineContent classify a station letter by
					// what follows it; the last column sees a space.
					char nextSymbol = col + 1 < levelData.MaxColumns ? levelData.Level[row][col + 1] : ' ';
					GridCell.ContentType content = DetermineContent(symbol, nextSymbol);
					cell.Symbol = symbol;
					cell.SetContent(content);

					// Track symbols carry their own connection mask; platforms and auto blocks
					// without such a symbol get a straight east–west track through them.
					if (TrackDefinition.PossibleTracks.ContainsKey(symbol))
					{
						cell.Connections[GridCell.ConnectionType.Track] = TrackDefinition.PossibleTracks[symbol];
					}
					else if (content == GridCell.ContentType.Platform || content == GridCell.ContentType.AutoBlock)
					{
						cell.Connections[GridCell.ConnectionType.Track] =
							(byte) (TrackDefinition.DirectionMasks[GridDirection.E] |
							        TrackDefinition.DirectionMasks[GridDirection.W]);
					}

					if (cell.IsSemaphore())
					{
						semaphoreCells.Add(cell);
					}
				}
			}

			// Semaphores are linked in a second pass because their east neighbour is created only
			// later in the same row loop. A side is connected only when that neighbour already
			// points back at the semaphore, so a semaphore facing a non-track cell stays open on
			// that side.
			foreach (GridCell semaphoreCell in semaphoreCells)
			{
				if (semaphoreCell.Move(GridDirection.E).HasConnection(GridCell.ConnectionType.Track, GridDirection.W))
					semaphoreCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.E);
				if (semaphoreCell.Move(GridDirection.W).HasConnection(GridCell.ConnectionType.Track, GridDirection.E))
					semaphoreCell.AddConnection(GridCell.ConnectionType.Track, GridDirection.W);
			}
		}

		/// <summary>
		/// A number indication is always Platform. A station letter followed by a number indication
		/// is Platform, followed by '=', '&gt;', ']' or ')' is AutoBlock, and followed by anything
		/// else, including the space past the row end, is Station. Example: a station letter
		/// followed by '=' gives AutoBlock.
		/// </summary>
		private static GridCell.ContentType DetermineContent(char c, char nextChar)
		{
			if (GameBoard.IsStationNumberIndication(c))
			{
				return GridCell.ContentType.Platform;
			}

			if (GameBoard.IsStationIndication(c))
			{
				// if it is station indication and next char is not a number indication (letter or end)
				if (GameBoard.IsStationNumberIndication(nextChar))
				{
					return GridCell.ContentType.Platform;
				}

				if (nextChar == '=' || nextChar == '>' || nextChar == ']' || nextChar == ')')
					return GridCell.ContentType.AutoBlock;
				return GridCell.ContentType.Station;
			}

			// Symbols that are neither station markers nor keys of ContentMap give Null content.
			return TrackDefinition.ContentMap.ContainsKey(c) ? TrackDefinition.ContentMap[c] : GridCell.ContentType.Null;
		}

		public void Hide()
		{
			// Colours are reset as well as borders, so highlights from an action in progress do
			// not stay visible while hidden.
			for (int i = 0; i < cells.Length; i++)
			{
				for (int j = 0; j < cells[i].Length; j++)
				{
					cells[i][j].RefreshColor();
					cells[i][j].DisableBorder();
				}
			}
		}

		public void Show()
		{
			for (int i = 0; i < cells.Length; i++)
			{
				for (int j = 0; j < cells[i].Length; j++)
				{
					cells[i][j].EnableBorder();
				}
			}
		}

		public void Clear()
		{
			// Calling Clear twice, or before any level is loaded, does nothing.
			if (cells == null)
			{
				return;
			}
			for (int i = 0; i < cells.Length; i++)
			{
				for (int j = 0; j < cells[i].Length; j++)
				{
					Destroy(cells[i][j]);
					Destroy(cells[i][j].gameObject);
				}
			}
			Destroy(voidCell.gameObject);
			// A null array marks the grid as unloaded, which the early return above relies on.
			cells = null;
		}

		/// <summary>
		/// Non-null while a track is being laid; its Origin is the cell the next segment starts
		/// from.
		/// </summary>
		private NewTrack currentlyBuiltTrack;
		/// <summary>
		/// Non-null while the player has picked the first end of a section to bulldoze.
		/// </summary>
		private GridCell bulldozeOrigin;
		private GridCell voidCell;
		/// <summary>
		/// Starts as Track, the first enum member, until SetTypeToBuild changes it.
		/// </summary>
		private TypeToBuild typeToBuild;

		public enum TypeToBuild
		{
			Track,
			ManualSemaphore,
			AutoSemaphore,
			ShuntingSemaphore,
			Bulldoze
		}

		/// <summary>
		/// While a track or bulldoze is in progress, only offered destinations light up. Otherwise
		/// a cell lights up if the current mode could start an action there; each CanX helper
		/// checks the mode itself, so only the check for the active mode can succeed.
		/// </summary>
		public void CellMouseEnter(GridCell gridCell)
		{
			bool mouseOverCoursor = false;
			if (currentlyBuiltTrack != null || bulldozeOrigin != null)
			{
				if (destinations.Contains(gridCell))
				{
					mouseOverCoursor = true;
				}
			} else if (CanBuildTrackFrom(gridCell))
			{
				mouseOverCoursor = true;
			} else if (CanBuildSemaphoreThere(gridCell))
			{
				mouseOverCoursor = true;
			} else if (CanBulldozeFrom(gridCell))
			{
				mouseOverCoursor = true;
			}
			
			if (mouseOverCoursor)
			{
				gridCell.SetColor(GridColors.HighlighColor);
			}
		}

		/// <summary>
		/// Leaving a cell puts back its resting colour. Destinations return to the possible-build
		/// colour, and the origin of a track or bulldoze in progress keeps its selected colour
		/// because it is left out of the refresh. Highlight re-adds the cell, which the HashSet
		/// ignores.
		/// </summary>
		public void CellMouseExit(GridCell gridCell)
		{
			if (destinations.Contains(gridCell))
			{
				Highlight(gridCell);
			} else if (typeToBuild == TypeToBuild.Track && (currentlyBuiltTrack == null || currentlyBuiltTrack.Origin != gridCell))
			{
				gridCell.RefreshColor();
			} else if (typeToBuild == TypeToBuild.Bulldoze && gridCell != bulldozeOrigin)
			{
				gridCell.RefreshColor();
			} else if (IsTypeToBuildSemaphore())
			{
				gridCell.RefreshColor();
			}
		}

		/// <summary>
		/// Left click. In Track mode the first click picks the start and later clicks on a
		/// destination lay a segment. In Bulldoze mode a destination click removes track; otherwise
		/// a removable semaphore is taken out before a bulldoze start is considered.
		/// </summary>
		public void CellMouseUpAsButton(GridCell gridCell)
		{
			if (typeToBuild == TypeToBuild.Track)
			{
				if (currentlyBuiltTrack == null && CanBuildTrackFrom(gridCell))
				{
					StartTrack(gridCell);
				} else if (currentlyBuiltTrack != null && destinations.Contains(gridCell))
				{
					BuildTrack(gridCell);
				}
			} else if (IsTypeToBuildSemaphore() && CanBuildSemaphoreThere(gridCell))
			{
				PlaceSemaphore(gridCell);
			} else if (typeToBuild == TypeToBuild.Bulldoze)
			{
				if (bulldozeOrigin != null && destinations.Contains(gridCell))
				{
					BulldozeTrack(gridCell);
				} else if (gridCell.CanBulldozeSemaphore())
				{
					RemoveSemaphore(gridCell);
				} else if (bulldozeOrigin == null && gridCell.CanBulldozeFromThere())
				{
					StartBulldoze(gridCell);
				}
			}
		}

		/// <summary>
		/// Right click ends the track or bulldoze in progress, keeping any segments already laid,
		/// or in a semaphore mode removes the semaphore under the cursor.
		/// </summary>
		public void CellMouseUpRightButton(GridCell cell)
		{
			if (typeToBuild == TypeToBuild.Track && currentlyBuiltTrack != null)
			{
				FinishTrack();
			} else if (typeToBuild == TypeToBuild.Bulldoze && bulldozeOrigin != null)
			{
				FinishBulldoze();
			} else if (IsTypeToBuildSemaphore() && cell.CanBulldozeSemaphore())
			{
				RemoveSemaphore(cell);
			}
		}

		private bool IsTypeToBuildSemaphore()
		{
			return typeToBuild == TypeToBuild.ManualSemaphore ||
			       typeToBuild == TypeToBuild.ShuntingSemaphore ||
			       typeToBuild == TypeToBuild.AutoSemaphore;
		}

		private bool CanBulldozeFrom(GridCell gridCell)
		{
			return typeToBuild == TypeToBuild.Bulldoze && gridCell.CanBulldozeFromThere();
		}

		private bool CanBuildTrackFrom(GridCell gridCell)
		{
			return typeToBuild == TypeToBuild.Track && gridCell.CanBuildTrackFromThere();
		}

		private bool CanBuildSemaphoreThere(GridCell gridCell)
		{
			return IsTypeToBuildSemaphore() && gridCell.CanBuildSemaphoreThere(SemaphoreType(typeToBuild));
		}

		private bool CanBuildNewTrackTo(GridCell gridCell, GridDirection direction)
		{
			return typeToBuild == TypeToBuild.Track && gridCell.CanBuildNewTrackHere(direction);
		}

		/// <summary>
		/// Clicking an existing semaphore retypes or turns it instead of placing a new one. A new
		/// semaphore splits the track under the cell in the GameBoard, is paid for, and starts in
		/// the East content variant of its type.
		/// </summary>
		private void PlaceSemaphore(GridCell gridCell)
		{
			Semaphore.SemaphoreType type = SemaphoreType(typeToBuild);
			// If semaphore - change its type
			if (gridCell.IsSemaphore())
			{
				BoardSemaphore boardSemaphore = gridCell.GetBoardSemaphore();
				if (boardSemaphore == null)
				{
					throw new InvalidOperationException("No semaphore clicked when changing semaphore.");
				}

				UpdateSemaphore(boardSemaphore, gridCell, type);
				return;
			}

			// can i afford it?
			if (!CurrencyWallet.CanBuySempahore(type))
			{
				// The purchase is refused before the board is touched, so a failed check leaves
				// track and cell unchanged.
				ShowNoMoneyText(gridCell);
				return;
			}
			
			// Find track to build semaphore on
			BoardTrack boardTrack = gridCell.GetBoardTrack();
			// A semaphore can only go on a cell that carries a board track.
			if (boardTrack == null)
			{
				throw new InvalidOperationException("No track clicked when placing semaphore.");
			}
			
			//Place semaphore on track in GameBoard
			GameBoard.SplitTrackWithSemaphore(gridCell.GetPoint(), boardTrack, type);

			GridCell.ContentType content = typeToBuild switch
			{
				TypeToBuild.ManualSemaphore => GridCell.ContentType.ManualSemaphoreEast,
				TypeToBuild.AutoSemaphore => GridCell.ContentType.AutoSemaphoreEast,
				TypeToBuild.ShuntingSemaphore => GridCell.ContentType.ShuntingSemaphoreEast,
				_ => GridCell.ContentType.Wall
			};
			
			int paid = CurrencyWallet.BuySemaphore(type);
			// The price is negated so the floating text reads as a deduction.
			ShowMinusMoney(gridCell, -paid);
			gridCell.SetContent(content);
			
			// debug
			Debug.LogFormat("Placing semaphore: row={0} column={1}", gridCell.Row, gridCell.Column);
			Debug.LogFormat("Nodes count: {0}", GameController.NodeRepository.GetNodes().Count);
		}

		/// <summary>
		/// Maps the build mode to the railroad semaphore type; Track and Bulldoze have none and
		/// throw.
		/// </summary>
		private static Semaphore.SemaphoreType SemaphoreType(TypeToBuild typeToBuild)
		{
			return typeToBuild switch
			{
				TypeToBuild.AutoSemaphore => Semaphore.SemaphoreType.Auto,
				TypeToBuild.ShuntingSemaphore => Semaphore.SemaphoreType.Shunting,
				TypeToBuild.ManualSemaphore => Semaphore.SemaphoreType.Manual,
				_ => throw new InvalidOperationException()
			};
		}

		/// <summary>
		/// Choosing the semaphore's current type again is free and only flips its direction.
		/// Choosing another type costs the full price of that type and keeps the direction. The
		/// cell content then follows type and direction, Forward showing as East and Backward as
		/// West.
		/// </summary>
		private void UpdateSemaphore(BoardSemaphore boardSemaphore, GridCell gridCell, Semaphore.SemaphoreType newType)
		{
			if (newType == boardSemaphore.Semaphore.Type)
			{
				// if semaphore has this type already - change its direction
				boardSemaphore.Semaphore.Direction = boardSemaphore.Semaphore.Direction == RailroadDirection.Forward
					? RailroadDirection.Backward
					: RailroadDirection.Forward;
			}
			else
			{
				if (!CurrencyWallet.CanBuySempahore(newType))
				{
					ShowNoMoneyText(gridCell);
					return;
				}
				
				// else change its type, direction remains
				int paid = CurrencyWallet.BuySemaphore(newType);
				ShowMinusMoney(gridCell, -paid);
				boardSemaphore.Semaphore.Type = newType;
				boardSemaphore.Refresh();
			}

			switch (newType)
			{
				case Semaphore.SemaphoreType.Auto:
					gridCell.SetContent(boardSemaphore.Semaphore.Direction == RailroadDirection.Forward
						? GridCell.ContentType.AutoSemaphoreEast
						: GridCell.ContentType.AutoSemaphoreWest);
					break;
				case Semaphore.SemaphoreType.Manual:
					gridCell.SetContent(boardSemaphore.Semaphore.Direction == RailroadDirection.Forward
						? GridCell.ContentType.ManualSemaphoreEast
						: GridCell.ContentType.ManualSemaphoreWest);
					break;
				case Semaphore.SemaphoreType.Shunting:
					gridCell.SetContent(boardSemaphore.Semaphore.Direction == RailroadDirection.Forward
						? GridCell.ContentType.ShuntingSemaphoreEast
						: GridCell.ContentType.ShuntingSemaphoreWest);
					break;
			}
		}

		/// <summary>
		/// Removing a semaphore pays nothing back; the cell content returns to Null.
		/// </summary>
		private void RemoveSemaphore(GridCell gridCell)
		{
			BoardSemaphore boardSemaphore = gridCell.GetBoardSemaphore();
			if (boardSemaphore == null)
			{
				throw new InvalidOperationException("No semaphore clicked when removing a semaphore.");
			}
			
			GameBoard.RemoveSemaphore(boardSemaphore);
			gridCell.SetContent(GridCell.ContentType.Null);
		}

		/// <summary>
		/// The origin keeps the selected colour while every reachable far end is highlighted as a
		/// destination.
		/// </summary>
		private void StartBulldoze(GridCell gridCell)
		{
			Debug.LogFormat("Starting bulldoze: row={0} column={1}", gridCell.Row, gridCell.Column);
			gridCell.SetColor(GridColors.SelectedColor);
			bulldozeOrigin = gridCell;
			UpdatePossibleBulldozeTrackDestination(gridCell);
		}

		/// <summary>
		/// The track graphics come from a pool and are parented to the GameBoard, and a Track asset
		/// is created for them; NewTrack starts with one bendpoint at the origin. If no destination
		/// is reachable and affordable, the attempt ends at once with the "No money" text and
		/// FinishTrack clears the still empty track.
		/// </summary>
		private void StartTrack(GridCell gridCell)
		{
			Debug.LogFormat("Starting track: row={0} column={1}", gridCell.Row, gridCell.Column);
			BoardTrack boardTrack = BoardTrackPrefab.GetPooledInstance<BoardTrack>();
			boardTrack.transform.SetParent(GameBoard.transform);
			Track track = ScriptableObject.CreateInstance<Track>();
			track.InitTrack(boardTrack);
			gridCell.SetColor(GridColors.SelectedColor);
			currentlyBuiltTrack = new NewTrack(gridCell, boardTrack);
			int destinationsCount = UpdatePossibleBuildDestination(gridCell);
			if (destinationsCount == 0)
			{
				ShowNoMoneyText(gridCell);
				FinishTrack();
			}
			track.Active = true;
		}

		/// <summary>
		/// The reached cell becomes the new origin, so the next segment starts from it and its
		/// allowed directions depend on the direction just laid; with no further destination the
		/// track is finished automatically.
		/// </summary>
		private void ContinueTrack(GridCell gridCell, GridDirection direction)
		{
			currentlyBuiltTrack.Origin.RefreshColor();
			currentlyBuiltTrack.ContinueTrack(gridCell, direction);
			gridCell.SetColor(GridColors.SelectedColor);
			int destinationsCount = UpdatePossibleBuildDestination(gridCell);
			if (destinationsCount == 0)
			{
				FinishTrack();
			}
		}

		/// <summary>
		/// Lays the straight segment from the current origin to the clicked destination. The walk
		/// adds one half-connection on each side of every step: forward on each cell but the
		/// target, backward on each cell but the origin. Example: origin column 2 to target column
		/// 5 going east gives 1+2+2+1 = 6 halves, the same 2 per step that FindBuildDestinations
		/// priced.
		/// </summary>
		private void BuildTrack(GridCell gridCell)
		{
			Debug.LogFormat("Building track: row={0} column={1}", gridCell.Row, gridCell.Column);
			GridDirection direction = GetDirectionFromPoints(
				new Vector2(currentlyBuiltTrack.Origin.Column, currentlyBuiltTrack.Origin.Row), 
				new Vector2(gridCell.Column, gridCell.Row));
			// If a new track does not have to end on the target, building goes on from it;
			// otherwise the track is closed there.
			bool continuingTrack = !gridCell.NewTrackEndsHere();

			int row = currentlyBuiltTrack.Origin.Row;
			int col = currentlyBuiltTrack.Origin.Column;
			int tracksToBuy = 0;
			
			// Ends because every destination lies on a straight ray from the origin, so stepping
			// by direction reaches the target.
			while (true)
			{
				GridCell bufferCell = cells[row][col];
				
				if (!bufferCell.Equals(currentlyBuiltTrack.Origin))
				{
					tracksToBuy++;
					bufferCell.AddConnection(GridCell.ConnectionType.Track, direction.Opposite());
				}
				
				if (gridCell.Equals(bufferCell))
				{
					break;
				}

				tracksToBuy++;
				bufferCell.AddConnection(GridCell.ConnectionType.Track, direction);
				
				col += direction.Column;
				row += direction.Row;
			}
			
			// The wallet is charged once for all halves of the segment, after the connections are
			// in place.
			int paid = CurrencyWallet.BuyTracks(tracksToBuy);
			ShowMinusMoney(gridCell, -paid);

			// The stored direction limits which way the next segment from the target may turn.
			currentlyBuiltTrack.Direction = direction;
			if (continuingTrack)
			{
				ClearDestinations();
				ContinueTrack(gridCell, direction);
			}
			else
			{
				// The target becomes the last bendpoint before FinishTrack registers the track and
				// links its ends.
				currentlyBuiltTrack.FinishTrack(gridCell.GetPoint());
				FinishTrack();
				ClearDestinations();
				currentlyBuiltTrack = null;
			}
		}
		
		private void FinishTrack()
		{
			ClearDestinations();
			// A track whose bendpoints never grew past the origin was never laid; its board track
			// is cleared and nothing is registered.
			if (currentlyBuiltTrack.Bendpoints.Count == 1)
			{
				currentlyBuiltTrack.NewBoardTrack.Clear();
				currentlyBuiltTrack.Origin.RefreshColor();
				currentlyBuiltTrack = null;
				return;
			}
			
			// Both end points are read before UpdateEndpoint runs, since joining at the first end
			// can replace NewBoardTrack with a merged track that the second call then uses.
			GameController.NodeRepository.AddNode(currentlyBuiltTrack.NewBoardTrack.Track);
			Vector2 firstPoint = currentlyBuiltTrack.Bendpoints.First();
			Vector2 lastPoint = currentlyBuiltTrack.Bendpoints.Last();
			UpdateEndpoint(GetGridCell(firstPoint));
			UpdateEndpoint(GetGridCell(lastPoint));
			currentlyBuiltTrack.Origin.RefreshColor();
			currentlyBuiltTrack = null;
			Debug.LogFormat("Nodes count: {0}", GameController.NodeRepository.GetNodes().Count);
		}

		/// <summary>
		/// Ties one end of the new track into the railroad graph. A semaphore is connected
		/// directly. On a cell with exactly two track connections the neighbouring board track and
		/// the new one are merged at that point and the result replaces NewBoardTrack. Otherwise,
		/// if the lookup finds no other track, the track simply ends here; if it finds one, the new
		/// track is attached to the switch already on the cell or to a new hidden switch splitting
		/// that track.
		/// </summary>
		private void UpdateEndpoint(GridCell gridCell)
		{
			if (gridCell.IsSemaphore())
			{
				Node.Connect(gridCell.GetBoardSemaphore().Semaphore, currentlyBuiltTrack.NewBoardTrack.Track);
			} else if (gridCell.ConnectionsCount(GridCell.ConnectionType.Track) == 2)
			{
				BoardTrack neighbouringTrack = gridCell.GetBoardTrack(currentlyBuiltTrack.NewBoardTrack);
				BoardTrack newTrack = GameBoard.JoinTracks(currentlyBuiltTrack.NewBoardTrack, neighbouringTrack, gridCell.GetPoint()).BoardTrack;
				currentlyBuiltTrack.NewBoardTrack = newTrack;
			}
			else
			{
				BoardTrack neighbouringTrack = gridCell.GetBoardTrack(currentlyBuiltTrack.NewBoardTrack);
				if (neighbouringTrack == null)
				{
					GameBoard.CreateTrackEnd(gridCell.GetPoint(), currentlyBuiltTrack.NewBoardTrack.Track);
					return;
				}
				
				BoardSwitch boardSwitch = gridCell.GetBoardSwitch();
				if (boardSwitch == null)
				{
					boardSwitch = GameBoard.SplitTrackWithSwitch(gridCell.GetPoint(), neighbouringTrack).BoardSwitch;
					boardSwitch.Hide();
				}
				Node.Connect(boardSwitch.Switch, currentlyBuiltTrack.NewBoardTrack.Track);
			}
		}

		/// <summary>
		/// Ends a bulldoze selection without removing anything, restoring the origin and
		/// destination colours.
		/// </summary>
		private void FinishBulldoze()
		{
			ClearDestinations();
			bulldozeOrigin.RefreshColor();
			bulldozeOrigin = null;
		}
		
		/// <summary>
		/// Returns how many destinations were highlighted, 0 when no track is in progress. After
		/// the first segment only directions allowed by the last segment's PossibleBuildDirection
		/// are tried, so the track cannot bend arbitrarily.
		/// </summary>
		private int UpdatePossibleBuildDestination(GridCell gridCell)
		{
			if (currentlyBuiltTrack == null)
			{
				return 0;
			}
			
			List<GridCell> destinationCells = new List<GridCell>();
			IEnumerable<GridDirection> directions = gridCell.PossibleTrackDirections();
			foreach (GridDirection dir in directions)
			{
				if (!currentlyBuiltTrack.Direction.Equals(GridDirection.Zero) &&
				    !currentlyBuiltTrack.Direction.PossibleBuildDirection().Contains(dir))
				{
					continue;
				}
				
				destinationCells.AddRange(FindBuildDestinations(dir));
			}

			foreach (GridCell dest in destinationCells)
			{
				Highlight(dest);
			}

			return destinationCells.Count;
		}

		/// <summary>
		/// From the origin, follows the track in each bulldozable direction through plain track
		/// cells, highlighting each. At every cell the first connection in the order E, NE, SE, NW,
		/// W, SW, S, N that does not lead back is taken; previousDirection always points to the
		/// cell just left. The walk stops at the first cell that is not plain track, which is
		/// offered only when it is a semaphore or a switch that may be bulldozed.
		/// </summary>
		private void UpdatePossibleBulldozeTrackDestination(GridCell gridCell)
		{
			IEnumerable<GridDirection> directions = gridCell.PossibleBulldozeDirections();
			directions.ForEach(direction =>
			{
				GridCell bufferCell = gridCell.Move(direction);
				GridDirection previousDirection = direction.Opposite();
				while (bufferCell.IsPureTrack())
				{
					Highlight(bufferCell);
					if (
						!previousDirection.IsEast && 
					    bufferCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.E))
					{
						bufferCell = bufferCell.Move(GridDirection.E);
						previousDirection = GridDirection.W;
						continue;
					}
					if (
						!previousDirection.IsNorthEast && 
					    bufferCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Ne))
					{
						bufferCell = bufferCell.Move(GridDirection.Ne);
						previousDirection = GridDirection.Sw;
						continue;
					}
					if (
						!previousDirection.IsSouthEast && 
					    bufferCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Se))
					{
						bufferCell = bufferCell.Move(GridDirection.Se);
						previousDirection = GridDirection.Nw;
						continue;
					}
					if (
						!previousDirection.IsNorthWest && 
					    bufferCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Nw))
					{
						bufferCell = bufferCell.Move(GridDirection.Nw);
						previousDirection = GridDirection.Se;
						continue;
					}
					if (
						!previousDirection.IsWest && 
					    bufferCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.W))
					{
						bufferCell = bufferCell.Move(GridDirection.W);
						previousDirection = GridDirection.E;
						continue;
					}
					if (
						!previousDirection.IsSouthWest && 
					    bufferCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Sw))
					{
						bufferCell = bufferCell.Move(GridDirection.Sw);
						previousDirection = GridDirection.Ne;
						continue;
					}
					if (
						!previousDirection.IsSouth && 
					    bufferCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.S))
					{
						bufferCell = bufferCell.Move(GridDirection.S);
						previousDirection = GridDirection.N;
						continue;
					}
					if (
						!previousDirection.IsNorth && 
					    bufferCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.N))
					{
						bufferCell = bufferCell.Move(GridDirection.N);
						previousDirection = GridDirection.S;
						continue;
					}
					
					break;
				}

				if (!bufferCell.IsSemaphore() && !bufferCell.CanBulldozeSwitch())
				{
					// This return leaves only the lambda for this direction; the other directions
					// are still walked.
					return;
				}

				Highlight(bufferCell);
			});
		}

		/// <summary>
		/// Recursively walks from currentCell along next until it reaches destination, and only on
		/// success removes connections as the calls unwind, so a branch that fails keeps its cells
		/// connected. previous is the step that led into currentCell, Zero at the origin. A walk
		/// fails at a dead end, when it leaves the highlighted cells, or when it would pass through
		/// a switch other than the origin.
		/// </summary>
		private bool BulldozeTrackCells(GridCell currentCell, GridCell destination, GridDirection next, GridDirection previous)
		{
			if (currentCell == destination)
			{
				// At the destination only the connection pointing back along the path is removed;
				// its other connections stay.
				currentCell.RemoveConnection(GridCell.ConnectionType.Track, previous.Opposite());
				return true;
			}

			if (next == null)
			{
				return false;
			}

			GridCell nextCell = currentCell.Move(next);
			if (!destinations.Contains(nextCell) && nextCell != bulldozeOrigin && nextCell != destination)
			{
				return false;
			}

			if (currentCell != bulldozeOrigin && currentCell.IsSwitch())
			{
				return false;
			}

			GridDirection toRemove = next;
			// The next step is the first connection of nextCell, in the order E, NE, SE, NW, W,
			// SW, S, N, that does not lead back to currentCell; null marks a dead end for the next
			// call.
			if (!toRemove.Opposite().IsEast && 
			    nextCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.E))
			{
				next = GridDirection.E;
			} else if (!toRemove.Opposite().IsNorthEast &&
			    nextCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Ne))
			{
				next = GridDirection.Ne;
			} else if (!toRemove.Opposite().IsSouthEast &&
			    nextCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Se))
			{
				next = GridDirection.Se;
			} else if (!toRemove.Opposite().IsNorthWest &&
			    nextCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Nw))
			{
				next = GridDirection.Nw;
			} else if (!toRemove.Opposite().IsWest &&
			    nextCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.W))
			{
				next = GridDirection.W;
			} else if (!toRemove.Opposite().IsSouthWest &&
			    nextCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.Sw))
			{
				next = GridDirection.Sw;
			} else if (!toRemove.Opposite().IsSouth &&
			    nextCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.S))
			{
				next = GridDirection.S;
			} else if (!toRemove.Opposite().IsNorth &&
			    nextCell.HasConnection(GridCell.ConnectionType.Track, GridDirection.N))
			{
				next = GridDirection.N;
			}
			else
			{
				next = null;
			}

			bool removed = BulldozeTrackCells(nextCell, destination, next, toRemove);
			if (removed)
			{
				// The origin has no incoming step, so only its outgoing connection is removed.
				if (!previous.IsZero)
				{
					currentCell.RemoveConnection(GridCell.ConnectionType.Track, previous.Opposite());
				}

				currentCell.RemoveConnection(GridCell.ConnectionType.Track, toRemove);
			}

			return removed;

		}
		
		/// <summary>
		/// Removes the track section between the bulldoze origin and the chosen destination. First
		/// the cell connections along the path are cut, then each end is resolved to a graph node:
		/// the semaphore or switch already there, or, for an end on plain track, a temporary manual
		/// semaphore splitting the track. The track between the two nodes is deleted, the temporary
		/// semaphores are removed and the end switches are simplified by RemoveSwitch.
		/// </summary>
		private void BulldozeTrack(GridCell gridCell)
		{
			Debug.LogFormat("Bulldoze: row={0} column={1}", gridCell.Row, gridCell.Column);
			Vector2 currentPoint = bulldozeOrigin.GetPoint();
			GridCell currentCell = GetGridCell(currentPoint);
			Vector2 newPoint = gridCell.GetPoint();
			GridCell newCell = GetGridCell(newPoint);
			// Whether each end is plain track is read before any connection is removed below.
			bool currentCellIsTrack = currentCell.IsPureTrack();
			bool newCellIsTrack = newCell.IsPureTrack();

			Semaphore currentSemaphore = null;
			Switch currentSwitch = null;
			Semaphore newSemaphore = null;
			Switch newSwitch = null;

			BoardTrack commonBoardTrack;

			List<GridDirection> directionsToBulldoze = new List<GridDirection>();
			if (bulldozeOrigin.HasConnection(GridCell.ConnectionType.Track, GridDirection.E))
			{
				directionsToBulldoze.Add(GridDirection.E);
			}
			if (bulldozeOrigin.HasConnection(GridCell.ConnectionType.Track, GridDirection.Ne))
			{
				directionsToBulldoze.Add(GridDirection.Ne);
			}
			if (bulldozeOrigin.HasConnection(GridCell.ConnectionType.Track, GridDirection.Se))
			{
				directionsToBulldoze.Add(GridDirection.Se);
			}
			if (bulldozeOrigin.HasConnection(GridCell.ConnectionType.Track, GridDirection.Nw))
			{
				directionsToBulldoze.Add(GridDirection.Nw);
			}
			if (bulldozeOrigin.HasConnection(GridCell.ConnectionType.Track, GridDirection.W))
			{
				directionsToBulldoze.Add(GridDirection.W);
			}
			if (bulldozeOrigin.HasConnection(GridCell.ConnectionType.Track, GridDirection.Sw))
			{
				directionsToBulldoze.Add(GridDirection.Sw);
			}
			if (bulldozeOrigin.HasConnection(GridCell.ConnectionType.Track, GridDirection.N))
			{
				directionsToBulldoze.Add(GridDirection.N);
			}
			if (bulldozeOrigin.HasConnection(GridCell.ConnectionType.Track, GridDirection.S))
			{
				directionsToBulldoze.Add(GridDirection.S);
			}

			// Every connection of the origin is tried; BulldozeTrackCells only cuts the branches
			// that reach the destination.
			foreach (GridDirection direction in directionsToBulldoze)
			{
				BulldozeTrackCells(bulldozeOrigin, gridCell, direction, GridDirection.Zero);
			}

			if (currentCellIsTrack)
			{
				commonBoardTrack = currentCell.GetBoardTrack();
				currentSemaphore = GameBoard.SplitTrackWithSemaphore(currentPoint, commonBoardTrack, global::Game.Railroad.Semaphore.SemaphoreType.Manual);
			} else if (currentCell.IsSemaphore())
			{
				currentSemaphore = currentCell.GetBoardSemaphore().Semaphore;
			}
			else
			{
				currentSwitch = currentCell.GetBoardSwitch().Switch;
			}

			if (newCellIsTrack)
			{
				// Splitting at the origin replaced its track with two tracks joined to the new
				// semaphore, so the half that still contains newPoint is chosen; an index of -1
				// means the first half does not contain it.
				if (currentCellIsTrack && currentSemaphore != null)
				{
					if (currentSemaphore.Connections.First() == null ||
					    GameBoard.GetTrackPointIndex(((Track) currentSemaphore.Connections.First()).BoardTrack, newPoint) == -1)
					{
						commonBoardTrack = ((Track) currentSemaphore.Connections.Last()).BoardTrack;
					}
					else
					{
						commonBoardTrack = ((Track) currentSemaphore.Connections.First()).BoardTrack;
					}
				}
				else
				{
					commonBoardTrack = newCell.GetBoardTrack();
				}
				newSemaphore = GameBoard.SplitTrackWithSemaphore(newPoint, commonBoardTrack, global::Game.Railroad.Semaphore.SemaphoreType.Manual);
			} else if (newCell.IsSemaphore())
			{
				newSemaphore = newCell.GetBoardSemaphore().Semaphore;
			}
			else
			{
				newSwitch = newCell.GetBoardSwitch().Switch;
			}

			// The overload follows the node kinds at the two ends; when a semaphore is paired with
			// a switch, the semaphore is passed first.
			Track[] tracksToDelete;
			if (currentSemaphore != null && newSemaphore != null)
			{
				tracksToDelete = GetCommonTrack(currentSemaphore, newSemaphore);
			} else if (currentSemaphore != null && newSwitch != null)
			{
				tracksToDelete = GetCommonTrack(currentSemaphore, newSwitch);
			} else if (newSemaphore != null && currentSwitch != null)
			{
				tracksToDelete = GetCommonTrack(newSemaphore, currentSwitch);
			} else if (currentSwitch != null && newSwitch != null)
			{
				tracksToDelete = GetCommonTrack(currentSwitch, newSwitch);
			}
			else
			{
				throw new InvalidOperationException("This code should not happen.");
			}

			for (int i = 0; i < tracksToDelete.Length; i++)
			{
				GameBoard.RemoveTrack(tracksToDelete[i].BoardTrack);
			}

			// Only the semaphores inserted above are removed here; semaphores that were already on
			// the end cells stay.
			if (currentCellIsTrack)
			{
				RemoveSemaphore(currentCell);
			}
			if (newCellIsTrack)
			{
				RemoveSemaphore(newCell);
			}

			if (currentSwitch != null)
			{
				RemoveSwitch(currentCell, currentSwitch.BoardSwitch);
			}
			if (newSwitch != null)
			{
				RemoveSwitch(newCell, newSwitch.BoardSwitch);
			}
			
			
			FinishBulldoze();
		}

		/// <summary>
		/// A trivial switch is removed and its first and last tracks are joined again at its point.
		/// An incomplete switch is dissolved: each of its tracks is shortened to end at the
		/// adjacent cell when that cell is plain track, or deleted otherwise. A switch that is
		/// neither is left as it is.
		/// </summary>
		private void RemoveSwitch(GridCell gridCell, BoardSwitch boardSwitch)
		{
			if (boardSwitch.Switch.Trivial)
			{
				Track trackBefore = (Track) boardSwitch.Switch.Connections.First();
				Track trackAfter = (Track) boardSwitch.Switch.Connections.Last();
				GameBoard.RemoveSwitch(boardSwitch);
				GameBoard.JoinTracks(trackBefore.BoardTrack, trackAfter.BoardTrack, boardSwitch.Point);
			} else if (boardSwitch.Switch.Incomplete)
			{
				List<BoardTrack> tracksToDelete = new List<BoardTrack>();
				foreach (Connection node in boardSwitch.Switch.Connections)
				{
					Track track = (Track) node;
					List<Vector2> newPoints = new List<Vector2>();
					Vector2 pointToCheck;
					bool isForwardDirection;
					// A track whose first point is the switch leads away through its second point,
					// otherwise through its second-to-last point; the direction toward that point
					// gives the adjacent cell.
					if (track.BoardTrack.GridTrackPoints.IndexOf(boardSwitch.Point) == 0)
					{
						pointToCheck = track.BoardTrack.GridTrackPoints[1];
						isForwardDirection = true;
					}
					else
					{
						pointToCheck = track.BoardTrack.GridTrackPoints[^2];
						isForwardDirection = false;
					}

					GridDirection direction = GetDirectionFromPoints(boardSwitch.Point, pointToCheck);
					GridCell neighbourCell = gridCell.Move(direction);
					if (neighbourCell.IsPureTrack())
					{
						if (isForwardDirection)
						{
							newPoints.Add(neighbourCell.GetPoint());	
							// The switch point is replaced by the adjacent cell's point at the
							// matching end, so the track now stops one cell short of the switch.
							newPoints.AddRange(track.BoardTrack.GridTrackPoints.GetRange(1, track.BoardTrack.GridTrackPoints.Count - 1));
						}
						else
						{
							newPoints.AddRange(track.BoardTrack.GridTrackPoints.GetRange(0, track.BoardTrack.GridTrackPoints.Count - 1));
							newPoints.Add(neighbourCell.GetPoint());
						}
						
						// The track is taken out of the repository before its points change and
						// added back afterwards.
						GameController.NodeRepository.RemoveNode(track);
						track.BoardTrack.InitTrack(newPoints);
						track.BoardTrack.Refresh();
						GameController.NodeRepository.AddNode(track);
					}
					else
					{
						tracksToDelete.Add(track.BoardTrack);
					}
					
					// The adjacent cell stops pointing at the switch cell whether its track was
					// kept or deleted.
					neighbourCell.RemoveConnection(GridCell.ConnectionType.Track, direction.Opposite());
				}

				List<Switch> toDeleteSwitches = new List<Switch>();
				tracksToDelete.ForEach(boardTrack =>
				{
					// End points are copied before RemoveTrack, and the switches found there are
					// checked after it, so their Incomplete or Trivial state already reflects the
					// deleted track.
					Point[] endPoints = new Point[boardTrack.Track.EndPoints.Length];
					boardTrack.Track.EndPoints.CopyTo(endPoints, 0);
					GameBoard.RemoveTrack(boardTrack);

					endPoints.ForEach(point =>
					{
						if (point is Switch switchToDelete && switchToDelete.BoardSwitch != boardSwitch)
						{
							if (switchToDelete.Incomplete || switchToDelete.Trivial)
							{
								toDeleteSwitches.Add(switchToDelete);
							}
						}
					});
				});
				GameBoard.RemoveSwitch(boardSwitch);
				gridCell.RemoveConnections(GridCell.ConnectionType.Track);
				// Switches left incomplete or trivial by the deleted tracks are dissolved the same
				// way, so the removal can cascade along the network.
				toDeleteSwitches.ForEach(sw =>
				{
					if (sw.BoardSwitch != boardSwitch)
					{
						RemoveSwitch(GetGridCell(sw.BoardSwitch.Point), sw.BoardSwitch);
					}
				});
			}
		}

		/// <summary>
		/// For two semaphores, the track between them is the first connection of the first one when
		/// it is also the last connection of the second; otherwise the first semaphore's last
		/// connection is taken.
		/// </summary>
		private static Track[] GetCommonTrack(Point semaphore, Point semaphore2)
		{
			Track track;
			if (semaphore.Connections.First() != null && semaphore.Connections.First() == semaphore2.Connections.Last())
			{
				track = semaphore.Connections.First() as Track;
			}
			else
			{
				track = semaphore.Connections.Last() as Track;
			}
			
			return new[] {track};
		}
		
		/// <summary>
		/// The semaphore connection that the switch also holds is the track between them; if the
		/// switch holds neither, the nodes are not neighbours and this throws.
		/// </summary>
		private static Track[] GetCommonTrack(Point semaphore, Switch swtch)
		{
			Track track;
			if (swtch.HasConnection(semaphore.Connections.First()))
			{
				track = semaphore.Connections.First() as Track;
			} else if (swtch.HasConnection(semaphore.Connections.Last()))
			{
				track = semaphore.Connections.Last() as Track;
			}
			else
			{
				throw new InvalidOperationException("Given nodes are not connected.");
			}
			
			return new[] {track};
		}
		
		/// <summary>
		/// Two switches can share more than one track, such as two parallel tracks between the same
		/// pair, so every shared connection is returned.
		/// </summary>
		private static Track[] GetCommonTrack(Switch swtch1, Switch swtch2)
		{
			return swtch1.Connections.Where(swtch2.HasConnection).Select(node => node as Track).ToArray();
		}
		
		/// <summary>
		/// Scans the ray from the current origin in dir, one cell per step, the cost growing by 2
		/// half-connections a step. A cell is offered when a new track can arrive there from the
		/// opposite side and the cost is affordable, and it is labelled with its price. Example:
		/// the third cell along costs 6 units and is labelled 6 × TrackBuyUnitPrice.
		/// </summary>
		private IEnumerable<GridCell> FindBuildDestinations(GridDirection dir)
		{
			int row = currentlyBuiltTrack.Origin.Row + dir.Row;
			int col = currentlyBuiltTrack.Origin.Column + dir.Column;
			List<GridCell> res = new List<GridCell>();
			int traveledLength = 0;
			while (true)
			{
				// Out of grid
				if (row < 0 || col < 0 || row >= cells.Length || col >= cells[row].Length)
				{
					break;
				}

				GridCell destination = cells[row][col];
				traveledLength += 2;
				if (CanBuildNewTrackTo(destination, dir.Opposite()) && CurrencyWallet.CanBuyTracks(traveledLength))
				{
					res.Add(destination);
					destination.SetText(string.Format("{0:n0}", traveledLength * CryptoCurrencyWallet.TrackBuyUnitPrice));
				}
				// The scan stops where a new track must end or at the first unaffordable length,
				// since longer segments would cost more.
				if (destination.NewTrackEndsHere() || !CurrencyWallet.CanBuyTracks(traveledLength)) {
					break;
				}

				col += dir.Column;
				row += dir.Row;
			}

			return res;
		}

		/// <summary>
		/// Out-of-range coordinates return voidCell instead of throwing.
		/// </summary>
		public GridCell GetGridCell(int row, int column)
		{
			if (row < 0 || row >= cells.Length)
			{
				return voidCell;
			}
			if (column < 0 || column >= cells[row].Length)
			{
				return voidCell;
			}
			return cells[row][column];
		}

		public int RowsCount()
		{
			return cells.Length;
		}

		public int ColumnsCount()
		{
			// Every row has the same length, so the first row gives the column count.
			return cells.Length == 0 ? 0 : cells[0].Length;
		}

		/// <summary>
		/// x is the column and y the row; both are truncated to int.
		/// </summary>
		public GridCell GetGridCell(Vector2 point)
		{
			return GetGridCell((int) point.y, (int) point.x);
		}

		/// <summary>
		/// Ends any track or bulldoze in progress before switching, so no half-finished action
		/// carries into the new mode; segments already laid are kept.
		/// </summary>
		public void SetTypeToBuild(TypeToBuild type)
		{
			if (typeToBuild == TypeToBuild.Track && currentlyBuiltTrack != null)
			{
				FinishTrack();
			} else if (typeToBuild == TypeToBuild.Bulldoze && bulldozeOrigin != null)
			{
				FinishBulldoze();
			}
			typeToBuild = type;
		}

		/// <summary>
		/// Only a track in progress is finished; a bulldoze selection is left open.
		/// </summary>
		public void FinishBuild()
		{
			if (currentlyBuiltTrack != null)
			{
				FinishTrack();
			}
		}

		/// <summary>
		/// Returns a copy, so callers cannot change the set.
		/// </summary>
		public List<GridCell> GetBuildDestinations()
		{
			return new List<GridCell>(destinations);
		}

		public void ShowNoMoneyText(GridCell gridCell)
		{
			ScrollText.ShowText(ScrollTextPrefab, "No money", gridCell.GetPoint(), false);
		}

		/// <summary>
		/// Thousands are grouped and no decimals are shown; callers pass a negative amount for a
		/// payment.
		/// </summary>
		public void ShowMinusMoney(GridCell gridCell, int amount)
		{
			ScrollText.ShowText(ScrollTextPrefab, string.Format("{0:n0}", amount), gridCell.GetPoint(), false);
		}

		/// <summary>
		/// Each highlighted cell is recorded as a destination, which is what the click handlers
		/// test.
		/// </summary>
		private void Highlight(GridCell gridCell)
		{
			destinations.Add(gridCell);
			gridCell.SetColor(GridColors.PossibleBuildColor);
		}

		/// <summary>
		/// Colours are reset before the set is emptied, since the set is the only record of which
		/// cells were highlighted.
		/// </summary>
		private void ClearDestinations()
		{
			destinations.ForEach(cell =>
			{
				cell.RefreshColor();
			});
			destinations.Clear();
		}
		
		/// <summary>
		/// Divides the difference by its horizontal size, or by its vertical size when there is no
		/// horizontal change, giving a unit step. Example: from (2,1) to (5,-2) the difference
		/// (3,-3) becomes (1,-1), row -1 and column +1. Equal points log a warning and give Zero.
		/// The array holds row first, then column.
		/// </summary>
		private static GridDirection GetDirectionFromPoints(Vector2 start, Vector2 end)
		{
			Vector2 result = end - start; 
			if (result.x > 0 || result.x < 0)
			{
				result /= Math.Abs(result.x);
			}
			else if (result.y > 0 || result.y < 0)
			{
				result /= Math.Abs(result.y);
			}
			else
			{
				Debug.LogWarning("Zero direction");
				return GridDirection.Zero;
			}

			int[] dir = {(int) result.y, (int) result.x};
			return new GridDirection(dir);
		}

		/// <summary>
		/// Serializable snapshot of the grid: its size and one saved record per cell.
		/// </summary>
		[Serializable]
		public class SavedGameGrid
		{
			private readonly int rows;
			private readonly int columns;
			private readonly HashSet<GridCell.SavedGridCell> cells;
			
			public SavedGameGrid(GameGrid gameGrid)
			{
				cells = new HashSet<GridCell.SavedGridCell>();
				rows = gameGrid.cells.Length;
				foreach (GridCell[] arr in gameGrid.cells)
				{
					// All rows have the same length, so the value from the last row is the column
					// count.
					columns = arr.Length;
					foreach (GridCell cell in arr)
					{
						cells.Add(new GridCell.SavedGridCell(cell));
					}
				}
			}

			/// <summary>
			/// Rebuilds the array and instantiates a cell per saved record; each cell goes to the
			/// Row and Column its record restored, so the unordered set needs no particular order.
			/// </summary>
			public void Load(GameGrid gameGrid)
			{
				gameGrid.cells = new GridCell[rows][];
				for (int i = 0; i < rows; i++)
				{
					gameGrid.cells[i] = new GridCell[columns];
				}

				cells.ForEach(savedCell =>
				{
					GridCell cell = Object.Instantiate(gameGrid.GridCellPrefab, gameGrid.transform);
					savedCell.Load(cell, gameGrid);
					gameGrid.cells[cell.Row][cell.Column] = cell;
				});
			}
		}

		/// <summary>
		/// The track being laid: its tip cell (Origin), the direction of the last segment (Zero
		/// before the first), and the bendpoint polyline drawn by NewBoardTrack.
		/// </summary>
		private class NewTrack
		{
			public GridDirection Direction;
			public readonly List<Vector2> Bendpoints = new List<Vector2>();
			
			public NewTrack(GridCell origin, BoardTrack newBoardTrack)
			{
				Origin = origin;
				NewBoardTrack = newBoardTrack;
				Vector2 originalPoint = new Vector2(origin.Column, origin.Row);
				AddPoint(originalPoint);
				Direction = GridDirection.Zero;
			}
			
			public GridCell Origin { get; private set; }
			public BoardTrack NewBoardTrack { get; set; }

			private void RefreshBoardTrack()
			{
				NewBoardTrack.InitTrack(Bendpoints);
				NewBoardTrack.Refresh();
			}

			public void ContinueTrack(GridCell cell, GridDirection direction)
			{
				// The tip moves to the reached cell, which becomes a bendpoint unless AddPoint
				// merges it into a straight run.
				Origin = cell;
				Direction = direction;
				AddPoint(cell.GetPoint());
			}

			public void FinishTrack(Vector2 point)
			{
				AddPoint(point);
			}
			
			/// <summary>
			/// A point in line with the last two bendpoints replaces the last one instead of being
			/// appended, so straight runs keep only their ends. Example: bendpoints (0,0),(2,0) and
			/// new point (4,0): both directions from (4,0) are (-1,0), so the list becomes
			/// (0,0),(4,0). The board track is redrawn after every point.
			/// </summary>
			private void AddPoint(Vector2 point)
			{
				if (Bendpoints.Count > 1)
				{
					Vector2 first = (Bendpoints.Last() - point).normalized;
					Vector2 second = (Bendpoints[^2] - point).normalized;
					if (first == second)
					{
						Debug.Log("Omitting last point: " + Bendpoints.Last());
						Bendpoints[^1] = point;
					}
					else
					{
						Bendpoints.Add(point);
					}
				}
				else
				{
					Bendpoints.Add(point);
				}
				RefreshBoardTrack();

			}
		}
	}
}
