/*
 * Shows an auto block on the board. Direction arrows and an info panel sit around the block's
 * midpoint. On each Refresh the arrows, train-count label and elevation are chosen from the visual
 * state and the block's allocation, and the segments are redrawn through AutoBlockMesh. Clicking
 * the label buys the block in buy states; otherwise it cycles through the trains in the block and
 * shows each in the detail panel. InitAutoBlock must run before Refresh or LengthVector, because
 * GridPoints is unset until then.
 */
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Game.Board
{
    public class BoardAutoBlock : BoardConnection
    {
        public AutoBlock AutoBlock;
        public AutoBlockMesh AutoBlockMesh;

        public SpriteRenderer DirectionArrow1;
        public SpriteRenderer DirectionArrow2;
        public GameObject InfoPanel;
        public TextMeshProUGUI InfoPanelText;

        public Vector2[] GridPoints { get; private set; }
        /// <summary>
        /// Measured from the object's current local position, so the y change made by SetElevation
        /// also affects this vector.
        /// </summary>
        public Vector3 LengthVector {
            get { return GameBoard.ScalePoint(GridPoints[1], 0) - transform.localPosition; }
        }
        
        protected override Connection Connection { get { return AutoBlock; } }

        private List<Vector3> trackPoints;
        /// <summary>
        /// The train shown by the last label click, so the next click can move on to the following
        /// train.
        /// </summary>
        private Train.Train lastSelectedTrain;

        public void InitAutoBlock(Vector2 gridStartPoint, Vector2 gridEndPoint)
        {
            GridPoints = new Vector2[2];
            GridPoints[0] = gridStartPoint;
            GridPoints[1] = gridEndPoint;

            // The start point becomes the object's origin. The arrows go 70 units to either side
            // of the midpoint, and the arrows and panel sit 45 units forward in z.
            transform.localPosition = GameBoard.ScalePoint(GridPoints[0], 0);
            Vector3 labelHalfPosition = Vector3.Lerp(Vector3.zero, LengthVector, 0.5f);

            DirectionArrow1.transform.localPosition = new Vector3(labelHalfPosition.x - 70, labelHalfPosition.y, labelHalfPosition.z + 45);
            DirectionArrow2.transform.localPosition = new Vector3(labelHalfPosition.x + 70, labelHalfPosition.y, labelHalfPosition.z + 45);
            InfoPanel.transform.localPosition = new Vector3(labelHalfPosition.x, labelHalfPosition.y, labelHalfPosition.z + 45);
        }

        private void Awake()
        {
            // Setting Colors also builds BoardConnection's speed color table, so
            // GameController.Current must already exist during Awake.
            Colors = GameController.Current.Colors;

            DirectionArrow1.gameObject.SetActive(false);
            DirectionArrow2.gameObject.SetActive(false);
            HideLabel();
        }

        public override void Refresh()
        {
            // In buy and speed states the arrows are hidden and the panel sits exactly at the
            // midpoint; in other states it is placed 45 units forward.
            if (State == VisualState.HighlightedForBuy || State == VisualState.PossibleToBuy || State == VisualState.BySpeed)
            {
                DirectionArrow1.gameObject.SetActive(false);
                DirectionArrow2.gameObject.SetActive(false);
                PositionLabel(0);
            }
            else
            {
                if (AutoBlock.Trains.Any())
                {
                    DirectionArrow1.gameObject.SetActive(true);
                    // Arrow direction comes from the first train only and is flipped when that
                    // train is not heading East.
                    DirectionArrow1.flipX = AutoBlock.Trains.First().Direction != RailroadDirection.East;

                    DirectionArrow2.gameObject.SetActive(true);
                    DirectionArrow2.flipX = AutoBlock.Trains.First().Direction != RailroadDirection.East;

                    ShowLabel();
                    SetLabel(AutoBlock.Trains.Count.ToString());
                }
                else
                {
                    DirectionArrow1.gameObject.SetActive(false);
                    DirectionArrow2.gameObject.SetActive(false);
                    HideLabel();
                }

                PositionLabel(45);
            }

            AutoBlockMesh.Triangulate(this);

            // Elevation follows a priority order: highlight or speed states raise the block most,
            // then possible states or allocated, occupied and shunting blocks, then inactive
            // blocks sink below the board; anything else sits at zero.
            if (State == VisualState.HighlightedForBuy || State == VisualState.HighlightedForRouteDestination || State == VisualState.BySpeed)
            {
                SetElevation(0.1f);
            }
            else if (State == VisualState.PossibleToBuy || State == VisualState.PossibleRouteDestination || AutoBlock.AllocationState == Node.State.Allocated || AutoBlock.AllocationState == Node.State.Occupied || AutoBlock.AllocationState == Node.State.Shunting)
            {
                SetElevation(0.05f);
            }
            else if (!AutoBlock.Active)
            {
                SetElevation(-0.1f);
            }
            else
            {
                SetElevation(0);
            }
        }

        private void PositionLabel(float zOffset)
        {
            Vector3 halfPositionLabel = Vector3.Lerp(Vector3.zero, LengthVector, 0.5f);

            // Skips the assignment when the panel is already at the target z.
            if (InfoPanel.transform.localPosition.z == halfPositionLabel.z + zOffset)
            {
                return;
            }
            
            InfoPanel.transform.localPosition = new Vector3(halfPositionLabel.x, halfPositionLabel.y, halfPositionLabel.z + zOffset);
        }

        private void SetElevation(float elevation)
        {
            // The world position is read, but it is written back as the local position with only y
            // replaced.
            Vector3 position = transform.position;
            position.y = elevation;
            transform.localPosition = position;
        }

        public Color BlockColor(int blockIndex, BoardAutoBlock boardAutoBlock)
        {
            // A block holding a train is drawn as occupied. Otherwise the connection's color is
            // used, but occupied is swapped for allocated, so only blocks that actually hold a
            // train look occupied.
            if (boardAutoBlock.AutoBlock.TrainInBlock[blockIndex] != null)
            {
                return Colors.OccupiedColor;
            }

            return CurrentColor == Colors.OccupiedColor ? Colors.AllocatedColor : CurrentColor;
        }

        public override Vector3 GetPosition()
        {
            return Vector3.Lerp(transform.position, transform.position + LengthVector, 0.5f);
        }

        private void OnMouseEnter()
        {
            switch (State)
            {
                // Route highlighting on hover applies only to active blocks.
                case VisualState.PossibleRouteDestination when AutoBlock.Active:
                    HighlightForRoute();
                    break;
                
                case VisualState.PossibleToBuy:
                    HighlightForBuild();
                    break;
            }
        }

        private void OnMouseExit()
        {
            switch (State)
            {
                case VisualState.HighlightedForRouteDestination:
                    PossibleToRoute();
                    Refresh();
                    break;
                
                case VisualState.HighlightedForBuy:
                    PossibleToBuy();
                    break;
            }
        }

        public override void Clear()
        {
            // The AutoBlock component is destroyed before this view goes back to the pool.
            Destroy(AutoBlock);
            ReturnToPool();
        }

        public override Bounds GetBounds()
        {
            return AutoBlockMesh.GetComponent<Renderer>().bounds;
        }

        [UsedImplicitly]
        public void LabelClicked()
        {
            switch (State)
            {
                case VisualState.BySpeed:
                case VisualState.PossibleToBuy:
                    GameController.Current.BuyController.BuyNode(AutoBlock, true);
                    break;
                
                default:
                    Train.Train trainToDisplay = null;
                    Train.Train firstTrain = null;
                    // Walks the sensors in enumeration order and skips empty ones. It remembers
                    // the first train, marks the last selected train when it is met, and takes the
                    // train after it. For example, with trains A, B, C: if B was last, C is shown;
                    // if C was last, the loop ends on C and falls back to A. On the first click,
                    // lastSelectedTrain is null, so A is taken at once.
                    foreach(KeyValuePair<int, Train.Train> trainSensor in AutoBlock.TrainInBlock)
                    {
                        if (trainSensor.Value == null)
                        {
                            continue;
                        }

                        if (firstTrain == null)
                        {
                            firstTrain = trainSensor.Value;
                        }

                        if (trainSensor.Value == lastSelectedTrain)
                        {
                            trainToDisplay = trainSensor.Value;
                            continue;
                        }
                        
                        // the train after the last selected one
                        if (trainToDisplay == lastSelectedTrain)
                        {
                            trainToDisplay = trainSensor.Value;
                            break;
                        }
                    }

                    // after the last train in the block, start again with the first one
                    if (trainToDisplay == null || trainToDisplay == lastSelectedTrain)
                    {
                        // This also covers a last selected train that has left the block, since
                        // trainToDisplay then stays null.
                        trainToDisplay = firstTrain;
                    }

                    // An empty block shows nothing, and lastSelectedTrain keeps its value.
                    if (trainToDisplay == null)
                    {
                        return;
                    }

                    lastSelectedTrain = trainToDisplay;
                    GameController.Current.DetailPanel.ShowTrain(trainToDisplay);
                    break;
            }
        }

        public override void ShowLabel()
        {
            InfoPanel.gameObject.SetActive(true);
        }

        public override void HideLabel()
        {
            InfoPanel.gameObject.SetActive(false);
        }

        public override void SetLabel(string standardLabel)
        {
            SetLabel(standardLabel, null);
        }

        /// <summary>
        /// The hover label may be null; in that case pointer enter leaves the standard text in
        /// place.
        /// </summary>
        public override void SetLabel(string standardLabel, string onHoverLabel)
        {
            this.standardLabel = standardLabel;
            this.onHoverLabel = onHoverLabel;
            InfoPanelText.text = standardLabel;
        }

        public override void OnPointerEnter(PointerEventData eventData)
        {
            if (onHoverLabel == null) return;

            InfoPanelText.SetText(onHoverLabel);
        }

        public override void OnPointerExit(PointerEventData eventData)
        {
            InfoPanelText.SetText(standardLabel);
        }
    }
}
