/*
 * These tests check the building blocks beneath the jobs one at a time. VanillaRates reads
 * per-swing and per-hit figures from the hoe and the pickaxe, AreaPlan.Measure classifies each
 * vertex of a rectangle against a target height, Budget.Select and CostOf choose and price what
 * can be afforded, and TerrainWriter claims and writes the heightmaps. The order mirrors a click:
 * rates, then measure, then select and price, then write. Each test restarts the scene with
 * Play.Start before building on it.
 */
using System.IO;
using System.Linq;
using BepInEx.Logging;
using StandIn;
using UnityEngine;
using Xunit;

namespace LevelEasily.Tests
{
    /// <summary>The rules the jobs rest on: rates, measuring, selecting and pricing, writing.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Default area: vertices x from -2 to 2 and z from 1 to 5, 25 in all.
        /// </summary>
        private static readonly RectInt Area = new RectInt(new Vector2Int(-2, 1), new Vector2Int(4, 4));

        private static VanillaRates Rates() => VanillaRates.FromHoe(Play.HoePieces, new ManualLogSource("test"));

        /// <summary>A budget that affords everything: 1 stamina and 1 wear a swing or hit, 2.5 height-metres a pickaxe hit.</summary>
        private static Budget Plenty(VanillaRates rates) => new Budget
        {
            HoeStamina = 1f, PickStamina = 1f, HoeWear = 1f, PickWear = 1f, PickVolume = 2.5f, PlaceDelay = 0.4f, PickSeconds = 1f,
            Stamina = 1000f, HoeDurability = 1000f, PickDurability = 1000f, Stone = 1000,
            Yield = rates.YieldPerHit(Play.Pickaxe(Player.m_localPlayer)),
        };

        /// <summary>
        /// Returns null for a vertex outside the plan instead of throwing.
        /// </summary>
        private static VertexPlan At(AreaPlan plan, int x, int z) => plan.TryGet(new Vector2Int(x, z), out var v) ? v : null;

        [Fact]
        public void The_rates_come_from_the_vanilla_hoe_and_pickaxe()
        {
            var player = Play.Start();
            var rates = Rates();
            Assert.Equal(("LevelGround", "RaiseGround", "Stone"), (rates.LevelPiece.name, rates.RaisePiece.name, rates.Stone.name));
            // Figures read from the vanilla pieces: 9 vertices levelled per swing, 2.5
            // height-metres raised per swing, and 2 stone per raise swing.
            Assert.Equal((9, 2.5f, 2), (rates.VerticesPerSwing, rates.RaiseVolumePerSwing, rates.StonePerRaiseSwing));
            var pickaxe = Play.Pickaxe(player);
            var dug = rates.YieldPerHit(pickaxe);
            Assert.Equal((2.5f, "Stone", 1f, false), (rates.DigVolumePerHit(pickaxe), dug.Item.name, dug.PerHit, dug.AtMaxDepth));
            var hoe = player.GetRightItem();
            // The hoe has no dig operation, so it digs nothing and yields no item.
            Assert.Equal((null, 0f, null), (rates.DigOp(hoe), rates.DigVolumePerHit(hoe), rates.YieldPerHit(hoe).Item));
        }

        [Fact]
        public void A_hoe_without_a_raise_piece_is_logged()
        {
            Play.Start();
            var pieces = new GameObject("pieces").AddComponent<PieceTable>();
            // The table holds only the hoe's first piece, the level-ground one, so only the
            // missing raise piece should be logged.
            pieces.m_pieces.Add(Play.HoePieces.m_pieces[0]);
            // The log source's output is caught through Console.Out, and restored in finally so
            // later output is not lost even if the call throws.
            var log = new StringWriter();
            var console = System.Console.Out;
            System.Console.SetOut(log);
            try
            {
                VanillaRates.FromHoe(pieces, new ManualLogSource("test"));
            }
            finally
            {
                System.Console.SetOut(console);
            }
            Assert.Contains("no raise-ground piece", log.ToString());
            Assert.DoesNotContain("no level-ground piece", log.ToString());
        }

