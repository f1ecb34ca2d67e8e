/*
 * Builds a cyan line mesh that outlines each passage's opening and adds a short arrow along its
 * normal. The mesh hangs under the given parent, and the mesh and material it creates are freed
 * when the component is destroyed. Points are written in passage-local space (x across the
 * opening, y up, z through it). They are then rotated by the passage's quarter turn and offset by
 * its Center.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ElbeTec.Dreams
{
    /// <summary>Client-only local Scene geometry for <see cref="DreamDebug.PassagesVisible"/>.</summary>
    internal sealed class DreamPassageDebug : MonoBehaviour
    {
        private Mesh mesh;
        private Material material;

        internal static DreamPassageDebug Create(Transform parent, IEnumerable<DreamPassage> passages)
        {
            var root = new GameObject("Dream passage diagnostic planes");
            root.transform.SetParent(parent, false);
            DreamPassageDebug debug = root.AddComponent<DreamPassageDebug>();
            var vertices = new List<Vector3>();
            var indices = new List<int>();
            // Each call appends two new vertices and their two indices, so no vertex is shared.
            // Four edges plus three arrow strokes give 14 vertices per passage.
            void Line(Vector3 a, Vector3 b) { indices.Add(vertices.Count); vertices.Add(a); indices.Add(vertices.Count); vertices.Add(b); }
            foreach (DreamPassage passage in passages)
            {
                Vector3 Point(float x, float y, float z) { return (Vector3)DreamFloorPlanner.Add(passage.Center, DreamFloorPlanner.Rotate(DreamFloorPlanner.P(x, y, z), passage.Turn)); }
                float halfW = passage.Width / 2f, halfH = passage.Height / 2f;
                Line(Point(-halfW, -halfH, 0), Point(halfW, -halfH, 0)); Line(Point(halfW, -halfH, 0), Point(halfW, halfH, 0)); Line(Point(halfW, halfH, 0), Point(-halfW, halfH, 0)); Line(Point(-halfW, halfH, 0), Point(-halfW, -halfH, 0));
                // The arrow runs from the opening's center one unit along local +z, the side
                // Side() reports as positive. Its two barbs end at z = 0.7.
                Line(Point(0, 0, 0), Point(0, 0, 1)); Line(Point(0, 0, 1), Point(.15f, 0, .7f)); Line(Point(0, 0, 1), Point(-.15f, 0, .7f));
            }
            debug.mesh = new Mesh { name = "Dream portal diagnostic lines" };
            debug.mesh.SetVertices(vertices);
            debug.mesh.SetIndices(indices.ToArray(), MeshTopology.Lines, 0);
            debug.mesh.RecalculateBounds();
            debug.material = new Material(Canvas.GetDefaultCanvasMaterial()) { color = Color.cyan, mainTexture = Texture2D.whiteTexture };
            // Sets the default UI shader's depth test to LessEqual, so nearer scene geometry can
            // hide the lines instead of the lines always drawing on top.
            debug.material.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            root.AddComponent<MeshFilter>().sharedMesh = debug.mesh;
            root.AddComponent<MeshRenderer>().sharedMaterial = debug.material;
            return debug;
        }

        /// <summary>
        /// The mesh and material are created per instance in Create rather than taken from shared
        /// assets, so they are destroyed here along with the component.
        /// </summary>
        private void OnDestroy()
        {
            if (mesh) Destroy(mesh);
            if (material) Destroy(material);
        }
    }
}
