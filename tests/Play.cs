using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using StandIn;
using UnityEngine;
using Xunit;

// The stand-in world is one per process, as the game's is.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LevelEasily.Tests
{
    /// <summary>Drives the plug-in through the stand-in world, as the host does.</summary>
    internal static class Play
    {
        /// <summary>Seconds after which the plug-in measures the area again though nothing moved.</summary>
        public const float Remeasure = 0.6f;

        /// <summary>The test slope: 30 m at x = 0, rising 0.8 m a metre along x.</summary>
        public static float Slope(float x, float z) => 30f + 0.8f * x;

        public static Plugin Plugin => World.LoadPlugin<Plugin>();

        public static PieceTable HoePieces => PrefabManager.Cache.GetPrefab<ItemDrop>("Hoe").m_itemData.m_shared.m_buildPieces;

        public static Piece LevelArea => HoePieces.m_pieces.Select(p => p.GetComponent<Piece>()).First(p => p.name == "LevelEasily_LevelArea");

        /// <summary>The vertices of the area aimed at by <see cref="Start"/>: x from -2 to 2, z from 1 to 5.</summary>
        public static IEnumerable<Vector2Int> Area =>
            Enumerable.Range(-2, 5).SelectMany(x => Enumerable.Range(1, 5).Select(z => new Vector2Int(x, z)));

        /// <summary>
        /// A new world with the player at the origin on 30 m, the hoe in hand and "Level area" aimed at (0, 3), one
        /// measure run: the 4 x 4 area <see cref="Area"/> with the ground under the player as the target.
        /// </summary>
        public static Player Start(Func<float, float, float> ground = null, bool pickaxe = true, int stone = 50)
        {
            World.LoadPlugin<Plugin>();
            var player = World.Create(ground ?? Slope);
            World.Outfit(pickaxe, stone);
            player.SetSelectedPiece(LevelArea);
            World.Aim(new Vector3(0f, 30f, 3f));
            World.Run(Remeasure);
            if (GUI.LastLabel.Contains("locked"))
            {
                World.Frame(KeyCode.L);
            }
            return player;
        }

        public static void Click(Player player) => player.TryPlacePiece(player.GetSelectedPiece());

        public static float Height(Vector2Int vertex) => ZoneSystem.instance.GetGroundHeight(new Vector3(vertex.x, 0f, vertex.y));

        public static ItemDrop.ItemData Pickaxe(Player player) =>
            player.GetInventory().GetAllItems().First(i => i.m_shared.m_skillType == Skills.SkillType.Pickaxes);

        /// <summary>The gauge's markers: each a quad of four vertices around its point, lifted 5 cm.</summary>
        public static (Vector3 Point, Color Colour)[] Gauge()
        {
            var mesh = GameObject.Find("LevelEasilyPreview").GetComponent<MeshFilter>().sharedMesh;
            return Enumerable.Range(0, mesh.vertices.Length / 4)
                .Select(i => (mesh.vertices[4 * i] + new Vector3(0.15f, -0.05f, 0.15f), mesh.colors[4 * i])).ToArray();
        }

        /// <summary>The marker's colour at the vertex, to three decimals.</summary>
        public static Color Marker(int x, int z)
        {
            var c = Gauge().Single(m => m.Point.x == x && m.Point.z == z).Colour;
            return new Color(MathF.Round(c.r, 3), MathF.Round(c.g, 3), MathF.Round(c.b, 3), MathF.Round(c.a, 3));
        }
    }
}
