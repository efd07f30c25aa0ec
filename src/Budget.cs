/*
 * Works out what leveling would cost the player and how much of a plan their stamina, tool
 * durability and stone can pay for. Budget.Of reads the held hoe, picks the pickaxe with the most
 * dig volume left, and records per-swing rates and current reserves. CostOf turns a vertex count
 * and volumes into swings, hits, stone, wear, time and returned material. Select feeds CostOf a
 * growing run of wanted vertices, nearest to the player first, until Check names the first
 * resource that runs short. Select also rewrites each vertex's Selected flag, which
 * VertexPlan.FlatAfterWrite reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LevelEasily
{
    /// <summary>
    /// What one vertex write costs the player.
    /// </summary>
    internal readonly struct Cost
    {
        public readonly int Vertices;
        public readonly int HoeSwings;
        public readonly int RaiseSwings;
        public readonly int PickHits;
        public readonly int Stone;
        /// <summary>
        /// Material handed back from digging, as computed by Budget.Returned.
        /// </summary>
        public readonly int Returned;
        /// <summary>
        /// Stamina, wear and seconds are totals over all swings and hits.
        /// </summary>
        public readonly float Stamina;
        public readonly float HoeWear;
        public readonly float PickWear;
        public readonly float Seconds;

        public Cost(int vertices, int hoeSwings, int raiseSwings, int pickHits, int stone,
            float stamina, float hoeWear, float pickWear, float seconds, int returned)
        {
            Returned = returned;
            Vertices = vertices;
            HoeSwings = hoeSwings;
            RaiseSwings = raiseSwings;
            PickHits = pickHits;
            Stone = stone;
            Stamina = stamina;
            HoeWear = hoeWear;
            PickWear = pickWear;
            Seconds = seconds;
        }

        /// <summary>
        /// Hoe swings for the vertices plus raise swings for filling.
        /// </summary>
        public int AllSwings => HoeSwings + RaiseSwings;
    }

    /// <summary>
    /// What the player's current loadout lets them do.
    /// </summary>
    internal sealed class Budget
    {
        /// <summary>
        /// Per-swing and per-hit rates of the chosen tools, set by Of. PickVolume is what one
        /// pickaxe hit removes, and it stays 0 when no pickaxe qualifies.
        /// </summary>
        public ItemDrop.ItemData Hoe;
        public ItemDrop.ItemData Pickaxe;
        public float HoeStamina;
        public float HoeWear;
        public float PickStamina;
        public float PickWear;
        public float PickVolume;
        public float PlaceDelay;
        public float PickSeconds;
        public DigYield Yield;

        /// <summary>
        /// What the player has now; Check compares totals against these. Tools without durability
        /// get infinity, so they never run short.
        /// </summary>
        public float Stamina;
        public float HoeDurability;
        public float PickDurability;
        public int Stone;

        /// <summary>
        /// Scratch list reused by every Select call on any Budget.
        /// </summary>
        private static readonly List<VertexPlan> wanted = new List<VertexPlan>();

        public static Budget Of(Player player, VanillaRates rates, float pickSeconds, float staminaDiscount)
        {
            // The item in the right hand is taken as the hoe.
            ItemDrop.ItemData hoe = player.GetRightItem();
            // Build stamina is reduced by staminaDiscount. With no placement cost, stone is
            // int.MaxValue, so it never limits.
            var budget = new Budget
            {
                Hoe = hoe,
                HoeStamina = player.GetBuildStamina() * (1f - staminaDiscount),
                HoeWear = hoe.m_shared.m_useDurability
                    ? player.GetPlaceDurability(hoe) * Game.m_durabilityRate : 0f,
                HoeDurability = hoe.m_shared.m_useDurability ? hoe.m_durability : float.PositiveInfinity,
                Stamina = player.GetStamina(),
                Stone = player.m_noPlacementCost
                    ? int.MaxValue
                    : player.GetInventory().CountItems(rates.Stone.m_itemData.m_shared.m_name),
                PlaceDelay = player.m_placeDelay,
                PickSeconds = pickSeconds,
            };

            // Qualifying items are pickaxe-skill tools that dig something and are not broken. The
            // winner has the most hits left times volume per hit. Tools without durability rank at
            // infinity. Because OrderByDescending is stable, the first in inventory order wins
            // among equals.
            budget.Pickaxe = player.GetInventory().GetAllItems()
                .Where(i => i.m_shared.m_skillType == Skills.SkillType.Pickaxes
                    && rates.DigVolumePerHit(i) > 0f
                    && (!i.m_shared.m_useDurability || i.m_durability > 0f))
                .OrderByDescending(i => HitsLeft(i) * rates.DigVolumePerHit(i))
                .FirstOrDefault();
            if (budget.Pickaxe != null)
            {
                ItemDrop.ItemData pick = budget.Pickaxe;
                budget.PickVolume = rates.DigVolumePerHit(pick);
                budget.Yield = rates.YieldPerHit(pick);
                budget.PickStamina = AttackStamina(player, pick) * (1f - staminaDiscount);
                budget.PickWear = pick.m_shared.m_useDurability
                    ? pick.m_shared.m_useDurabilityDrain * Game.m_durabilityRate : 0f;
                budget.PickDurability = pick.m_shared.m_useDurability ? pick.m_durability : float.PositiveInfinity;
            }
            return budget;
        }

        private static float HitsLeft(ItemDrop.ItemData tool)
        {
            float drain = tool.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
            // Example: durability 100 with an effective drain of 2 gives 50 hits.
            return !tool.m_shared.m_useDurability || drain <= 0f
                ? float.PositiveInfinity : tool.m_durability / drain;
        }

        private static float AttackStamina(Player player, ItemDrop.ItemData tool)
        {
            float cost = tool.m_shared.m_attack.m_attackStamina;
            if (cost <= 0f)
            {
                return 0f;
            }
            cost *= 1f + player.GetEquipmentAttackStaminaModifier();
            player.GetSEMan().ModifyAttackStaminaUsage(cost, ref cost);
            // Example: base 10, no equipment or status change and skill factor 0.5 give 10 - 10 ×
            // 0.33 × 0.5 = 8.35.
            return cost - cost * 0.33f * player.GetSkillFactor(tool.m_shared.m_skillType);
        }

        public Cost CostOf(int vertices, float stoneVolume, float pickVolume, float yieldVolume, VanillaRates rates)
        {
            // Counts are rounded up, so 10 vertices at 4 per swing take 3 hoe swings. Volumes at
            // or below the threshold cost nothing, and with no pickaxe volume no hits are counted.
            int raise = stoneVolume > AreaPlan.ChangeThreshold
                ? Mathf.CeilToInt(stoneVolume / rates.RaiseVolumePerSwing) : 0;
            int hoe = vertices > 0 ? Mathf.CeilToInt(vertices / (float)rates.VerticesPerSwing) : 0;
            int pick = pickVolume > AreaPlan.ChangeThreshold && PickVolume > 0f
                ? Mathf.CeilToInt(pickVolume / PickVolume) : 0;
            int swings = hoe + raise;
            // Hoe and raise swings both use the hoe's stamina, wear and place delay; pick hits use
            // the pickaxe's rates.
            return new Cost(vertices, hoe, raise, pick, raise * rates.StonePerRaiseSwing,
                swings * HoeStamina + pick * PickStamina, swings * HoeWear, pick * PickWear,
                swings * PlaceDelay + pick * PickSeconds, Returned(pickVolume, yieldVolume));
        }

        private int Returned(float pickVolume, float yieldVolume)
        {
            if (!Yield.Item || PickVolume <= 0f)
            {
                return 0;
            }
            // At max depth all dug volume counts, otherwise only the yield volume. Example: volume
            // 3 at 0.5 per hit is 6 hits, which at 2 per hit returns 12.
            return Mathf.FloorToInt((Yield.AtMaxDepth ? pickVolume : yieldVolume) / PickVolume * Yield.PerHit);
        }

        private Shortage Check(Cost cost)
        {
            // The order of these tests decides which shortage is reported when several apply.
            if (cost.Stamina > Stamina)
            {
                return Shortage.Stamina;
            }
            if (cost.HoeWear > HoeDurability)
            {
                return Shortage.HoeWear;
            }
            if (cost.PickWear > PickDurability)
            {
                return Shortage.PickaxeWear;
            }
            if (cost.Stone > Stone)
            {
                return Shortage.Stone;
            }
            return Shortage.None;
        }

        /// <summary>
        /// Vertices taken from the player outward until one no longer fits, so the nearest work
        /// always lands first.
        /// </summary>
        public (Cost Cost, Shortage Shortage) Select(AreaPlan plan, Vector3 player, VanillaRates rates,
            Func<VertexPlan, bool> allowed = null)
        {
            // Every vertex's Selected is cleared first, so only vertices taken by this call end up
            // selected.
            wanted.Clear();
            foreach (VertexPlan vertex in plan.Vertices)
            {
                vertex.Selected = false;
                if (vertex.Wanted && (allowed == null || allowed(vertex)))
                {
                    wanted.Add(vertex);
                }
            }
            // Sorted by squared horizontal distance; height is ignored.
            wanted.Sort((a, b) => Flat(a.Point - player).CompareTo(Flat(b.Point - player)));

            // The cost of nothing, which is returned with the shortage if even the nearest vertex
            // does not fit.
            Cost last = CostOf(0, 0f, 0f, 0f, rates);
            int vertices = 0;
            float stone = 0f, pick = 0f, yielded = 0f;
            foreach (VertexPlan vertex in wanted)
            {
                // Cost is recomputed from the running totals rather than summed, because swing
                // counts are rounded up only on totals.
                Cost next = CostOf(vertices + 1, stone + vertex.StoneVolume, pick + vertex.PickVolume,
                    yielded + vertex.YieldVolume, rates);
                Shortage shortage = Check(next);
                if (shortage != Shortage.None)
                {
                    // Stops at the first vertex that does not fit instead of skipping it, so the
                    // selection is always the nearest run of wanted vertices.
                    return (last, shortage);
                }
                vertex.Selected = true;
                vertices++;
                stone += vertex.StoneVolume;
                pick += vertex.PickVolume;
                yielded += vertex.YieldVolume;
                last = next;
            }
            return (last, Shortage.None);
        }

        private static float Flat(Vector3 v) => v.x * v.x + v.z * v.z;
    }
}
