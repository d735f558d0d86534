/*
 * Draws an auto block's blocks as colored line segments and sizes the box collider to match. Awake
 * creates the mesh and builder and looks up the collider, so Triangulate depends on Awake having
 * run.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Game.Board
{
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public class AutoBlockMesh : MonoBehaviour
    {
        private Mesh mesh;
        private PolylineMeshBuilder meshBuilder;
        private BoxCollider customCollider;

        void Awake()
        {
            GetComponent<MeshFilter>().mesh = mesh = new Mesh();
            customCollider = gameObject.GetComponent<BoxCollider>();
            meshBuilder = new PolylineMeshBuilder(mesh, 8f);
            mesh.name = "AutoBlock Mesh";
        }

        public void Triangulate(BoardAutoBlock boardAutoBlock)
        {
            Vector3 blockSpace = new Vector3(40, 0, 0);
            // Leaves 40-unit gaps before, between and after the blocks. For example, a length of
            // 500 with 3 blocks gives (500 − 4·40) / 3 ≈ 113.3 per block.
            float blockLength = (boardAutoBlock.LengthVector.x - (40 * (boardAutoBlock.AutoBlock.BlocksCount+1))) / boardAutoBlock.AutoBlock.BlocksCount;
            Vector3 blockVector = new Vector3(blockLength, 0, 0);

            meshBuilder.Clear();
            
            Vector3 point1 = blockSpace;
            Vector3 point2 = point1 + blockVector;
            
            // Each block is a two-point segment colored by BlockColor, and the next block starts
            // 40 units past the end of the previous one.
            for (int i = 0; i < boardAutoBlock.AutoBlock.BlocksCount; i++)
            {
                meshBuilder.AddSegment(new List<Vector3>{point1, point2}, boardAutoBlock.BlockColor(i, boardAutoBlock));
                point1 = point2 + blockSpace;
                point2 = point1 + blockVector;
            }

            meshBuilder.Finish();
            
            Renderer mr = GetComponent<Renderer>();
            Vector3 colliderSize = mr.bounds.size;
            // Renderer bounds are used in world space and padded by 80 in z, while the center is
            // set locally at the midpoint of LengthVector.
            colliderSize.z += 80;
            customCollider.center = Vector3.Lerp(Vector3.zero, boardAutoBlock.LengthVector, 0.5f);
            customCollider.size = colliderSize;
        }
    }
}
