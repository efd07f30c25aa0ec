// Stand-in for the game's own classes (global namespace, public as the publicized game assembly is), which can't be
// had here: the player and inventory, items and build pieces, terrain operations, the HUD and menus, wards and
// no-build zones, with only the members the plug-in and the example use. Effects, animations, messages and grass
// resets are kept in lists instead of being shown.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public sealed class Player : MonoBehaviour
{
    public enum PlacementStatus { Valid, Invalid }

    public static Player m_localPlayer;
    private static readonly List<Player> Players = new List<Player>();

    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public ItemDrop.ItemData m_rightItem;
    public float m_maxPlaceDistance = 8f;
    public float m_placeDelay = 0.4f;
    public float m_lastToolUseTime;
    public bool m_noPlacementCost;
    public float m_health = 100f;
    public float m_stamina = 100f;
    public float m_equipmentAttackStaminaModifier;
    public readonly Dictionary<Skills.SkillType, float> m_skillFactors = new Dictionary<Skills.SkillType, float>();
    public readonly SEMan m_seman = new SEMan();
    public readonly ZSyncAnimation m_zanim = new ZSyncAnimation();
    public readonly Inventory m_inventory = new Inventory(32);

    /// <summary>Every message shown to the player, oldest first.</summary>
    public readonly List<string> m_messages = new List<string>();

    private Piece selectedPiece;

    private void Awake() => Players.Add(this);

    public static List<Player> GetAllPlayers()
    {
        Players.RemoveAll(p => !p);
        return Players;
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public Piece GetSelectedPiece() => selectedPiece;
    public bool IsDead() => m_health <= 0f;
    public float GetStamina() => m_stamina;
    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);
    public float GetBuildStamina() => m_rightItem.m_shared.m_attack.m_attackStamina;
    public float GetPlaceDurability(ItemDrop.ItemData tool) => tool.m_shared.m_useDurabilityDrain;
    public float GetEquipmentAttackStaminaModifier() => m_equipmentAttackStaminaModifier;
    public SEMan GetSEMan() => m_seman;
    public float GetSkillFactor(Skills.SkillType skill) => m_skillFactors.TryGetValue(skill, out var factor) ? factor : 0f;
    public void Message(MessageHud.MessageType type, string msg) => m_messages.Add(msg);

    /// <summary>The stand-in's player has no body to turn towards the camera.</summary>
    public void FaceLookDirection()
    {
    }

    /// <summary>Picks a build piece and puts its ghost where the player stands.</summary>
    public void SetSelectedPiece(Piece piece)
    {
        if (m_placementGhost)
        {
            DestroyImmediate(m_placementGhost);
        }
        selectedPiece = piece;
        m_placementGhost = Instantiate(piece.gameObject, transform.position, Quaternion.identity);
    }

    /// <summary>The ghost can be placed while it is within the player's reach.</summary>
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        var offset = m_placementGhost.transform.position - transform.position;
        // Only the distance to the player decides validity here, and flashGuardStone is ignored.
        // The game's method also moves the ghost to where the player aims and checks the ground
        // and wards.
        m_placementStatus = offset.magnitude <= m_maxPlaceDistance ? PlacementStatus.Valid : PlacementStatus.Invalid;
    }

    /// <summary>Places the piece at the ghost, or refuses an invalid placement.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(false);
        if (m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        // Placing here takes no resources, stamina or tool durability and plays no effect. The
        // game's TryPlacePiece takes the piece's resources unless placement cost is off, and it
        // uses build stamina.
        Instantiate(piece.gameObject, m_placementGhost.transform.position, Quaternion.identity);
        return true;
    }
}

public sealed class SEMan
{
    /// <summary>What the status effects add to an attack's stamina, as a share of its base cost.</summary>
    public float m_attackStaminaModifier;

    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) =>
        staminaUse += baseStaminaUse * m_attackStaminaModifier;
}

public sealed class ZSyncAnimation
{
    public readonly List<string> m_triggers = new List<string>();

    public void SetTrigger(string name) => m_triggers.Add(name);
}

public sealed class Skills
{
    public enum SkillType { None, Pickaxes }
}

public static class Game
{
    public static float m_durabilityRate = 1f;
}

public sealed class Inventory
{
    private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
    private readonly int slots;

    public Inventory(int slots) => this.slots = slots;

    public List<ItemDrop.ItemData> GetAllItems() => items;