        [Fact]
        public void Measure_classifies_each_vertex_and_caps_the_goal_at_the_reach_from_the_base_height()
        {
            Play.Start();
            World.Build(new Vector3(1f, 31f, 3f), new Vector3(0.4f, 0.4f, 0.4f));
            var mask = LayerMask.GetMask("piece");
            var plan = AreaPlan.Measure(Area, 30f, true, false, null, mask);
            Assert.Equal(VertexState.Level, At(plan, 0, 2).State);
            Assert.Equal(VertexState.UnderPiece, At(plan, 1, 3).State);
            Assert.Equal((VertexState.Lower, 0f), (At(plan, 1, 2).State, At(plan, 1, 2).PickVolume));
            Assert.Equal(VertexState.NeedsPickaxe, At(plan, 2, 2).State);
            Assert.Equal(0.6f, At(plan, 2, 2).PickVolume, 3);
            Assert.Equal((VertexState.Fill, 0f), (At(plan, -1, 2).State, At(plan, -1, 2).StoneVolume));
            Assert.Equal(0.6f, At(plan, -2, 2).StoneVolume, 3);
            // The same vertex without the first flag needs 1.6 of stone volume instead of 0.6.
            Assert.Equal(1.6f, At(AreaPlan.Measure(Area, 30f, false, false, null, mask), -2, 2).StoneVolume, 3);

            var heightmap = Heightmap.FindHeightmap(Vector3.zero);
            // Index (z + 32) * 65 + (x + 32) lifts vertex (0, 2) by 5; Poke rebuilds the heightmap
            // so Measure sees it.
            heightmap.GetAndCreateTerrainCompiler().m_levelDelta[(2 + 32) * 65 + 32] = 5f;
            heightmap.Poke(false);
            var high = AreaPlan.Measure(Area, 45f, false, true, null, mask);
            // A 45 m target is beyond reach, so the goal is capped at 38 and flagged Unreachable,
            // yet the vertex is still a fill.
            Assert.Equal((38f, true), (At(high, 0, 2).Goal, At(high, 0, 2).Unreachable));
            Assert.Equal(VertexState.Fill, At(high, 0, 2).State);
            Assert.Equal(36.4f, At(high, -2, 2).Goal, 3);
        }

        [Fact]
        public void Select_takes_the_nearest_vertices_and_stops_at_the_first_that_does_not_fit()
        {
            Play.Start();
            var rates = Rates();
            var plan = AreaPlan.Measure(Area, 30f, true, true, null, 0);
            var budget = Plenty(rates);
            budget.Stone = 0;
            // Standing at x = -3, the nearest vertices are the x = -2 fills, which need stone;
            // selection stops at once and selects nothing.
            var (none, stone) = budget.Select(plan, new Vector3(-3f, 0f, 3f), rates);
            Assert.Equal((0, Shortage.Stone), (none.Vertices, stone));
            Assert.DoesNotContain(plan.Vertices, v => v.Selected);

            var (cost, shortage) = budget.Select(plan, new Vector3(3f, 0f, 3f), rates);
            // From x = 3, selection takes every wanted vertex until it reaches column x = -2: the
            // 25 vertices, minus the 5 level ones at x = 0, minus the 5 at x = -2, leave 15.
            Assert.Equal((15, Shortage.Stone), (cost.Vertices, shortage));
            Assert.All(plan.Vertices, v => Assert.Equal(v.Wanted && v.Point.x > -2f, v.Selected));
        }

        [Theory]
        [InlineData(true, true, true, "Stamina")]
        [InlineData(false, true, true, "HoeWear")]
        [InlineData(false, false, true, "PickaxeWear")]
        [InlineData(false, false, false, "Stone")]
        public void Select_reports_stamina_then_hoe_then_pickaxe_then_stone(bool noStamina, bool hoeWorn, bool pickaxeWorn, string reported)
        {
            Play.Start();
            var rates = Rates();
            var plan = AreaPlan.Measure(Area, 30f, true, true, null, 0);
            var nearest = At(plan, -2, 1);
            // Giving the nearest vertex a cut makes it need every resource at once, so the
            // shortage reported shows which check runs first.
            nearest.PickVolume = 1f;
            var budget = Plenty(rates);
            budget.Stamina = noStamina ? 0f : budget.Stamina;
            budget.HoeDurability = hoeWorn ? 0f : budget.HoeDurability;
            budget.PickDurability = pickaxeWorn ? 0f : budget.PickDurability;
            budget.Stone = 0;
            var (cost, shortage) = budget.Select(plan, nearest.Point, rates);
            Assert.Equal((0, reported), (cost.Vertices, shortage.ToString()));
        }

