/*
 * Moves the board camera to show either the whole board or a chosen set of nodes. It also switches
 * the physics raycaster's event mask between no layers and all layers. Both framing methods build
 * one bounds box, starting from the first item and enlarging it with each one after.
 */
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
            Renderer[] renderers = GameBoard.GetComponentsInChildren<Renderer>();
            foreach (var childRenderer in renderers)
            {
                // Starting from the first renderer's bounds keeps the default box at the origin
                // out of the union. With no renderers, the default box is used.
                if (!first)
                {
                    totalBounds = childRenderer.bounds;
                    first = true;
                }
                else
                {
                    totalBounds.Encapsulate(childRenderer.bounds);
                }
            }

            // Zooming runs only when a main camera exists.
            if (Camera.main != null)
            {
                BoardCamera.ZoomToDisplayWhole(3532);
                BoardCamera.ZoomToBound(totalBounds);
            }
        }

        public void FocusCameraToObjects(List<Node> nodes)
        {
            Bounds totalBounds = new Bounds();
            bool first = false;
            foreach (var node in nodes)
            {
                if (node.GetBoardNode() == null)
                {
                    continue;
                }

                if (!first)
                {
                    totalBounds = node.GetBoardNode().GetBounds();
                    first = true;
                }
                else
                {
                    totalBounds.Encapsulate(node.GetBoardNode().GetBounds());
                }
            }

            // If no node had a board object, the camera is left where it is.
            if (first)
            {
                BoardCamera.ZoomToBound(totalBounds);
            }
        }

        public void SetRaycastForGrid()
        {
            // A mask of 0 makes the raycaster hit no layers, so 3D objects get no pointer events.
            // ResetRaycast's ~0 turns all layers back on.
            PhysicsRaycaster.eventMask = 0;
        }

        public void ResetRaycast()
        {
            PhysicsRaycaster.eventMask = ~0;
        }
    }
}
