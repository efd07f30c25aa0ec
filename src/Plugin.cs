using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace LevelEasily
{
    /// <summary>
    /// Levels a rectangle of land to one height, for the cost the manual work would have: hoe swings from the vanilla
    /// piece, pickaxe hits counted from the inventory, and stone handed over when raising. The player picks the top
    /// surface of a building piece under the cursor, or the ground under them, as the target.
    /// </summary>
    [BepInPlugin(Guid, "LevelEasily", "0.2.0")]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used as both the plugin id and the Harmony id.
        /// </summary>
        private const string Guid = "DraraRix.LevelEasily";
        private const string PieceName = "LevelEasily_LevelArea";

        /// <summary>Deviation from the target at which the gauge shows its full colour.</summary>
        private const float FullColourDeviation = 1f;
        /// <summary>Farthest the cursor raycast reaches.</summary>
        private const float AimDistance = 50f;
        /// <summary>Seconds between re-measures while the area stays put.</summary>
        private const float MeasureInterval = 0.5f;
        /// <summary>Rounding noise below this in a target is treated as the same target, so the plan is not redone.</summary>
        private const float TargetTolerance = 0.02f;
        /// <summary>Vanilla delay before a tool use counts, for the animation to show the hit when it does.</summary>
        private const float ClaimWait = 0.5f;
        /// <summary>Horizontal room kept around a player inside the area, so nobody is buried when the ground rises.</summary>
        private const float PlayerClearance = 1.5f;
        /// <summary>How far the ground under a player inside the area may rise without the level being refused.</summary>
        private const float PlayerSafeRise = 0.5f;
        /// <summary>Most hoe swings and pickaxe hits played per level, even if the level paid for more.</summary>
        private const int MaxWorkSounds = 6;
        /// <summary>Shortest wait between hits, whatever the level is paying for.</summary>
        private const float MinWorkSoundSpacing = 0.3f;
        /// <summary>Longest wait between hits, however few points the level is paying for.</summary>
        private const float MaxWorkSoundSpacing = 0.7f;

        private static Plugin instance;

        /// <summary>Size of the area in metres.</summary>
        private Vector2Int size = new Vector2Int(4, 4);
        private ConfigEntry<KeyboardShortcut> lockKey;
        private ConfigEntry<KeyboardShortcut> raiseKey;
        private ConfigEntry<KeyboardShortcut> lowerKey;
        private ConfigEntry<KeyboardShortcut> widerKey;
        private ConfigEntry<KeyboardShortcut> narrowerKey;
        private ConfigEntry<KeyboardShortcut> longerKey;
        private ConfigEntry<KeyboardShortcut> shorterKey;
        private ConfigEntry<float> step;
        private ConfigEntry<float> pickaxeSeconds;
        private ConfigEntry<float> staminaDiscount;
        private ConfigEntry<int> maxSize;
        private ConfigEntry<bool> preserveSoil;
        private int aimMask;
        private int pieceMask;
        private VanillaRates rates;
        private GaugeMesh preview;
        private AreaPlan plan;
        private Budget budget;
        private Cost cost;
        private Shortage shortage;
        private float lastMeasure;
        private bool working;

        /// <summary>Height locked with the lock key, None while the target follows the aim.</summary>
        private float? lockedHeight;
        /// <summary>Grid corner locked with the lock key, None while the area follows the cursor.</summary>
        private Vector2Int? gridAnchor;

        /// <summary>The readout under the cursor, with the costs and what cannot be levelled.</summary>
        private string readout;
        private GUIStyle readoutStyle;

        private void Awake()
        {
            instance = this;
            this.lockKey = Config.Bind("Keys", "Lock", new KeyboardShortcut(KeyCode.L),
                "Locks the target height (top surface of the building piece under the cursor, otherwise the ground under " +
                "the player) and the area grid. Press again to unlock.");
            this.raiseKey = Config.Bind("Keys", "Raise target", new KeyboardShortcut(KeyCode.PageUp));
            this.lowerKey = Config.Bind("Keys", "Lower target", new KeyboardShortcut(KeyCode.PageDown));
            this.widerKey = Config.Bind("Keys", "Wider", new KeyboardShortcut(KeyCode.RightArrow));
            this.narrowerKey = Config.Bind("Keys", "Narrower", new KeyboardShortcut(KeyCode.LeftArrow));
            this.longerKey = Config.Bind("Keys", "Longer", new KeyboardShortcut(KeyCode.UpArrow));
            this.shorterKey = Config.Bind("Keys", "Shorter", new KeyboardShortcut(KeyCode.DownArrow));
            this.step = Config.Bind("Keys", "Height step", 0.1f, "How many metres one key press moves the target.");
            this.maxSize = Config.Bind("Area", "Largest side", 16, new ConfigDescription(
                "Largest length of an area side in metres.", new AcceptableValueRange<int>(1, 32)));
            this.preserveSoil = Config.Bind("Area", "Preserve cultivated and paved ground", true,
                "Levels cultivated and paved ground but does not paint it over with dirt.");
            this.pickaxeSeconds = Config.Bind("Cost", "Pickaxe hit time", 1f, new ConfigDescription(
                "How many seconds one counted pickaxe hit blocks the hoe for.", new AcceptableValueRange<float>(0f, 5f)));
            this.staminaDiscount = Config.Bind("Cost", "Stamina discount", 0.3f, new ConfigDescription(
                "How much less stamina hoe swings and pickaxe hits cost compared with manual work (0.3 = 30 % less).",
                new AcceptableValueRange<float>(0f, 1f)));
            // The aim mask includes terrain so the cursor stops on the ground; the piece mask used
            // for measuring leaves terrain out.
            this.aimMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "terrain");
            this.pieceMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid");
            PrefabManager.OnVanillaPrefabsAvailable += AddLevelAreaPiece;
            new Harmony(Guid).PatchAll();
        }

        private void AddLevelAreaPiece()
        {
            // Unsubscribes first, so the piece is added only once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddLevelAreaPiece;
            this.rates = VanillaRates.FromHoe(
                PrefabManager.Cache.GetPrefab<ItemDrop>("Hoe").m_itemData.m_shared.m_buildPieces, Logger);
            // the vanilla marker circles are dropped; the plugin projects its own mesh instead
            var visual = PrefabManager.Instance.CreateClonedPrefab(PieceName, rates.LevelPiece.gameObject);
            foreach (var vanilla in visual.GetComponentsInChildren<CircleProjector>(true))
            {
                // Removed immediately, so the components are gone before the piece is registered
                // below.
                UnityEngine.Object.DestroyImmediate(vanilla);
            }
            // the piece would otherwise render a hoe-levelling disc in place of the gauge
            foreach (var renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = false;
            }
            PieceManager.Instance.AddPiece(new CustomPiece(visual, fixReference: false,
                new PieceConfig
                {
                    Name = "Level area",
                    Description = "Levels a rectangle snapped to the metre grid to the target height with one click. Costs as much as the manual work would: hoe swings, pickaxe hits from your inventory and stone for filling." +
                                  "\nArrows: size · L: lock height and grid · PageUp/PageDown: move target",
                    PieceTable = "Hoe",
                }));
        }

        /// <summary>Whether a build piece is this mod's own.</summary>
        private static bool IsAreaPiece(Piece piece) => piece && piece.name == PieceName;

        private void Update()
        {
            var player = Player.m_localPlayer;
            var ghost = player ? player.m_placementGhost : null;
            // Clearing the plan also hides the readout in OnGUI and makes BeginLevel do nothing.
            if (!ghost || !ghost.activeSelf || !IsAreaPiece(player.GetSelectedPiece()) || player.GetRightItem() == null)
            {
                this.plan = null;
                // Hidden rather than destroyed, so the mesh is reused when the piece is chosen
                // again.
                this.preview?.SetVisible(false);
                return;
            }
            if (AcceptsInput())
            {
                HandleKeys(player);
            }
            this.budget = Budget.Of(player, this.rates, this.pickaxeSeconds.Value, this.staminaDiscount.Value);
            var area = SnapArea(ghost.transform.position);
            var ground = GroundUnder(player);
            var target = this.lockedHeight ?? ground;
            // a target that cuts at or below the surface under the player is a free fill: it meets the ground they stand on,
            // so the surplus heaps up there and no rock is needed to raise anything
            var freeFill = target <= ground + AreaPlan.ChangeThreshold;
            var pickaxeMatters = this.budget.Pickaxe != null;
            // Measured again after the interval even when nothing moved, so terrain changed by
            // someone else still shows.
            if (this.plan == null || this.plan.Area != area || Mathf.Abs(this.plan.Target - target) > TargetTolerance ||
                this.plan.FreeFill != freeFill || Time.time - this.lastMeasure > MeasureInterval)
            {
                this.plan = AreaPlan.Measure(area, target, freeFill, pickaxeMatters, ghost, this.pieceMask);
                this.lastMeasure = Time.time;
            }
            (this.cost, this.shortage) = this.budget.Select(this.plan, player.transform.position, this.rates);
            this.readout = Readout();
            if (this.preview == null)
            {
                this.preview = new GaugeMesh();
            }
            this.preview.SetVisible(true);
            this.preview.Rebuild(this.plan.Vertices.Select(v => (v.Point, ColourFor(v))));
        }

        private void OnGUI()
        {
            if (this.plan == null)
            {
                return;
            }
            if (this.readoutStyle == null)
            {
                this.readoutStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperCenter,
                    fontSize = 18,
                };
            }
            GUI.Label(new Rect(Screen.width / 2f - 450f, Screen.height / 2f + 40f, 900f, 160f), this.readout, this.readoutStyle);
        }

        // region input

        /// <summary>Whether nothing is in front of the game that the keys ought to reach.</summary>
        private static bool AcceptsInput() =>
            !Console.IsVisible() && (!Chat.instance || !Chat.instance.HasFocus()) && !TextInput.IsVisible() &&
            !Menu.IsVisible() && !InventoryGui.IsVisible() && !Hud.IsPieceSelectionVisible();

        /// <summary>
        /// Reads the lock and resize keys.
        /// </summary>
        private void HandleKeys(Player player)
        {
            var forward = GameCamera.instance.transform.forward;
            var across = Steps(this.widerKey, this.narrowerKey);
            var along = Steps(this.longerKey, this.shorterKey);
            // The keys follow the camera: facing mostly along z, wider and narrower change the x
            // side; facing mostly along x, they change the z side.
            this.size += Mathf.Abs(forward.z) >= Mathf.Abs(forward.x) ? new Vector2Int(across, along) : new Vector2Int(along, across);
            // Keeps each side between 1 and the configured largest side. A lowered limit only
            // takes effect on the next pass through here.
            this.size.Clamp(Vector2Int.one, Vector2Int.one * this.maxSize.Value);
            if (this.lockKey.Value.IsDown())
            {
                // The lock key toggles: the first press takes the aimed height, the next press
                // drops both the height and the grid.
                this.lockedHeight = this.lockedHeight == null ? AimedHeight(player) : null;
                // The anchor comes from the plan built last frame, so the grid locks where the
                // area was last shown; with no plan yet the grid keeps following the cursor.
                this.gridAnchor = this.lockedHeight == null ? null : this.plan?.Area.min;
            }
            var move = Steps(this.raiseKey, this.lowerKey);
            if (move == 0)
            {
                return;
            }
            // Any nudge also locks the height, starting from the ground under the player. Example:
            // ground 30.0 m and a step of 0.1 give 30.1 m after one PageUp.
            this.lockedHeight = (this.lockedHeight ?? GroundUnder(player)) + move * this.step.Value;
            // Only sets the grid if none is locked yet, so nudging never moves a locked grid.
            this.gridAnchor ??= this.plan?.Area.min;
        }

        /// <summary>Steps one key's way bigger, the other's smaller.</summary>
        private static int Steps(ConfigEntry<KeyboardShortcut> up, ConfigEntry<KeyboardShortcut> down) =>
            (up.Value.IsDown() ? 1 : 0) - (down.Value.IsDown() ? 1 : 0);

        private static float GroundUnder(Player player) => ZoneSystem.instance.GetGroundHeight(player.transform.position);

        /// <summary>
        /// The top surface of the building piece the cursor is over, or the ground under the player if the cursor is over
        /// nothing. Taken from the actual surface so the target is exact, not a player's guess. The top is shut off from
        /// above first, because the same vertical line crosses the piece again at every face.
        /// </summary>
        private float AimedHeight(Player player)
        {
            var view = GameCamera.instance.transform;
            if (!Physics.Raycast(view.position, view.forward, out var hit, AimDistance, this.aimMask) ||
                !hit.collider.GetComponentInParent<Piece>())
            {
                return GroundUnder(player);
            }
            var bounds = hit.collider.bounds;
            // Casts down from 1 m above the top of the collider's bounds, over the whole height
            // plus 1 m below. Collider.Raycast tests only this collider, so nothing else can be
            // hit.
            var down = new Ray(new Vector3(hit.point.x, bounds.max.y + 1f, hit.point.z), Vector3.down);
            // If the downward cast misses this collider, the cursor hit point is used as the
            // height.
            return hit.collider.Raycast(down, out var top, bounds.size.y + 2f) ? top.point.y : hit.point.y;
        }

        /// <summary>The area the target points at: the piece's anchor cell when nothing is locked, the locked grid otherwise.</summary>
        private RectInt SnapArea(Vector3 cursor)
        {
            // Centres the area on the cursor. With the cursor at x 10.3 and a side of 4: 10.3 − 2
            // = 8.3 rounds to 8, so the area spans 8 to 12.
            var origin = new Vector2Int(Mathf.RoundToInt(cursor.x - this.size.x / 2f), Mathf.RoundToInt(cursor.z - this.size.y / 2f));
            if (this.gridAnchor is Vector2Int anchor)
            {
                // Snaps to whole area widths from the locked corner, so successive areas tile
                // without overlap. With the anchor at 0, a side of 4 and an origin of 9: 9 / 4 =
                // 2.25 rounds to 2, giving 8.
                origin = anchor + Vector2Int.RoundToInt(new Vector2((float)(origin.x - anchor.x) / this.size.x, (float)(origin.y - anchor.y) / this.size.y)) * this.size;
            }
            return new RectInt(origin, this.size);
        }

        // endregion
        // region the projection

        private static readonly Color Level = new Color(0.2f, 0.95f, 0.30f, 0.9f);
        private static readonly Color TooHigh = new Color(1f, 0.10f, 0.10f, 0.9f);
        private static readonly Color TooLow = new Color(0.10f, 0.35f, 1f, 0.9f);
        private static readonly Color OutOfReach = new Color(0.75f, 0.20f, 1f, 0.9f);
        private static readonly Color UnderPiece = new Color(0.55f, 0.55f, 0.55f, 0.9f);
        private static readonly Color NoPickaxe = new Color(0.4f, 0f, 0f, 0.9f);
        private static readonly Color Unaffordable = new Color(0.15f, 0.15f, 0.15f, 0.9f);

        /// <summary>
        /// A point off the target is tinted between white and its full colour, reaching the full colour at
        /// <see cref="FullColourDeviation"/>: red above, blue below, purple beyond the ±8 m reach, grey under a building,
        /// dark red where a pickaxe is needed. A point the player will not pay for is darkened towards grey.
        /// </summary>
        private static Color ColourFor(VertexPlan v)
        {
            switch (v.State)
            {
                case VertexState.UnderPiece: return UnderPiece;
                case VertexState.NeedsPickaxe: return NoPickaxe;
                case VertexState.Level: return v.Unreachable ? OutOfReach : Level;
            }
            // The tint starts at 40 % at 1 cm off and reaches full colour at about 1.01 m; Lerp
            // clamps t beyond that. A negative rise means the ground is above the target, shown
            // red. Example: rise −0.5 gives t ≈ 0.49 and about 69 % red.
            var full = v.Unreachable ? OutOfReach : Color.Lerp(Color.white, v.Rise < 0f ? TooHigh : TooLow, Mathf.Lerp(0.4f, 1f, (Mathf.Abs(v.Rise) - AreaPlan.ChangeThreshold) / FullColourDeviation));
            // Points the budget does not cover are pulled 70 % towards the dark unaffordable
            // colour.
            return v.Selected ? full : Color.Lerp(full, Unaffordable, 0.7f);
        }

        // endregion
        // region the readout

        /// <summary>The words for what a skipped level is short of.</summary>
        private static string ShortageText(Shortage reason) => reason switch
        {
            Shortage.Stamina => "not enough stamina",
            Shortage.HoeWear => "the hoe would break",
            Shortage.PickaxeWear => "the pickaxe would break",
            Shortage.Stone => "not enough stone",
            _ => "",
        };

        /// <summary>
        /// What one click would cost, broken down the way the player would acquire it: stamina, hoe hits,
        /// pickaxe hits, carried stone, and what a clean cut brings back. Unreachable points and points under a building
        /// are not part of the price, and the line says so.
        /// </summary>
        private string Readout()
        {
            var text = new System.Text.StringBuilder();
            text.Append($"{this.size.x} × {this.size.y} m · target {this.plan.Target:0.00} m");
            if (this.lockedHeight != null)
            {
                text.Append(" · locked");
            }
            // a target below the water level leaves the levelled ground under water
            if (this.plan.Target < ZoneSystem.instance.m_waterLevel)
            {
                text.Append(" · below sea level");
            }
            text.AppendLine();
            var wanted = this.plan.Vertices.Count(v => v.Wanted);
            if (working)
            {
                text.AppendLine("levelling…");
            }
            else if (wanted == 0)
            {
                text.AppendLine("nothing to level");
            }
            else
            {
                text.Append($"hoe {this.cost.AllSwings}× · pickaxe {this.cost.PickHits}× · stone {this.cost.Stone} · stamina {this.cost.Stamina:0} · {this.cost.Seconds:0.#} s");
                if (this.cost.Returned > 0)
                {
                    text.Append($" · you dig up {this.cost.Returned}× {Localization.instance.Localize(this.budget.Yield.Item.m_itemData.m_shared.m_name)}");
                }
                text.AppendLine();
                text.Append($"wear: hoe {this.cost.HoeWear:0.#}");
                if (this.cost.PickHits > 0)
                {
                    text.Append($", {Localization.instance.Localize(this.budget.Pickaxe.m_shared.m_name)} {this.cost.PickWear:0.#}");
                }
                if (this.cost.Vertices < wanted)
                {
                    text.Append($" · levels {this.cost.Vertices} of {wanted} points ({ShortageText(this.shortage)})");
                }
                text.AppendLine();
            }
            var skipped = new List<string>();
            var underPiece = this.plan.Count(VertexState.UnderPiece);
            var needsPickaxe = this.plan.Count(VertexState.NeedsPickaxe);
            var outOfReach = this.plan.Vertices.Count(v => v.Unreachable);
            if (underPiece > 0)
            {
                skipped.Add($"under building {underPiece}");
            }
            if (needsPickaxe > 0)
            {
                skipped.Add($"no pickaxe {needsPickaxe}");
            }
            if (outOfReach > 0)
            {
                skipped.Add($"out of reach ±8 m {outOfReach}");
            }
            if (skipped.Count > 0)
            {
                text.AppendLine("skipped: " + string.Join(" · ", skipped));
            }
            text.Append($"{Hint(this.narrowerKey)}/{Hint(this.widerKey)} width · {Hint(this.shorterKey)}/{Hint(this.longerKey)} length · {Hint(this.lockKey)} lock · {Hint(this.raiseKey)}/{Hint(this.lowerKey)} height");
            return text.ToString();
        }

        /// <summary>A key's binding as written on screen.</summary>
        private static string Hint(ConfigEntry<KeyboardShortcut> key) => key.Value.ToString();

        // endregion
        // region levelling

        /// <summary>
        /// Starts levelling the shown area, or tells the player why it cannot be levelled.
        /// </summary>
        private void BeginLevel(Player player)
        {
            // The working flag stops a second click from starting another level during the claim
            // wait; budget is null until the first Update.
            if (this.working || this.plan == null || this.budget == null)
            {
                return;
            }
            if (this.cost.Vertices == 0)
            {
                if (this.shortage == Shortage.Stamina)
                {
                    Hud.instance.StaminaBarEmptyFlash();
                }
                // A shortage is reported first, then a missing pickaxe, otherwise the area counts
                // as level.
                var reason = this.shortage != Shortage.None ? Capitalise(ShortageText(this.shortage)) :
                    this.plan.Count(VertexState.NeedsPickaxe) > 0 ? "You need a pickaxe in your inventory" : "The area is already level";
                Refuse(player, reason);
                return;
            }
            // Checked here to refuse at once, and again in the routine after the wait.
            var blocked = Blocker(player, this.plan);
            if (blocked != null)
            {
                Refuse(player, blocked);
                return;
            }
            StartCoroutine(LevelRoutine(player, this.plan.Area, this.plan.Target, this.plan.FreeFill));
        }

        /// <summary>Why the land may not be levelled right now, or null if it may.</summary>
        private static string Blocker(Player player, AreaPlan area)
        {
            foreach (var vertex in TerrainWriter.Touched(area))
            {
                if (Location.IsInsideNoBuildLocation(vertex.Point))
                {
                    return "$msg_nobuildzone";
                }
                // The silent check finds a blocked point; the second call exists only to flash
                // that ward once.
                if (!PrivateArea.CheckAccess(vertex.Point, 0f, flash: false, wardCheck: false))
                {
                    PrivateArea.CheckAccess(vertex.Point, 0f, flash: true, wardCheck: false);
                    return "$msg_privatezone";
                }
            }
            return OtherPlayerInTheWay(player, area) ? "Another player is standing in the area" : null;
        }

        /// <summary>Whether another player is standing where the level would raise their ground under them.</summary>
        private static bool OtherPlayerInTheWay(Player self, AreaPlan area)
        {
            foreach (var player in Player.GetAllPlayers())
            {
                if (!player || player == self)
                {
                    continue;
                }
                var position = player.transform.position;
                foreach (var vertex in area.Vertices)
                {
                    // Only paid points raised by more than the safe rise count; lowering or a
                    // small rise never blocks.
                    if (!vertex.Selected || vertex.Rise <= PlayerSafeRise)
                    {
                        continue;
                    }
                    var offset = vertex.Point - position;
                    // Horizontal distance only, so a player standing above or below still blocks.
                    // The clearance squared is 2.25.
                    if (offset.x * offset.x + offset.z * offset.z < PlayerClearance * PlayerClearance)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private IEnumerator LevelRoutine(Player player, RectInt area, float target, bool freeFill)
        {
            var hoe = player.GetRightItem();
            // Pushed ahead by the wait, so the tool is not used again while the claim settles.
            player.m_lastToolUseTime = Time.time + ClaimWait;
            this.working = true;
            try
            {
                // StartCoroutine runs this body at once up to the first yield, so this.plan is
                // still the plan BeginLevel just checked; after the wait below only the copied
                // area, target and free-fill flag are used.
                var claimed = TerrainWriter.Claim(this.plan);
                if (claimed == null)
                {
                    Refuse(player, "The terrain cannot be modified here right now");
                    yield break;
                }
                yield return new WaitForSeconds(ClaimWait);
                // Stops without charging anything if the player left, died or put the hoe away
                // during the wait; Charge has not run yet.
                if (!player || player != Player.m_localPlayer || player.IsDead() || player.GetRightItem() != hoe)
                {
                    yield break;
                }
                if (!TerrainWriter.Ready(claimed))
                {
                    Refuse(player, "Another player is modifying the terrain here");
                    yield break;
                }
                // Budget and terrain are measured again after the wait, since stamina, inventory
                // and the ground may have changed meanwhile; only vertices the claim covers can be
                // paid for.
                var paidFrom = Budget.Of(player, this.rates, this.pickaxeSeconds.Value, this.staminaDiscount.Value);
                var remeasured = AreaPlan.Measure(area, target, freeFill, paidFrom.Pickaxe != null, player.m_placementGhost, this.pieceMask);
                var (paid, reason) = paidFrom.Select(remeasured, player.transform.position, this.rates, v => TerrainWriter.Covers(claimed, v));
                if (paid.Vertices == 0)
                {
                    Refuse(player, reason != Shortage.None ? Capitalise(ShortageText(reason)) : "The area is already level");
                    yield break;
                }
                var blocked = Blocker(player, remeasured);
                if (blocked != null)
                {
                    Refuse(player, blocked);
                    yield break;
                }
                // Charge runs even if Write throws, so a write that fails part way is still paid
                // for in full.
                try
                {
                    TerrainWriter.Write(remeasured, claimed, this.preserveSoil.Value);
                }
                finally
                {
                    Charge(player, paidFrom, paid);
                }
                // the paid swings and hits are heard over the time the work takes
                StartCoroutine(PlayWork(player, hoe, paidFrom, paid, remeasured));
                // Assuming the vanilla check compares the time since this value with the place
                // delay, the hoe stays blocked for paid.Seconds in all: with 6 s paid and a 0.4 s
                // place delay the value is now + 5.6.
                player.m_lastToolUseTime = Time.time + Mathf.Max(0f, paid.Seconds - player.m_placeDelay);
                // so the plan is measured again from the written terrain
                this.plan = null;
                // the grass is reset once the terrain change has taken effect
                StartCoroutine(ResetGrassLater(remeasured));
            }
            finally
            {
                // Cleared in finally, so every early exit and any exception ends the working
                // state.
                this.working = false;
            }
        }

        /// <summary>
        /// The sounds and effects of the level: up to <see cref="MaxWorkSounds"/> each of pickaxe hits, stone placements
        /// and hoe swings at random levelled points, spread over the time the level took, with a spacing kept between
        /// <see cref="MinWorkSoundSpacing"/> and <see cref="MaxWorkSoundSpacing"/>.
        /// </summary>
        private IEnumerator PlayWork(Player player, ItemDrop.ItemData hoe, Budget paidFrom, Cost paid, AreaPlan written)
        {
            var beats = new List<(Vector3 at, Action<Vector3> play)>();
            var selectedTiles = written.Vertices.Where(v => v.Selected).ToList();
            var pickedTiles = selectedTiles.Where(v => v.PickVolume > 0f).ToList();
            var stonedTiles = selectedTiles.Where(v => v.StoneVolume > 0f).ToList();
            var digOp = paidFrom.Pickaxe != null ? this.rates.DigOp(paidFrom.Pickaxe) : null;
            // At least one hoe swing is played even when none was paid for, so the list below is
            // never empty.
            var hoes = Mathf.Clamp(paid.HoeSwings, 1, MaxWorkSounds);
            var picks = paidFrom.Pickaxe != null ? Mathf.Min(paid.PickHits, MaxWorkSounds) : 0;
            var rocks = Mathf.Min(paid.RaiseSwings, MaxWorkSounds);
            // Each round adds a pickaxe hit, a stone and a hoe swing in turn, so the kinds
            // interleave; at most 18 beats.
            for (var swing = 0; swing < Mathf.Max(hoes, Mathf.Max(picks, rocks)); swing++)
            {
                if (swing < picks)
                {
                    beats.Add((RandomPoint(pickedTiles), at =>
                    {
                        paidFrom.Pickaxe.m_shared.m_hitTerrainEffect.Create(at, Quaternion.identity);
                        paidFrom.Pickaxe.m_shared.m_attack.m_hitTerrainEffect.Create(at, Quaternion.identity);
                        if (digOp)
                        {
                            digOp.m_onPlacedEffect.Create(at, Quaternion.identity);
                        }
                    }));
                }
                if (swing < rocks)
                {
                    beats.Add((RandomPoint(stonedTiles), at =>
                    {
                        this.rates.RaisePiece.m_placeEffect.Create(at, Quaternion.identity);
                        this.rates.RaiseOp.m_onPlacedEffect.Create(at, Quaternion.identity);
                    }));
                }
                if (swing < hoes)
                {
                    beats.Add((RandomPoint(selectedTiles), at =>
                    {
                        this.rates.LevelPiece.m_placeEffect.Create(at, Quaternion.identity);
                        this.rates.LevelOp.m_onPlacedEffect.Create(at, Quaternion.identity);
                        hoe.m_shared.m_buildEffect.Create(player.transform.position, Quaternion.identity);
                    }));
                }
            }
            player.FaceLookDirection();
            // beats.Count is at least 1, so there is no division by zero. Example: 6 s over 8
            // beats gives 0.75 s, clamped to 0.7 s.
            var spacing = Mathf.Clamp(paid.Seconds / beats.Count, MinWorkSoundSpacing, MaxWorkSoundSpacing);
            foreach (var (at, play) in beats)
            {
                if (!player)
                {
                    yield break;
                }
                // the hoe's swing animation plays while the hoe is still in hand
                if (player.GetRightItem() == hoe)
                {
                    player.m_zanim.SetTrigger(hoe.m_shared.m_attack.m_attackAnimation);
                }
                play(at);
                yield return new WaitForSeconds(spacing);
            }
        }

        /// <summary>A random place among the levelled vertices, so a sound or a cloud lands under the hoe rather than at one corner.</summary>
        private static Vector3 RandomPoint(List<VertexPlan> vertices)
        {
            // The int overload of Range excludes the upper bound, so the index stays inside the
            // list.
            var vertex = vertices[UnityEngine.Random.Range(0, vertices.Count)];
            // Played at the new surface height rather than the old ground.
            return new Vector3(vertex.Point.x, vertex.Goal, vertex.Point.z);
        }

        /// <summary>Draws what the level cost from the bodies that pay for it: hoe stamina and hit wear on the hoe, pickaxe wear on the pick, carried stone.</summary>
        private void Charge(Player player, Budget paidFrom, Cost paid)
        {
            player.UseStamina(paid.Stamina);
            if (paidFrom.Hoe.m_shared.m_useDurability)
            {
                // Durability is clamped at zero and never goes negative.
                paidFrom.Hoe.m_durability = Mathf.Max(0f, paidFrom.Hoe.m_durability - paid.HoeWear);
            }
            if (paid.PickHits > 0 && paidFrom.Pickaxe.m_shared.m_useDurability)
            {
                paidFrom.Pickaxe.m_durability = Mathf.Max(0f, paidFrom.Pickaxe.m_durability - paid.PickWear);
            }
            // Players without placement cost keep their stone, but stamina and wear are still
            // charged.
            if (paid.Stone > 0 && !player.m_noPlacementCost)
            {
                player.GetInventory().RemoveItem(this.rates.Stone.m_itemData.m_shared.m_name, paid.Stone);
            }
            if (paid.Returned > 0)
            {
                GiveDugItems(player, paidFrom.Yield.Item, paid.Returned);
            }
        }

        /// <summary>
        /// Hands over what a cut turned up: into the inventory through the vanilla add path where it fits, dropped at the
        /// player's feet where it does not.
        /// </summary>
        private static void GiveDugItems(Player player, ItemDrop item, int amount)
        {
            var inventory = player.GetInventory();
            var gifted = 0;
            // Counts one item at a time how many still fit.
            while (gifted < amount && inventory.CanAddItem(item.gameObject, gifted + 1))
            {
                gifted++;
            }
            if (gifted > 0)
            {
                inventory.AddItem(item.gameObject, gifted);
            }
            // At least 1, so a stack size of 0 cannot loop forever. Example: 130 left with stacks
            // of 50 drops 50, 50 and 30.
            var stack = Mathf.Max(1, item.m_itemData.m_shared.m_maxStackSize);
            for (var left = amount - gifted; left > 0; left -= stack)
            {
                var drop = UnityEngine.Object.Instantiate(item.gameObject, player.transform.position + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>();
                drop.m_itemData.m_stack = Mathf.Min(left, stack);
            }
            // The message reports the whole amount, the dropped part included.
            player.Message(MessageHud.MessageType.TopLeft, $"+{amount} {Localization.instance.Localize(item.m_itemData.m_shared.m_name)}");
        }

        /// <summary>Resets the grass over the levelled area once the terrain change has taken effect.</summary>
        private IEnumerator ResetGrassLater(AreaPlan levelled)
        {
            // two frames for the terrain to update
            yield return null;
            yield return null;
            // The world may have unloaded within the two frames.
            if (ClutterSystem.instance)
            {
                // One metre beyond the half diagonal, so grass at the edges and corners is reset
                // too.
                ClutterSystem.instance.ResetGrass(levelled.Centre, levelled.HalfDiagonal + 1f);
            }
        }

        /// <summary>Capitalises the first letter, for messages shown to the player.</summary>
        private static string Capitalise(string text) => text.Length == 0 ? text : char.ToUpper(text[0]) + text.Substring(1);

        /// <summary>Refuses the press with a message to the player only.</summary>
        private static void Refuse(Player player, string message) => player.Message(MessageHud.MessageType.Center, message);

        // endregion
        /// <summary>
        /// Levels the area in place of placing the mod's piece. Other pieces and placements that are not valid go the
        /// ordinary way, so the vanilla refusal is shown for them.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        private static class TryPlacePiecePatch
        {
            private static bool Prefix(Player __instance, Piece piece, ref bool __result)
            {
                if (!IsAreaPiece(piece))
                {
                    return true;
                }
                // For any other player nothing is placed and nothing is levelled, and vanilla
                // placement is skipped.
                if (__instance != Player.m_localPlayer)
                {
                    __result = false;
                    return false;
                }
                // Refreshes the ghost first so the status below is current; flashGuardStone makes
                // a blocking ward flash.
                __instance.UpdatePlacementGhost(flashGuardStone: true);
                if (__instance.m_placementStatus != Player.PlacementStatus.Valid)
                {
                    // Invalid placements go the vanilla way so its own refusal is shown.
                    return true;
                }
                instance.BeginLevel(__instance);
                // Reports that nothing was placed; the level itself goes on in the coroutine.
                __result = false;
                return false;
            }
        }
    }
}
