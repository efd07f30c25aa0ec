using BepInEx.Logging;
using UnityEngine;

namespace LevelEasily
{
    /// <summary>
    /// What the manual work costs, read from the game's own hoe pieces and pickaxes, so that a level costs what the
    /// vanilla tools would.
    /// </summary>
    internal sealed class VanillaRates
    {
        public Piece LevelPiece { get; private set; }
        public TerrainOp LevelOp { get; private set; }
        public Piece RaisePiece { get; private set; }
        public TerrainOp RaiseOp { get; private set; }
        public ItemDrop Stone { get; private set; }
        public int StonePerRaiseSwing { get; private set; }

        /// <summary>Metre-grid vertices one level swing flattens.</summary>
        public int VerticesPerSwing { get; private set; }

        /// <summary>Height-metres one raise swing adds, over all the vertices it lifts.</summary>
        public float RaiseVolumePerSwing { get; private set; }

        /// <summary>
        /// Finds the level-ground piece (levels, asks no resources) and the raise-ground piece (raises, paid with a
        /// resource) among the hoe's build pieces; logs what it cannot find.
        /// </summary>
        public static VanillaRates FromHoe(PieceTable hoePieces, ManualLogSource logger)
        {
            var rates = new VanillaRates();
            foreach (var prefab in hoePieces.m_pieces)
            {
                var piece = prefab.GetComponent<Piece>();
                var op = prefab.GetComponent<TerrainOp>();
                if (!piece || !op)
                {
                    continue;
                }
                if (!rates.LevelPiece && op.m_settings.m_level && piece.m_resources.Length == 0)
                {
                    rates.LevelPiece = piece;
                    rates.LevelOp = op;
                    rates.VerticesPerSwing = VerticesWithin(op.m_settings.m_levelRadius);
                }
                else if (!rates.RaisePiece && op.m_settings.m_raise && op.m_settings.m_raiseDelta > 0f && piece.m_resources.Length > 0)
                {
                    rates.RaisePiece = piece;
                    rates.RaiseOp = op;
                    rates.Stone = piece.m_resources[0].m_resItem;
                    rates.StonePerRaiseSwing = piece.m_resources[0].m_amount;
                    rates.RaiseVolumePerSwing = op.m_settings.m_raiseDelta * VerticesWithin(op.m_settings.m_raiseRadius);
                }
            }
            if (!rates.LevelPiece)
            {
                logger.LogError("The hoe has no level-ground piece: a piece whose terrain operation levels and that asks no resources");
            }
            if (!rates.RaisePiece)
            {
                logger.LogError("The hoe has no raise-ground piece: a piece whose terrain operation raises and that is paid with a resource");
            }
            return rates;
        }

        /// <summary>The terrain operation a tool spawns where it hits the ground, or null.</summary>
        public TerrainOp DigOp(ItemDrop.ItemData tool)
        {
            var spawned = tool.m_shared.m_spawnOnHitTerrain;
            return spawned ? spawned.GetComponent<TerrainOp>() : null;
        }

        /// <summary>Height-metres one hit takes away; 0 for a tool whose hit does not lower the ground.</summary>
        public float DigVolumePerHit(ItemDrop.ItemData tool)
        {
            var op = DigOp(tool);
            return op && op.m_settings.m_raise && op.m_settings.m_raiseDelta < 0f
                ? -op.m_settings.m_raiseDelta * VerticesWithin(op.m_settings.m_raiseRadius) : 0f;
        }

        /// <summary>What one hit of the tool turns up.</summary>
        public DigYield YieldPerHit(ItemDrop.ItemData tool)
        {
            var op = DigOp(tool);
            if (!op)
            {
                return default;
            }
            var item = op.m_spawnOnPlaced ? op.m_spawnOnPlaced.GetComponent<ItemDrop>() : null;
            return new DigYield(item, op.m_chanceToSpawn * op.m_maxSpawned, op.m_spawnAtMaxLevelDepth);
        }

        /// <summary>Vertices of the metre grid within the radius of a vertex, the vertex included.</summary>
        private static int VerticesWithin(float radius)
        {
            var reach = Mathf.FloorToInt(radius);
            var count = 0;
            for (var x = -reach; x <= reach; x++)
            {
                for (var z = -reach; z <= reach; z++)
                {
                    if (x * x + z * z <= radius * radius)
                    {
                        count++;
                    }
                }
            }
            return count;
        }
    }

    /// <summary>
    /// What one pickaxe hit turns up: the item, how many on average, and whether it still does at the deepest dig.
    /// </summary>
    internal readonly struct DigYield
    {
        public readonly ItemDrop Item;
        public readonly float PerHit;
        public readonly bool AtMaxDepth;

        public DigYield(ItemDrop item, float perHit, bool atMaxDepth)
        {
            Item = item;
            PerHit = perHit;
            AtMaxDepth = atMaxDepth;
        }
    }
}
