using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LevelEasily
{
    /// <summary>
    /// Claims and writes the terrain compilers under a level, as the game's own terrain operations do. A vertex on the
    /// edge between two heightmaps belongs to both, and both are written, or a seam opens.
    /// </summary>
    internal static class TerrainWriter
    {
        /// <summary>The vertices a write of this plan changes: the selected ones.</summary>
        public static IEnumerable<VertexPlan> Touched(AreaPlan plan) => plan.Vertices.Where(v => v.Selected);

        /// <summary>
        /// The compilers of every heightmap holding a touched vertex, their ownership asked for; null when one of them
        /// cannot be had.
        /// </summary>
        public static Dictionary<Heightmap, TerrainComp> Claim(AreaPlan plan)
        {
            var claim = new Dictionary<Heightmap, TerrainComp>();
            foreach (var heightmap in Touched(plan).SelectMany(v => Holders(v.Point)))
            {
                if (claim.ContainsKey(heightmap))
                {
                    continue;
                }
                var compiler = heightmap.GetAndCreateTerrainCompiler();
                if (!compiler || !compiler.m_nview || !compiler.m_nview.IsValid())
                {
                    return null;
                }
                if (!compiler.m_nview.IsOwner())
                {
                    compiler.m_nview.ClaimOwnership();
                }
                claim[heightmap] = compiler;
            }
            return claim;
        }

        /// <summary>Whether every claimed compiler is still valid and owned here.</summary>
        public static bool Ready(Dictionary<Heightmap, TerrainComp> claim) =>
            claim.Values.All(c => c && c.m_nview.IsValid() && c.m_nview.IsOwner());

        /// <summary>Whether every heightmap that holds the vertex is claimed.</summary>
        public static bool Covers(Dictionary<Heightmap, TerrainComp> claim, VertexPlan vertex) =>
            Holders(vertex.Point).All(claim.ContainsKey);

        /// <summary>
        /// Sets each selected vertex to its goal on every heightmap holding it, paints the cells that end flat with dirt
        /// (keeping cultivated and paved ground when asked), then saves and shows the change.
        /// </summary>
        public static void Write(AreaPlan plan, Dictionary<Heightmap, TerrainComp> claim, bool preserveSoil)
        {
            var written = new HashSet<TerrainComp>();
            foreach (var vertex in Touched(plan))
            {
                foreach (var heightmap in Holders(vertex.Point))
                {
                    var compiler = claim[heightmap];
                    var point = vertex.Point;
                    heightmap.GetWorldHeight(point, out point.y);
                    var i = Index(heightmap, compiler, point);
                    compiler.m_levelDelta[i] = vertex.Goal - AreaPlan.BaseHeight(heightmap, compiler, point).BaseHeight;
                    compiler.m_smoothDelta[i] = 0f;
                    compiler.m_modifiedHeight[i] = true;
                    written.Add(compiler);
                }
            }
            foreach (var cell in AreaPlan.Cells(plan.Area))
            {
                var corners = new[] { cell, cell + new Vector2Int(1, 0), cell + new Vector2Int(0, 1), cell + Vector2Int.one }
                    .Select(c => plan.TryGet(c, out var v) ? v : null).ToList();
                if (corners.Any(v => v == null || !v.FlatAfterWrite) || !corners.Any(v => v.Selected))
                {
                    continue;
                }
                // The cell's paint sits at its lower corner's vertex, in the heightmap under the cell.
                var heightmap = Heightmap.FindHeightmap(new Vector3(cell.x + 0.5f, 0f, cell.y + 0.5f));
                var compiler = claim[heightmap];
                var i = Index(heightmap, compiler, new Vector3(cell.x, 0f, cell.y));
                var paint = compiler.m_paintMask[i];
                if (preserveSoil && (paint.g > 0.5f || paint.b > 0.5f))
                {
                    continue;
                }
                compiler.m_paintMask[i] = Color.red;
                compiler.m_modifiedPaint[i] = true;
                written.Add(compiler);
            }
            foreach (var compiler in written)
            {
                compiler.Save();
                compiler.m_hmap.Poke(false);
            }
        }

        /// <summary>Every heightmap holding the vertex: those under the four cells around it.</summary>
        private static IEnumerable<Heightmap> Holders(Vector3 vertex) =>
            new[] { new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, -0.5f), new Vector3(-0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, 0.5f) }
                .Select(offset => Heightmap.FindHeightmap(vertex + offset)).Where(h => h).Distinct();

        /// <summary>The vertex's index in the compiler's arrays, row by row.</summary>
        private static int Index(Heightmap heightmap, TerrainComp compiler, Vector3 point)
        {
            heightmap.WorldToVertex(point, out var x, out var y);
            return y * (compiler.m_width + 1) + x;
        }
    }
}
