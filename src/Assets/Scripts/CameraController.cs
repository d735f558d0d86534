using System.Collections.Generic;
using Game.Board;
using Game.Railroad;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Game
{
    public class CameraController : MonoBehaviour
    {
        public BoardCamera BoardCamera;
        public GameBoard GameBoard;
        public PhysicsRaycaster PhysicsRaycaster;

        public void ResetCamera()
        {
            Bounds totalBounds = new Bounds();
            bool first = false;
            Renderer[] ns = GameBoard.GetComponentsInChildren<Renderer>();
            foreach (var n in ns)
            {
                if (!first)
                {
                    totalBounds = n.bounds;
                    first = true;
                }
                else
                {
                    totalBounds.Encapsulate(n.bounds);
                }
            }

            if (Camera.main != null)
            {
                BoardCamera.ZoomToDisplayWhole(3532);
                BoardCamera.ZoomToBound(totalBounds);
            }
        }

        public void FocusCameraToObjects(List<Node> objs)
        {
            Bounds totalBounds = new Bounds();
            bool first = false;
            foreach (var t in objs)
            {
                if (t.GetBoardNode() == null)
                {
                    continue;
                }

                if (!first)
                {
                    totalBounds = t.GetBoardNode().GetBounds();
                    first = true;
                }
                else
                {
                    totalBounds.Encapsulate(t.GetBoardNode().GetBounds());
                }
            }

            if (first)
            {
                BoardCamera.ZoomToBound(totalBounds);
            }
        }

        public void SetRaycastForGrid()
        {
            PhysicsRaycaster.eventMask = 0;
        }

        public void ResetRaycast()
        {
            PhysicsRaycaster.eventMask = ~0;
        }
    }
}
