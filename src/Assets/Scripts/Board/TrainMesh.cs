/*
 * Builds a train's mesh from its track overlays, colors it per car, and makes it a trigger
 * collider used to detect crashes between trains. Awake creates the mesh and collider and finds
 * the parent BoardTrain. Triangulate then rebuilds the geometry on each call. When two train
 * meshes overlap, OnTriggerEnter ends the game only if the trains share an occupied node that is
 * not in the shunting state.
 */
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using Game.Train;
using UnityEngine;

namespace Game.Board
{
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public class TrainMesh : MonoBehaviour
    {
        private Mesh mesh;
        private MeshCollider meshCollider;
        private PolylineMeshBuilder meshBuilder;
        private Colors colors;
        
        private BoardTrain boardTrain;
        
        void Awake()
        {
            colors = GameController.Current.Colors;
            GetComponent<MeshFilter>().mesh = mesh = new Mesh();
            meshCollider = gameObject.AddComponent<MeshCollider>();
            meshBuilder = new PolylineMeshBuilder(mesh, TrainMetrics.TrainHeight);
            mesh.name = "Train Mesh";

            boardTrain = GetComponentInParent<BoardTrain>();
        }
        
        /// <summary>
        /// Discards old geometry and adds one segment per overlay, colored by car type. Highlight
        /// takes precedence over the shunting tint. Returns the rebuilt mesh's bounds.
        /// </summary>
        public Bounds Triangulate(List<BoardTrain.TrackOverlay> trackOverlays, bool highlight) {
            meshBuilder.Clear();
            for (var i = 0; i < trackOverlays.Count; i++)
            {
                var prototype = trackOverlays[i].Prototype;

                Color color;

                if (prototype is Locomotive)
                {
                    color = colors.LocomotiveColor;
                }
                else if (prototype is PassengerCar)
                {
                    color = colors.PassangerCarColor;
                }
                else
                {
                    color = colors.CargoCarColor;
                }

                if (highlight)
                {
                    // A factor of 0.6 gives 60% highlight color and 40% car color.
                    color = Color.Lerp(color, colors.HighlightedColor, 0.6f);
                } else if (boardTrain.Train.OperationMode == OperationMode.Shunting)
                {
                    color = Color.Lerp(color, colors.ShuntingColor, 0.4f);
                }

                meshBuilder.AddSegment(trackOverlays[i].Overlay, color);
            }

            meshBuilder.Finish();
            // Reassigned after Finish so the collider uses the rebuilt geometry.
            meshCollider.sharedMesh = mesh;

            //we set for dynamic colliders
            meshCollider.convex = true;
            // Unity lets a MeshCollider be a trigger only when it is convex, so the previous line
            // must stay.
            meshCollider.isTrigger = true;

            return mesh.bounds;
        }
        
        private void OnTriggerEnter(Collider other) {
            var otherTrainMesh = other.GetComponent<TrainMesh>();
            if (otherTrainMesh == null)
            {
                return;
            }

            // Yields null when the trains occupy no common node.
            var sharedNode = otherTrainMesh.boardTrain.Train.OccupiedNodes.Intersect(boardTrain.Train.OccupiedNodes).FirstOrDefault();
            if (sharedNode == null ||  
                sharedNode.AllocationState == Node.State.Shunting)
            {
                //coliders in the shunting mode are created purely for GUI aesethethics and not for prior planning of the allocation according to metres
                return;
            }

            // This train's reporting number is passed first, the other train's second.
            GameController.Current.TrainCrashGameOver(boardTrain.Train.Schedule.ReportingNumber, otherTrainMesh.boardTrain.Train.Schedule.ReportingNumber);
        }
    }
}
