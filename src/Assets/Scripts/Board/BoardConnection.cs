/*
 * Base class for board views of connections. It holds the visual state and works out the display
 * color from the connection's allocation state and the visual state. Its state-changing methods
 * each set State and then call the subclass's Refresh. Subclasses supply the Connection, labels,
 * bounds and drawing. The static Overlay helper cuts a stretch of a polyline by distance.
 */
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Game.Board
{
    public abstract class BoardConnection : Pool.PooledObject, Highlightable, IPointerEnterHandler, IPointerExitHandler
    {
        public VisualState State { get; private set; }
        protected string onHoverLabel;
        protected string standardLabel;

        protected abstract Connection Connection { get; }
        
        Color[] speedColors;
        private Colors colors;

        /// <summary>
        /// Setting this rebuilds the four-entry speed color table, so it must be assigned, as
        /// subclasses do in Awake, before ColorBySpeed is read.
        /// </summary>
        protected Colors Colors
        {
            get => colors;
            set
            {
                colors = value;
                speedColors = new[]
                {
                    Colors.Speed0Color,
                    Colors.Speed1Color,
                    colors.Speed2Color,
                    colors.Speed3Color
                };
            }
        }

        /// <summary>
        /// MaxSpeedIdx indexes a four-entry table, so it must be between 0 and 3.
        /// </summary>
        private Color ColorBySpeed => speedColors[Connection.MaxSpeedIdx];

        /// <summary>
        /// Works in three steps. Allocation state sets the base color, the visual state may
        /// override it, and finally an inactive connection shows NonActiveColor. The last step is
        /// skipped when the visual state has already chosen a color for inactive pieces:
        /// PossibleToBuy on an inactive piece, HighlightedForBuy or Hidden. For example, an
        /// inactive piece in PossibleRouteDestination still ends up with NonActiveColor.
        /// </summary>
        public Color CurrentColor
        {
            get
            {
                Color color = Colors.DefaultColor;
                bool checkIfActionPossible = true;

                //PRIORITIES FOR COLORS
                switch (Connection.AllocationState)
                {
                    case Node.State.Allocated:
                        color = Colors.AllocatedColor;
                        break;
                    
                    case Node.State.Free:
                        color = Colors.DefaultColor;
                        break;
                    
                    case Node.State.Occupied:
                        color = Colors.OccupiedColor;
                        break;
                    
                    case Node.State.Shunting:
                        color = Colors.ShuntingColor;
                        break;
                }
                
                switch (State)
                {
                    case VisualState.PossibleToBuy:
                        if (!Connection.Active)
                        {
                            checkIfActionPossible = false;
                            color = Colors.PossibleBuildColor;
                        }
                        break;
                    
                    case VisualState.BySpeed:
                    case VisualState.HighlightedBySpeed:
                        color = ColorBySpeed;
                        break;

                    case VisualState.PossibleRouteDestination:
                        color = Colors.PossibleColor;
                        break;
                    
                    case VisualState.HighlightedForRouteDestination:
                        color = Colors.HighlightedColor;
                        break;
                    
                    case VisualState.HighlightedForBuy:
                        color = Colors.HighlightedColor;
                        checkIfActionPossible = false;
                        break;
                    
                    case VisualState.Hidden:
                        color = Colors.NonActiveColor;
                        checkIfActionPossible = false;
                        break;
                }

                if (checkIfActionPossible && !Connection.Active)
                {
                    return Colors.NonActiveColor;
                }

                return color;
            }
        }

        public void Hide()
        {
            HideLabel();
			State = VisualState.Hidden;
			Refresh();
        }

		public void PossibleToBuy()
        {
            State = VisualState.PossibleToBuy;
            Refresh();
        }

		/// <summary>
		/// Does nothing if the piece is already a possible or highlighted route destination, so an
		/// existing highlight is not reset.
		/// </summary>
		public void PossibleToRoute()
        {
            if (State == VisualState.HighlightedForRouteDestination || State == VisualState.PossibleRouteDestination)
            {
                return;
            }
            
			State = VisualState.PossibleRouteDestination;
			Refresh();
        }

        public void HighlightForRoute()
        {
            State = VisualState.HighlightedForRouteDestination;
            Refresh();
        }

        public void HighlightBySpeed()
        {
            State = VisualState.HighlightedBySpeed;
            Refresh();
        }

        public void HighlightForBuild()
        {
            State = VisualState.HighlightedForBuy;
            Refresh();
        }

        public void Deselect()
        {
            HideLabel();
            State = VisualState.Normal;
            Refresh();
        }

        public abstract Vector3 GetPosition();

        public void Select()
        {
        }

        public abstract void Clear();
        public abstract Bounds GetBounds();
        
        public bool IsHighlighted()
        {
            return State == VisualState.HighlightedForRouteDestination;
        }

        public void SetName(string nodeName)
        {
            name = nodeName;
        }
        
        public void PaintBySpeed()
        {
            State = VisualState.BySpeed;
            Refresh();
        }
        
        public void DisplayBuyingPossible(string standardLabel, string onHoverLabel)
        {
            ShowLabel();
            SetLabel(standardLabel, onHoverLabel);
            PossibleToBuy();
        }

        public void DisplayPossibleUpgrade(string standardLabel, string onHoverLabel)
        {
            ShowLabel();
            SetLabel(standardLabel, onHoverLabel);
            PaintBySpeed();
        }
        
        /// <summary>
        /// Creates new vectors based on the offset and length of the connection to the board.
        /// </summary>
        /// <param name="points">Original positions in world space</param>
        /// <param name="offset">Offset that will be applied before the vectors are created</param>
        /// <param name="length">Length of the vector after the offset has been applied</param>
        /// <returns>List of vectors combined of the new computed positions</returns>
        public static List<Vector3> Overlay(List<Vector3> points, float offset, float length)
        {
            // in world space
            float leftOverOffset = offset;
            float leftOverLength = length;

            // A null list gives null, not an empty list.
            if (points == null)
            {
                return null;
            }

            List<Vector3> overlay = new List<Vector3>();

            bool anyOverlaySet = false;
            // The first loop phase uses up the offset to find the start point; after that,
            // segments use up the length. For example, points at x = 0, 10, 20 with offset 3 and
            // length 10: the start is x = 3, leaving 7 of the first segment; x = 10 is added,
            // leaving length 3; the second segment then ends at x = 13. The result is 3, 10, 13.
            // An offset longer than the whole line gives an empty list.
            for (int i = 1; i < points.Count; i++)
            {
                Vector3 point1 = points[i - 1];
                Vector3 point2 = points[i];

                float distance = (point2 - point1).magnitude;

                if (!anyOverlaySet)
                {
                    // An offset that ends exactly on a vertex starts the overlay there, and length
                    // is counted from the next segment.
                    if (leftOverOffset == distance)
                    {
                        overlay.Add(point2);
                        anyOverlaySet = true;
                        continue;
                    }

                    if (leftOverOffset < distance)
                    {
                        Vector3 newPoint = Vector3.MoveTowards(point1, point2, leftOverOffset);
                        overlay.Add(newPoint);
                        anyOverlaySet = true;
                        point1 = newPoint;
                        distance = (point2 - point1).magnitude;
                    }

                    leftOverOffset -= distance;
                }

                if (anyOverlaySet)
                {
                    if (leftOverLength == distance)
                    {
                        overlay.Add(point2);
                        break;
                    }
                    if (leftOverLength < distance)
                    {
                        Vector3 newPoint = Vector3.MoveTowards(point1, point2, leftOverLength);
                        overlay.Add(newPoint);
                        break;
                    }

                    overlay.Add(point2);
                    leftOverLength -= distance;
                }
            }

            // Every resulting point is raised by TrainMetrics.Elevator.
            overlay = overlay.Select(vector3 => vector3 + TrainMetrics.Elevator)
                .ToList();

            return overlay;
        }

        public abstract void Refresh();

        public abstract void ShowLabel();

        public abstract void HideLabel();

        public abstract void SetLabel(string standardLabel);

        public abstract void SetLabel(string standardLabel, string onHoverLabel);

        public abstract void OnPointerEnter(PointerEventData eventData);

        public abstract void OnPointerExit(PointerEventData eventData);
    }
}
