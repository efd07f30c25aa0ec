/*
 * Measures every heightmap vertex in a rectangle against a target height and sorts each vertex
 * into a state that says what leveling it needs. Measure walks the vertex grid and gets each
 * vertex's pre-leveling height from BaseHeight. It caps the goal to the range the game allows
 * around that height, then lets Classify choose between level, blocked by a piece, lowering and
 * filling, and records the volumes to dig or fill. The plan holds the vertices both in order and
 * keyed by grid position for TryGet.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LevelEasily
{
    /// <summary>
    /// The vertices of the area to level, each measured against the target height.
    /// </summary>
    internal sealed class AreaPlan
    {
        /// <summary>
        /// Height differences at or below this count as already level; the same cutoff flags capped
        /// goals as unreachable and lets Budget ignore tiny volumes.
        /// </summary>
        public const float ChangeThreshold = 0.01f;
        /// <summary>
        /// Depth the hoe lowers by itself; only digging beyond this, plus the smoothing delta, is
        /// left for the pickaxe.
        /// </summary>
        private const float HoeReach = 1f;
        /// <summary>
        /// Horizontal half-width of the box that looks for pieces at a vertex; PieceSlack pads the
        /// box above and below its height span.
        /// </summary>
        private const float PieceMargin = 0.45f;
        private const float PieceSlack = 0.5f;
        /// <summary>
        /// Leveling may move terrain at most this far either way from its base height, so goals are
        /// clamped to base plus or minus this.
        /// </summary>
        public const int VanillaLevelLimit = 8;
        /// <summary>
        /// Goals deeper than base minus this give no YieldVolume.
        /// </summary>
        private const float MaxDepthYield = 7.95f;

        public RectInt Area { get; }
        public float Target { get; }
        public bool FreeFill { get; }
        public List<VertexPlan> Vertices { get; } = new List<VertexPlan>();

        /// <summary>
        /// The same VertexPlan objects as Vertices, keyed by grid position.
        /// </summary>
        private readonly Dictionary<Vector2Int, VertexPlan> byGrid = new Dictionary<Vector2Int, VertexPlan>();

        private AreaPlan(RectInt area, float target, bool freeFill)
        {
            Area = area;
            Target = target;
            FreeFill = freeFill;
        }

        public bool TryGet(Vector2Int grid, out VertexPlan vertex) => byGrid.TryGetValue(grid, out vertex);

        public int Count(VertexState state)
        {
            int n = 0;
            foreach (var v in Vertices)
            {
                if (v.State == state) n++;
            }
            return n;
        }

        /// <summary>
        /// The rectangle's y axis maps to world z, and the height is the target.
        /// </summary>
        public Vector3 Centre => new Vector3(Area.center.x, Target, Area.center.y);
        /// <summary>
        /// A 6 by 8 area gives sqrt(36 + 64) / 2 = 5.
        /// </summary>
        public float HalfDiagonal => Mathf.Sqrt(Area.width * Area.width + Area.height * Area.height) / 2f;

        public static AreaPlan Measure(RectInt area, float target, bool freeFill, bool hasPickaxe,
            GameObject ghost, int pieceMask)
        {
            var plan = new AreaPlan(area, target, freeFill);
            // Each heightmap's TerrainComp is looked up once and reused for its other vertices.
            var compilers = new Dictionary<Heightmap, TerrainComp>();
            foreach (Vector2Int grid in VertexPositions(area))
            {
                Vector3 point = new Vector3(grid.x, 0f, grid.y);
                var heightmap = Heightmap.FindHeightmap(point);
                // Vertices with no heightmap or no height there are left out of the plan, so
                // Vertices and byGrid can have gaps.
                if (!heightmap || !heightmap.GetWorldHeight(point, out point.y))
                {
                    continue;
                }

                if (!compilers.TryGetValue(heightmap, out TerrainComp compiler))
                {
                    compilers[heightmap] = compiler = TerrainComp.FindTerrainCompiler(heightmap.transform.position);
                }
                var (baseY, smoothDelta) = BaseHeight(heightmap, compiler, point);
                // Example: target 10 with base 20 caps the goal at 12, and because 12 differs from
                // 10 by more than the threshold, the vertex is flagged Unreachable.
                float capped = Mathf.Clamp(target, baseY - VanillaLevelLimit, baseY + VanillaLevelLimit);
                var vertex = new VertexPlan
                {
                    Grid = grid,
                    Point = point,
                    Goal = capped,
                    Unreachable = Mathf.Abs(capped - target) > ChangeThreshold,
                };
                Classify(vertex, smoothDelta, freeFill, hasPickaxe, ghost, pieceMask);
                // Dig volume counts as yield only when the goal lies above base minus
                // MaxDepthYield.
                vertex.YieldVolume = capped > baseY - MaxDepthYield ? vertex.PickVolume : 0f;
                plan.Vertices.Add(vertex);
                plan.byGrid[grid] = vertex;
            }
            return plan;
        }

        /// <summary>
        /// Height the vertex had before the current leveling, and its smoothing delta.
        /// </summary>
        public static (float BaseHeight, float SmoothDelta) BaseHeight(Heightmap heightmap, TerrainComp compiler, Vector3 point)
        {
            // Without an initialized compiler there are no recorded edits, so the current height
            // is the base.
            if (!compiler || !compiler.m_initialized)
            {
                return (point.y, 0f);
            }

            heightmap.WorldToVertex(point, out int vx, out int vy);
            // The compiler's arrays hold m_width + 1 vertices per side, stored row by row; indices
            // outside that square fall back to the current height.
            int width = compiler.m_width + 1;
            if (vx < 0 || vy < 0 || vx >= width || vy >= width)
            {
                return (point.y, 0f);
            }
            int i = vy * width + vx;
            float delta = compiler.m_levelDelta[i];
            float smooth = compiler.m_smoothDelta[i];
            // Example: height 12 with level delta 3 and smooth delta 1 gives base 8. The summed
            // delta is clamped to plus or minus VanillaLevelLimit before it is subtracted.
            return (point.y - Mathf.Clamp(delta + smooth, -VanillaLevelLimit, VanillaLevelLimit), smooth);
        }

        /// <summary>
        /// The tests run in order, so a vertex within the threshold is Level even with a piece on
        /// it, and the piece test comes before digging or filling.
        /// </summary>
        private static void Classify(VertexPlan v, float smoothDelta, bool freeFill, bool hasPickaxe,
            GameObject ghost, int pieceMask)
        {
            float rise = v.Rise;
            if (Mathf.Abs(rise) <= ChangeThreshold)
            {
                v.State = VertexState.Level;
                return;
            }
            if (UnderPiece(v, ghost, pieceMask))
            {
                v.State = VertexState.UnderPiece;
                return;
            }
            if (rise < 0f)
            {
                // Example: rise -2.5 with smooth delta 0 gives PickVolume 1.5, and without a
                // pickaxe the vertex becomes NeedsPickaxe.
                v.PickVolume = Mathf.Max(0f, -rise - (HoeReach + smoothDelta));
                v.State = v.PickVolume <= 0f || hasPickaxe ? VertexState.Lower : VertexState.NeedsPickaxe;
                return;
            }
            // With free fill, the first 1 - smoothDelta of the rise costs no stone. Example: rise
            // 1.5 with smooth delta 0.2 gives 0.7. Without free fill, the whole rise needs stone.
            v.StoneVolume = freeFill ? Mathf.Max(0f, rise - (1f - smoothDelta)) : rise;
            v.State = VertexState.Fill;
        }

        private static bool UnderPiece(VertexPlan v, GameObject ghost, int pieceMask)
        {
            // At height 3 with goal 5, the box runs from 2.5 to 5.5, centred at 4.
            float low = Mathf.Min(v.Point.y, v.Goal) - PieceSlack;
            float high = Mathf.Max(v.Point.y, v.Goal) + PieceSlack;
            Vector3 centre = new Vector3(v.Point.x, (low + high) / 2f, v.Point.z);
            Vector3 half = new Vector3(PieceMargin, (high - low) / 2f, PieceMargin);
            // Results go into the shared Overlaps buffer, so each call examines at most its 32
            // entries.
            int hits = Physics.OverlapBoxNonAlloc(centre, half, Overlaps, Quaternion.identity, pieceMask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                var piece = Overlaps[i].GetComponentInParent<Piece>();
                // Colliders of the ghost being placed do not count as blocking.
                if (piece && (!ghost || piece.gameObject != ghost))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Bounds are inclusive, so a 4 by 4 area yields 25 vertex positions, where Cells yields
        /// 16.
        /// </summary>
        public static IEnumerable<Vector2Int> VertexPositions(RectInt area)
        {
            for (int x = area.xMin; x <= area.xMax; x++)
            {
                for (int z = area.yMin; z <= area.yMax; z++)
                {
                    yield return new Vector2Int(x, z);
                }
            }
        }

        /// <summary>
        /// Unit cells whose lower corner lies inside the area; the max edges are excluded.
        /// </summary>
        public static IEnumerable<Vector2Int> Cells(RectInt area)
        {
            for (int x = area.xMin; x < area.xMax; x++)
            {
                for (int z = area.yMin; z < area.yMax; z++)
                {
                    yield return new Vector2Int(x, z);
                }
            }
        }

        private static readonly Collider[] Overlaps = new Collider[32];
    }
}
