/*
 * Turns polylines in the XZ plane into a flat strip mesh of fixed width and writes the result into
 * a Mesh that it is given. Clear, one or more AddSegment calls and then Finish batch several
 * polylines into one mesh. Triangulate runs those three steps for a single polyline. Each point
 * becomes two vertices offset along a miter direction, and each consecutive pair of points forms a
 * quad. GetBoxCollider is a separate helper that fits a trigger box between two points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Game.Board
{
    public class PolylineMeshBuilder
    {
        private Mesh managedMesh;
        private float width;

        private List<Vector3> vertices = new List<Vector3>();
        private List<int> triangles = new List<int>();
        private List<Color> colors = new List<Color>();

        public PolylineMeshBuilder(Mesh managedMesh, float width)
        {
            this.managedMesh = managedMesh;
            this.width = width;
        }

        public void Triangulate(List<Vector3> polyline, Color color)
        {
            Clear();
            AddSegment(polyline, color);
            Finish();
        }

        public void Clear()
        {
            vertices.Clear();
            triangles.Clear();
            colors.Clear();
        }

        public void AddSegment(List<Vector3> polyline, Color color)
        {
            if (polyline.Count < 2) return;
            // Drops consecutive duplicate points, which would give zero-length direction vectors.
            // After this the list may have fewer than 2 points, and then no quads are added.
            polyline = polyline.Where((v, i) => i == 0 || v != polyline[i - 1]).ToList();
            var transformedLines = new List<Vector3[]>();
            for (var k = 0; k < polyline.Count; k++)
            {
                var p = polyline[k];
                var toStart = k == 0 ? Vector3.zero : p - polyline[k - 1];
                var toEnd = k == polyline.Count - 1 ? Vector3.zero : p - polyline[k + 1];

                Vector3 miterDirection;
                // At either end, the offset is perpendicular to the single segment in XZ: (x, z)
                // becomes (-z, x). At an interior point, the sum of the unit vectors pointing back
                // along both neighbouring segments bisects the corner.
                if (toStart == Vector3.zero)
                    miterDirection = new Vector3(-toEnd.z, 0, toEnd.x);
                else if (toEnd == Vector3.zero)
                    miterDirection = new Vector3(-toStart.z, 0, toStart.x);
                else
                    miterDirection = Vector3.Normalize(toStart) + Vector3.Normalize(toEnd);
                // At a straight-through point the two unit vectors cancel out, so the
                // perpendicular is used instead.
                if (miterDirection == Vector3.zero) miterDirection = new Vector3(-toEnd.z, 0, toEnd.x);
                miterDirection = Vector3.Normalize(miterDirection);
                var angle = toStart == Vector3.zero ? Vector3.Angle(miterDirection, toEnd) : Vector3.Angle(toStart, miterDirection);
                // Dividing by sin(angle) keeps the strip width constant around corners. At an end
                // the angle is 90°, giving an offset of width/2. At a right-angle corner the miter
                // lies at 45°, giving width/2/sin45°, about 0.707·width.
                var multi = width/2/(float)Math.Sin(angle/180*Math.PI);
                var aLine = p + miterDirection*multi;
                var bLine = p + miterDirection*-multi;

                transformedLines.Add(new[] {aLine, bLine});
            }

            // Each quad spans the offset pair of one point and the offset pair of the next point.
            for (var i = 1; i < transformedLines.Count; i++)
                AddQuad(new List<Vector3>
                {
                    transformedLines[i - 1][0],
                    transformedLines[i - 1][1],
                    transformedLines[i][0],
                    transformedLines[i][1]
                }, color);
        }

        public void Finish()
        {
            // The mesh is emptied first so that new arrays of a different length are not checked
            // against the old triangle indices.
            managedMesh.Clear();
            managedMesh.vertices = vertices.ToArray();
            managedMesh.triangles = triangles.ToArray();
            managedMesh.colors = colors.ToArray();
            managedMesh.RecalculateNormals();
        }

        class ClockwiseComparer : IComparer<Vector3>
        {
            private readonly Vector3 pivot;

            public ClockwiseComparer(Vector3 pivot)
            {
                this.pivot = pivot;
            }

            public int Compare(Vector3 x, Vector3 y)
            {
                var a = x - pivot;
                var b = y - pivot;
                // Orders two points by the sign of the signed angle between them as seen from the
                // pivot around the down axis. This gives the winding order that AddQuad needs.
                return Math.Sign(Vector3.SignedAngle(a, b, Vector3.down));
            }
        }

        public static BoxCollider GetBoxCollider(Vector3 first, Vector3 next, GameObject gameObject)
        {
            var boxCollider = gameObject.AddComponent<BoxCollider>();
            gameObject.transform.position = Vector3.Lerp(first, next, .5f);
            // The box's X size is 96, its Y size is 0 and its Z size is the distance between the
            // points. LookRotation turns its Z axis along the segment.
            boxCollider.size = new Vector3(96.0f, 0.0f, Vector3.Distance(first, next));
            boxCollider.isTrigger = true;

            var relativePos = next - first;
            var rotation = Quaternion.LookRotation(relativePos);
            boxCollider.transform.rotation = rotation;
            return boxCollider;
        }

        private void AddQuad(List<Vector3> verticles, Color color)
        {
            // The first vertex is the pivot, and the other three are sorted by winding. This lets
            // the triangles (0,1,2) and (0,2,3) fan out without crossing.
            var center = verticles.First();
            var clockwiseComparer = new ClockwiseComparer(center);
            var sortedVerticles =
                verticles
                    .Skip(1)
                    .OrderBy(i => i, clockwiseComparer)
                    .ToList();
            AddQuad(center, sortedVerticles[0], sortedVerticles[1], sortedVerticles[2], color);
        }

        private void AddQuad(Vector3 v1, Vector3 v2, Vector3 v3, Vector3 v4, Color color)
        {
            // The base index is the current vertex count, so quads batched into one mesh refer to
            // their own vertices.
            var index = vertices.Count;
            vertices.Add(v1);
            vertices.Add(v2);
            vertices.Add(v3);
            vertices.Add(v4);
            triangles.Add(index);
            triangles.Add(index + 1);
            triangles.Add(index + 2);
            triangles.Add(index);
            triangles.Add(index + 2);
            triangles.Add(index + 3);

            colors.Add(color);
            colors.Add(color);
            colors.Add(color);
            colors.Add(color);
        }
    }
}