        [Fact]
        public void CostOf_rounds_swings_and_hits_up_over_the_running_totals()
        {
            Play.Start();
            var rates = Rates();
            var budget = Plenty(rates);
            var cost = budget.CostOf(10, 3f, 3f, 3f, rates);
            // Worked: ceil(10 / 9) = 2 hoe swings, ceil(3 / 2.5) = 2 raise swings and 2 pick hits,
            // 2 × 2 = 4 stone.
            Assert.Equal((2, 2, 2, 4, 1), (cost.HoeSwings, cost.RaiseSwings, cost.PickHits, cost.Stone, cost.Returned));
            // At 1 per swing or hit: stamina 2 + 2 + 2 = 6, hoe wear 2 + 2 = 4, pickaxe wear 2.
            Assert.Equal((6f, 4f, 2f), (cost.Stamina, cost.HoeWear, cost.PickWear));
            // 4 swings × 0.4 s + 2 hits × 1 s = 3.6 s.
            Assert.Equal(3.6f, cost.Seconds, 3);

            // five 0.6 fills at 2.5 a swing: two swings over the total, not five
            var plan = AreaPlan.Measure(new RectInt(new Vector2Int(-2, 1), new Vector2Int(0, 4)), 30f, true, true, null, 0);
            var column = budget.Select(plan, Vector3.zero, rates).Cost;
            Assert.Equal((5, 2), (column.Vertices, column.RaiseSwings));
        }

        [Fact]
        public void A_vertex_on_the_edge_of_two_heightmaps_is_written_on_both_and_a_claim_taken_over_is_not_ready()
        {
            Play.Start();
            var rates = Rates();
            var left = Heightmap.FindHeightmap(Vector3.zero);
            // Index 33 * 65 + 64 is the last column of z = 1 on the left heightmap, the vertex it
            // shares with its neighbour.
            left.GetAndCreateTerrainCompiler().m_smoothDelta[(1 + 32) * 65 + 64] = 0.3f;
            left.Poke(false);
            var plan = AreaPlan.Measure(new RectInt(new Vector2Int(31, 0), new Vector2Int(2, 2)), 50f, true, true, null, 0);
            Plenty(rates).Select(plan, new Vector3(32f, 0f, 1f), rates);
            var claim = TerrainWriter.Claim(plan);
            // The plan touches two heightmaps, so two terrain compilers are claimed.
            Assert.Equal(2, claim.Count);
            Assert.True(TerrainWriter.Ready(claim));
            TerrainWriter.Write(plan, claim, true);
            foreach (var side in new[] { 31.5f, 32.5f })
            {
                Assert.True(Heightmap.FindHeightmap(new Vector3(side, 0f, 1f)).GetWorldHeight(new Vector3(32f, 0f, 1f), out var height));
                Assert.Equal(50f, height, 3);
            }
            // Once another owner holds one of the claimed compilers, the claim is no longer ready.
            claim.Values.First().m_nview.m_owner = 2;
            Assert.False(TerrainWriter.Ready(claim));
        }

        [Fact]
        public void What_a_cut_digs_up_that_does_not_fit_is_dropped_at_the_feet()
        {
            // 30 × 50 stone is given at the start, and placement costs nothing, so the stone count
            // must stay unchanged.
            var player = Play.Start(stone: 30 * 50);
            player.m_noPlacementCost = true;
            World.Frame();
            Play.Click(player);
            World.Run(1f);
            Assert.Equal(30 * 50, player.GetInventory().CountItems("$item_stone"));
            var dropped = Assert.Single(Object.FindObjectsOfType<ItemDrop>());
            // The single dug stone that does not fit is dropped 1 m above the player's feet, and
            // the pickup message is still shown.
            Assert.Equal((1, player.transform.position + Vector3.up), (dropped.m_itemData.m_stack, dropped.transform.position));
            Assert.Equal("+1 Stone", Assert.Single(player.m_messages));
        }
    }
}
