/*
 * Draws one small coloured square per marker in a single dynamic mesh on an object kept across
 * scene loads. The constructor sets up that object and a vertex-coloured material that draws over
 * the terrain. Rebuild replaces the whole mesh from the given markers on each call, and SetVisible
 * shows or hides it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LevelEasily
{
    /// <summary>
    /// Small squares marking where a vertex will land, drawn along the heightmap under the ring.
    /// </summary>
    internal sealed class GaugeMesh
    {
        private const float HalfSize = 0.15f;   // metres
        private const float Lift = 0.05f;       // off the vertex

        /// <summary>
        /// Kept across scene loads by the constructor and inactive until SetVisible(true).
        /// </summary>
        private readonly GameObject root = new GameObject("LevelEasilyPreview");
        private readonly Mesh mesh = new Mesh();
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<Color> colours = new List<Color>();
        private readonly List<int> indices = new List<int>();

        public GaugeMesh()
        {
            UnityEngine.Object.DontDestroyOnLoad(root);
            // Marked dynamic because Rebuild rewrites it on each call.
            mesh.MarkDynamic();
            root.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = root.AddComponent<MeshRenderer>();

            var material = new Material(Shader.Find("Hidden/Internal-Colored"));
            // ZTest Always with no depth writes draws the squares even where terrain would hide
            // them, and culling off shows them from above and below.
            material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            material.SetInt("_ZWrite", 0);
            material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            renderer.sharedMaterial = material;
            root.SetActive(false);
        }

        public void SetVisible(bool visible) => root.SetActive(visible);

        public void Rebuild(IEnumerable<(Vector3 Point, Color Colour)> markers)
        {
            vertices.Clear();
            colours.Clear();
            indices.Clear();
            foreach (var (point, colour) in markers)
            {
                // Each square is 0.3 m across and sits 0.05 m above the point. Its four corners go
                // in order so they form one quad with sequential indices.
                Vector3 centre = point + Vector3.up * Lift;
                indices.Add(vertices.Count); vertices.Add(centre + new Vector3(-HalfSize, 0f, -HalfSize));
                indices.Add(vertices.Count); vertices.Add(centre + new Vector3(-HalfSize, 0f, HalfSize));
                indices.Add(vertices.Count); vertices.Add(centre + new Vector3(HalfSize, 0f, HalfSize));
                indices.Add(vertices.Count); vertices.Add(centre + new Vector3(HalfSize, 0f, -HalfSize));
                for (int k = 0; k < 4; k++)
                {
                    colours.Add(colour);
                }
            }

            // Clearing first keeps old indices from pointing past a shorter new vertex list.
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetColors(colours);
            mesh.SetIndices(indices, MeshTopology.Quads, 0);
            // Bounds are recomputed so culling matches the new squares.
            mesh.RecalculateBounds();
        }
    }
}