    public int CountItems(string name) => Named(name).Sum(i => i.m_stack);

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in Named(name).ToList())
        {
            var taken = Mathf.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0)
            {
                items.Remove(item);
            }
        }
    }

    /// <summary>Whether the stack fits into the free room of the item's stacks and the empty slots.</summary>
    public bool CanAddItem(GameObject prefab, int stack)
    {
        var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        var room = (slots - items.Count) * shared.m_maxStackSize + Named(shared.m_name).Sum(i => shared.m_maxStackSize - i.m_stack);
        return stack <= room;
    }

    /// <summary>Tops up the item's stacks first, then fills empty slots.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        if (!CanAddItem(prefab, amount))
        {
            return false;
        }
        var data = prefab.GetComponent<ItemDrop>().m_itemData;
        foreach (var item in Named(data.m_shared.m_name))
        {
            var added = Mathf.Min(amount, data.m_shared.m_maxStackSize - item.m_stack);
            item.m_stack += added;
            amount -= added;
        }
        for (; amount > 0; amount -= data.m_shared.m_maxStackSize)
        {
            var item = data.Clone();
            item.m_stack = Mathf.Min(amount, data.m_shared.m_maxStackSize);
            items.Add(item);
        }
        return true;
    }

    private IEnumerable<ItemDrop.ItemData> Named(string name) => items.Where(i => i.m_shared.m_name == name);
}

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>A copy gets its own item data, which shares the shared data.</summary>
    internal override Component Clone()
    {
        var copy = (ItemDrop)base.Clone();
        copy.m_itemData = m_itemData.Clone();
        return copy;
    }

    public sealed class ItemData
    {
        public SharedData m_shared = new SharedData();
        public float m_durability;
        public int m_stack = 1;

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public sealed class SharedData
    {
        public string m_name;
        public int m_maxStackSize = 1;
        public bool m_useDurability;
        public float m_useDurabilityDrain;
        public Skills.SkillType m_skillType;
        public Attack m_attack = new Attack();
        public PieceTable m_buildPieces;
        public GameObject m_spawnOnHitTerrain;
        public EffectList m_hitTerrainEffect = new EffectList();
        public EffectList m_buildEffect = new EffectList();
    }
}

public sealed class Attack
{
    public float m_attackStamina;
    public string m_attackAnimation;
    public EffectList m_hitTerrainEffect = new EffectList();
}

public sealed class Piece : MonoBehaviour
{
    public string m_name;
    public string m_description;
    public EffectList m_placeEffect = new EffectList();
    public Requirement[] m_resources = new Requirement[0];

    public sealed class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
    }
}

public sealed class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public sealed class TerrainOp : MonoBehaviour
{
    public Settings m_settings = new Settings();
    public EffectList m_onPlacedEffect = new EffectList();
    public GameObject m_spawnOnPlaced;
    public float m_chanceToSpawn;
    public int m_maxSpawned;
    public bool m_spawnAtMaxLevelDepth;

    public sealed class Settings
    {
        public bool m_level;
        public float m_levelRadius;
        public bool m_raise;
        public float m_raiseRadius;
        public float m_raiseDelta;
    }
}

public sealed class CircleProjector : MonoBehaviour
{
}

public sealed class EffectList
{
    /// <summary>Every effect played, by name, in order.</summary>
    public static readonly List<string> Played = new List<string>();

    public string m_name = "";

    public void Create(Vector3 basePos, Quaternion baseRot) => Played.Add(m_name);
}

public sealed class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public sealed class Localization
{
    public static readonly Localization instance = new Localization();
    private readonly Dictionary<string, string> words = new Dictionary<string, string>();

    public void AddWord(string key, string word) => words[key] = word;

    /// <summary>Replaces each $token with its word, where one is known.</summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => words.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
}

public sealed class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_pieceSelectionShown;
    public int m_staminaBarFlashes;

    private void Awake() => instance = this;

    public static bool IsPieceSelectionVisible() => instance && instance.m_pieceSelectionShown;
    public void StaminaBarEmptyFlash() => m_staminaBarFlashes++;
}

public sealed class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;

    private void Awake() => instance = this;

    public bool HasFocus() => m_focused;
}

public static class Console
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class TextInput
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class Menu
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class InventoryGui
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public sealed class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;
}

public sealed class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    /// <summary>Every grass reset, as its centre and radius.</summary>
    public readonly List<(Vector3 Centre, float Radius)> m_resets = new List<(Vector3, float)>();

    private void Awake() => instance = this;

    public void ResetGrass(Vector3 center, float radius) => m_resets.Add((center, radius));
}

/// <summary>A place where nothing may be built within its radius.</summary>
public sealed class Location : MonoBehaviour
{
    public float m_exteriorRadius = 20f;

    public static bool IsInsideNoBuildLocation(Vector3 point) =>
        FindObjectsOfType<Location>().Any(l => Flat(l.transform.position - point) < l.m_exteriorRadius);

    internal static float Flat(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);
}

/// <summary>Another player's ward: the local player has no access within its radius.</summary>
public sealed class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;
    public int m_flashes;

    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck)
    {
        // Any active ward in range blocks access here. The game skips wards that are not enabled
        // and wards on which the player is permitted.
        var blocking = FindObjectsOfType<PrivateArea>().Where(w => Location.Flat(w.transform.position - point) < w.m_radius + radius).ToList();
        if (flash)
        {
            blocking.ForEach(w => w.m_flashes++);
        }
        return blocking.Count == 0;
    }
}
