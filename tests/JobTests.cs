/*
 * Each test exercises one player-facing job of the level-area plug-in end to end. Play.Start
 * resets the scene and returns the local player, then World builds blocks, aims, advances frames
 * with an optional key press, or runs simulated seconds. The assertions read back what a player
 * would see: the readout in GUI.LastLabel, the gauge markers, terrain heights, and the player's
 * stamina, tools and stone. Every test calls Play.Start first, so none depends on the state
 * another test left behind.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using StandIn;
using UnityEngine;
using Xunit;

namespace LevelEasily.Tests
{
    /// <summary>One test a job, through the plug-in as the host drives it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Gauge colour expected for a vertex already at the target; (0, 2) is such a vertex on the
        /// default slope.
        /// </summary>
        private static readonly Color Level = new Color(0.2f, 0.95f, 0.30f, 0.9f);
        /// <summary>
        /// Last line of every readout; a change to the key bindings' text must be mirrored here for
        /// the full-readout comparison to pass.
        /// </summary>
        private const string Hints = "LeftArrow/RightArrow width · DownArrow/UpArrow length · L lock · PageUp/PageDown height";

        [Fact]
        public void Loading_binds_the_config_and_registers_the_piece_and_the_patch()
        {
            Play.Start();
            var config = Play.Plugin.Config;
            // The plug-in has already bound each entry, so Bind returns that existing entry and
            // the dummy default passed here is ignored; DefaultValue is the plug-in's own default.
            Assert.Equal(KeyCode.L, config.Bind("Keys", "Lock", default(KeyboardShortcut)).DefaultValue.MainKey);
            Assert.Equal(KeyCode.PageDown, config.Bind("Keys", "Lower target", default(KeyboardShortcut)).DefaultValue.MainKey);
            Assert.Equal(0.1f, config.Bind("Keys", "Height step", 0f).DefaultValue);
            Assert.Equal(16, config.Bind("Area", "Largest side", 0).DefaultValue);
            Assert.True(config.Bind("Area", "Preserve cultivated and paved ground", false).DefaultValue);
            Assert.Equal(1f, config.Bind("Cost", "Pickaxe hit time", 0f).DefaultValue);
            Assert.Equal(0.3f, config.Bind("Cost", "Stamina discount", 0f).DefaultValue);

            var piece = Play.LevelArea;
            Assert.Equal("Level area", piece.m_name);
            Assert.True(piece.GetComponent<TerrainOp>().m_settings.m_level);
            // The level piece shows no ground circle and keeps only a single hidden renderer,
            // while the hoe's first piece still renders, so hiding the new piece must not touch
            // the hoe's own pieces.
            Assert.Empty(piece.gameObject.GetComponentsInChildren<CircleProjector>(true));
            Assert.False(Assert.Single(piece.gameObject.GetComponentsInChildren<Renderer>(true)).enabled);
            Assert.True(Play.HoePieces.m_pieces[0].GetComponent<Renderer>().enabled);
            // The plug-in's Harmony id must own a prefix on TryPlacePiece; that prefix is how a
            // hoe click reaches the levelling job.
            var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), nameof(Player.TryPlacePiece)));
            Assert.Contains("DraraRix.LevelEasily", patches.Prefixes.Select(p => p.owner));
        }

        [Fact]
        public void Pointing_measures_the_area_and_shows_the_gauge_and_the_readout()
        {
            Play.Start();
            // A 0.4 m block at (1, 31, 3) covers vertex (1, 3), which the readout reports as
            // "under building 1".
            World.Build(new Vector3(1f, 31f, 3f), new Vector3(0.4f, 0.4f, 0.4f));
            // Sea level at 31 puts the 30 m target below it, which adds the "below sea level"
            // note.
            ZoneSystem.instance.m_waterLevel = 31f;
            World.Run(Play.Remeasure);
            Assert.Equal(string.Join(Environment.NewLine,
                "4 × 4 m · target 30.00 m · below sea level",
                "hoe 5× · pickaxe 2× · stone 4 · stamina 26 · 4 s · you dig up 1× Stone",
                "wear: hoe 5, Pickaxe 2",
                "skipped: under building 1",
                Hints), GUI.LastLabel);
            // A 4 × 4 m area has 5 × 5 corner vertices, hence 25 markers.
            Assert.Equal(25, Play.Gauge().Length);
            // Expected marker colours: green for level, grey under the block, red where the
            // pickaxe must cut, blue where ground must be raised.
            Assert.Equal(Level, Play.Marker(0, 2));
            Assert.Equal(new Color(0.55f, 0.55f, 0.55f, 0.9f), Play.Marker(1, 3));
            Assert.Equal(new Color(1f, 0.10f, 0.10f, 0.9f), Play.Marker(2, 2));
            Assert.Equal(new Color(0.10f, 0.35f, 1f, 0.9f), Play.Marker(-2, 2));

            // Without a pickaxe the five vertices that need cutting are skipped, and their red
            // marker darkens to show they will not be done.
            Play.Start(pickaxe: false);
            Assert.Contains("skipped: no pickaxe 5", GUI.LastLabel);
            Assert.Equal(new Color(0.4f, 0f, 0f, 0.9f), Play.Marker(2, 2));
        }

        [Fact]
        public void Arrow_keys_resize_the_side_across_and_along_the_camera_within_the_largest_side()
        {
            Play.Start();
            var largest = Play.Plugin.Config.Bind("Area", "Largest side", 0);
            // Trace: 4 × 4 becomes 5 × 4 on RightArrow, so 6 × 5 = 30 markers; UpArrow gives 5 ×
            // 5.
            Resize("5 × 4", KeyCode.RightArrow);
            Assert.Equal(30, Play.Gauge().Length);
            Resize("5 × 5", KeyCode.UpArrow);
            // Turning the aim changes which world axis lies across the camera, so the next
            // RightArrow widens the second figure (5 × 6).
            World.Aim(new Vector3(3f, 31f, 0.5f));
            Resize("5 × 6", KeyCode.RightArrow);
            // Lowering the largest side to 5 clips 5 × 6 to 5 × 5 on the next frame with no key
            // pressed; five DownArrows from 5 stop at 1, never 0.
            largest.Value = 5;
            Resize("5 × 5");
            Resize("1 × 5", KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow);
            // With the limit back at 16, three UpArrows take 1 to 4 and LeftArrow takes 5 to 4.
            largest.Value = 16;
            Resize("4 × 4", KeyCode.UpArrow, KeyCode.UpArrow, KeyCode.UpArrow, KeyCode.LeftArrow);
        }

        /// <summary>
        /// Runs one frame without a key first, so a changed config value is applied before any key,
        /// then one frame per key. The check only looks at the size prefix of the readout.
        /// </summary>
        private static void Resize(string size, params KeyCode[] keys)
        {
            World.Frame();
            foreach (var key in keys)
            {
                World.Frame(key);
            }
            Assert.StartsWith(size + " m", GUI.LastLabel);
        }

        [Fact]
        public void L_locks_the_target_to_the_piece_under_the_cursor_or_the_ground_and_the_grid_and_unlocks_both()
        {
            Play.Start();
            // The 3 m tall block centred at y = 29 has its top at 30.5, which is where the lock
            // takes its target.
            World.Build(new Vector3(-4f, 29f, 3f), new Vector3(1f, 3f, 1f));
            World.Aim(new Vector3(-4f, 30.5f, 3f));
            World.Frame();
            World.Frame(KeyCode.L);
            Assert.StartsWith("4 × 4 m · target 30.50 m · locked", GUI.LastLabel);
            World.Aim(new Vector3(1f, 30f, 3f));
            World.Frame();
            // While locked the grid stays where it was: its least x is -2. Once unlocked it
            // re-centres on the aim at x = 1 and its least x becomes -1.
            Assert.Equal(-2f, Play.Gauge().Min(m => m.Point.x));

            World.Frame(KeyCode.L);
            Assert.StartsWith("4 × 4 m · target 30.00 m" + Environment.NewLine, GUI.LastLabel);
            Assert.Equal(-1f, Play.Gauge().Min(m => m.Point.x));

            World.Aim(new Vector3(3f, 32.4f, 3f));
            // With no piece under the cursor, the lock takes the ground target of 30.00, not the
            // aim point's 32.4.
            World.Frame(KeyCode.L);
            Assert.StartsWith("4 × 4 m · target 30.00 m · locked", GUI.LastLabel);
            // The closing L releases the lock again, covering the unlock of both target and grid.
            World.Frame(KeyCode.L);
        }

        [Fact]
        public void PageUp_and_PageDown_move_the_target_by_the_step_and_lock_it()
        {
            Play.Start();
            // One step of the default 0.1 raises 30.00 to 30.10 and locks; two PageDowns then give
            // 29.90.
            World.Frame(KeyCode.PageUp);
            Assert.StartsWith("4 × 4 m · target 30.10 m · locked", GUI.LastLabel);
            World.Frame(KeyCode.PageDown);
            World.Frame(KeyCode.PageDown);
            World.Aim(new Vector3(1f, 30f, 3f));
            World.Frame();
            Assert.StartsWith("4 × 4 m · target 29.90 m · locked", GUI.LastLabel);
            // Even after re-aiming, the grid keeps its least x at -2 because the height keys
            // locked it.
            Assert.Equal(-2f, Play.Gauge().Min(m => m.Point.x));
            World.Frame(KeyCode.L);
        }

        [Fact]
        public void Clicking_levels_the_paid_ground_to_the_target_and_charges_the_work()
        {
            var player = Play.Start();
            World.Build(new Vector3(1f, 31f, 3f), new Vector3(0.4f, 0.4f, 0.4f));
            World.Run(Play.Remeasure);
            Play.Click(player);
            World.Run(1f);
            foreach (var vertex in Play.Area)
            {
                // Every vertex ends at 30 m except (1, 3) under the block, which keeps its 30.8.
                Assert.Equal(vertex == new Vector2Int(1, 3) ? 30.8f : 30f, Play.Height(vertex), 3);
            }
            // Worked costs: 25.9 stamina (shown rounded as 26), hoe 100 → 95, pickaxe 100 → 98,
            // stone 50 − 4 placed + 1 dug up = 47.
            Assert.Equal(100f - 25.9f, player.GetStamina(), 3);
            Assert.Equal(95f, player.GetRightItem().m_durability);
            Assert.Equal(98f, Play.Pickaxe(player).m_durability);
            Assert.Equal(50 - 4 + 1, player.GetInventory().CountItems("$item_stone"));
            Assert.Equal("+1 Stone", Assert.Single(player.m_messages));
            // After the first simulated second, the next placement is still held back by about 3.5
            // s: the job's time is charged as tool delay.
            Assert.InRange(player.m_lastToolUseTime + player.m_placeDelay - Time.time, 3.4f, 3.6f);
            World.Run(4f);
            // Assert.Subset takes the superset first, so all four effect names must be among the
            // effects that played.
            Assert.Subset(EffectList.Played.ToHashSet(), new[] { "pickaxe hit", "raise", "level", "hoe build" }.ToHashSet());
            Assert.Contains("swing", player.m_zanim.m_triggers);
            // Clutter is reset exactly once for the whole job, not once per vertex.
            Assert.Single(ClutterSystem.instance.m_resets);
        }

        [Fact]
        public void With_too_little_stamina_only_the_nearest_points_that_fit_are_levelled_and_paid()
        {
            var player = Play.Start();
            player.m_stamina = 10f;
            World.Frame();
            // The readout names how many of the 20 wanted points the 10 stamina covers; the 5
            // level points of column x = 0 are not counted.
            var shown = System.Text.RegularExpressions.Regex.Match(GUI.LastLabel, @"levels (\d+) of 20 points \(not enough stamina\)");
            Assert.True(shown.Success, GUI.LastLabel);
            // At least one marker is dimmed, with both red and blue below 0.5, to show it will not
            // be levelled.
            Assert.Contains(Play.Gauge(), m => Math.Max(m.Colour.r, m.Colour.b) < 0.5f);
            var wanted = Play.Area.Where(v => v.x != 0).ToList();
            var before = wanted.ToDictionary(v => v, Play.Height);
            Play.Click(player);
            World.Run(1f);
            var levelled = wanted.Where(v => Math.Abs(Play.Height(v) - 30f) < 0.001f).ToList();
            Assert.Equal(int.Parse(shown.Groups[1].Value), levelled.Count);
            // Points that were not paid for keep their exact earlier heights.
            Assert.All(wanted.Except(levelled), v => Assert.Equal(before[v], Play.Height(v)));
            // Every levelled point is no farther from the origin than any point left undone, so
            // selection runs nearest first.
            Assert.True(levelled.Max(Distance) <= wanted.Except(levelled).Min(Distance));
            // Some stamina was spent and none beyond what the player had; it never goes negative.
            Assert.InRange(player.GetStamina(), 0f, 9.9f);
        }

        /// <summary>
        /// Squared distance is enough for ordering and avoids a square root.
        /// </summary>
        private static float Distance(Vector2Int v) => v.x * v.x + v.y * v.y;

        [Theory]
        [InlineData("level", "The area is already level")]
        [InlineData("stamina", "Not enough stamina")]
        [InlineData("hoe", "The hoe would break")]
        [InlineData("pickaxe", "The pickaxe would break")]
        [InlineData("stone", "Not enough stone")]
        [InlineData("no pickaxe", "You need a pickaxe in your inventory")]
        [InlineData("no-build zone", "$msg_nobuildzone")]
        [InlineData("ward", "$msg_privatezone")]
        [InlineData("player", "Another player is standing in the area")]
        [InlineData("terrain owned", "Another player is modifying the terrain here")]
        [InlineData("terrain invalid", "The terrain cannot be modified here right now")]
        [InlineData("invalid placement", "$msg_invalidplacement")]
        public void A_click_where_it_cannot_level_is_refused_and_changes_nothing(string where, string message)
        {
            // The "level" case flattens the ground at 30, "no pickaxe" drops the pickaxe, and
            // "stone" starts with none; every other case uses the default sloped ground and 50
            // stone.
            var player = Play.Start(where == "level" ? (x, z) => 30f : (Func<float, float, float>)null, where != "no pickaxe", where == "stone" ? 0 : 50);
            // Click point used to place the zone, the ward and to find the heightmap.
            var placed = new Vector3(0f, 30f, 3f);
            switch (where)
            {
                case "stamina": player.m_stamina = 1f; break;
                case "hoe": player.GetRightItem().m_durability = 0.5f; break;
                case "pickaxe": Play.Pickaxe(player).m_durability = 0.5f; World.Stand(player, -4f, 3f); break;
                case "no pickaxe": World.Stand(player, -4f, 3f); break;
                case "stone": World.Stand(player, 4f, 3f); break;
                case "no-build zone": new GameObject("zone").AddComponent<Location>().transform.position = placed; break;
                case "ward": new GameObject("ward").AddComponent<PrivateArea>().transform.position = placed; break;
                // The other player stands inside the area at (-2, 3).
                case "player": new GameObject("other").AddComponent<Player>().transform.position = new Vector3(-2f, 28.4f, 3f); break;
                case "terrain invalid": Heightmap.FindHeightmap(placed).GetAndCreateTerrainCompiler().m_nview.m_valid = false; break;
                case "invalid placement": player.m_maxPlaceDistance = 1f; break;
            }
            World.Run(Play.Remeasure);
            // Snapshot of every area height, stamina, stone count and item durability; a refused
            // click must leave all of it unchanged.
            string State() => string.Join(" ", Play.Area.Select(Play.Height)) + $" {player.GetStamina()} {player.GetInventory().CountItems("$item_stone")} " +
                string.Join(" ", player.GetInventory().GetAllItems().Select(i => i.m_durability));
            var before = State();
            Play.Click(player);
            // Ownership is taken over after the click is accepted but before the work runs, so
            // this refusal comes from the check made when writing.
            if (where == "terrain owned")
            {
                TerrainComp.FindTerrainCompiler(placed).m_nview.m_owner = 2;
            }
            World.Run(1f);
            Assert.Equal(message, Assert.Single(player.m_messages));
            Assert.Equal(before, State());
            // Only a stamina refusal flashes the stamina bar.
            Assert.Equal(where == "stamina" ? 1 : 0, Hud.instance.m_staminaBarFlashes);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Levelled_cultivated_and_paved_ground_keeps_its_paint_only_when_soil_is_preserved(bool preserve)
        {
            var player = Play.Start();
            var setting = Play.Plugin.Config.Bind("Area", "Preserve cultivated and paved ground", true);
            var heightmap = Heightmap.FindHeightmap(Vector3.zero);
            var paint = heightmap.GetAndCreateTerrainCompiler().m_paintMask;
            int At(int x, int z)
            {
                heightmap.WorldToVertex(new Vector3(x, 0f, z), out var vx, out var vy);
                // The paint mask is a row-major grid 65 vertices wide.
                return vy * 65 + vx;
            }
            Color cultivated = new Color(0f, 1f, 0f, 1f), paved = new Color(0f, 0f, 1f, 1f);
            paint[At(-2, 1)] = cultivated;
            paint[At(-1, 1)] = paved;
            // Paint is laid down before the setting changes; World.Frame then measures with the
            // chosen setting.
            setting.Value = preserve;
            World.Frame();
            Play.Click(player);
            World.Run(1f);
            // Put back to its default of true.
            setting.Value = true;
            // With preserve on, cultivated and paved paint survive the levelling; with it off they
            // become red, the same as the unpainted levelled vertex (1, 4).
            Assert.Equal(preserve ? cultivated : Color.red, paint[At(-2, 1)]);
            Assert.Equal(preserve ? paved : Color.red, paint[At(-1, 1)]);
            Assert.Equal(Color.red, paint[At(1, 4)]);
            Assert.Equal(default, paint[At(2, 4)]);
        }
    }
}
