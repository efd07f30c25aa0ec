// Plays the host's part over the stand-in world in stubs/: loads the plug-in as BepInEx does, makes the game's prefabs
// available, and drives each job once as a player would, printing what the player sees.
using System.Linq;
using Jotunn.Managers;
using LevelEasily;
using StandIn;
using UnityEngine;

World.LoadPlugin<Plugin>();
var player = World.Create((x, z) => 30f + 0.8f * x);
var hoePieces = PrefabManager.Cache.GetPrefab<ItemDrop>("Hoe").m_itemData.m_shared.m_buildPieces.m_pieces;
// First throws InvalidOperationException when no hoe piece has this name, so the run stops here
// rather than at a later step.
var levelArea = hoePieces.Select(p => p.GetComponent<Piece>()).First(p => p.name == "LevelEasily_LevelArea");
Say($"Hoe build pieces: {string.Join(", ", hoePieces.Select(p => p.name))}");
Say($"\"{levelArea.m_name}\": {levelArea.m_description}\n");

World.Outfit(pickaxe: true, stone: 30);
player.SetSelectedPiece(levelArea);
World.Build(new Vector3(-4f, 29f, 3f), new Vector3(1f, 3f, 1f));
World.Aim(new Vector3(0f, 30f, 3f));
Show("Pointing at the slope in front");
Show("RightArrow: wider", KeyCode.RightArrow);
Show("UpArrow: longer", KeyCode.UpArrow);
World.Aim(new Vector3(-4f, 30.5f, 3f));
Show("L with the camera on the wall: locks its top as the target and the grid", KeyCode.L);
World.Aim(new Vector3(0f, 30f, 3f));
Show("Back at the slope: the area moves by whole areas from the locked grid");
Show("PageUp: target one step up", KeyCode.PageUp);

// The points are read once, before placing, so both height tables sample the same x and z even if
// the gauge's mesh changes after placement.
var points = Markers().Select(m => m.Point).ToList();
Heights("Ground before", points);
Stock("Before");
player.TryPlacePiece(player.GetSelectedPiece());
World.Run(1f);
Heights("Ground after", points);
Stock("After");
World.Run(10f);
Say($"Effects played: {string.Join(", ", EffectList.Played.GroupBy(e => e).Select(g => $"{g.Key} x{g.Count()}"))}");
Show("Looking at the levelled area");
player.TryPlacePiece(player.GetSelectedPiece());
// Last throws when the list is empty, so this needs the second click to have given a message.
Say($"Clicked again: {player.m_messages.Last()}");

static void Say(string text) => System.Console.WriteLine(text);

static void Show(string title, params KeyCode[] keys)
{
    World.Frame(keys);
    Say($"== {title}\n{GUI.LastLabel}\ngauge (rows by z from the top, = level, v too high, ^ too low, ! out of reach, # under a building, P needs a pickaxe, . not affordable):");
    // Markers share a row only when their z values are exactly equal; rows run from the largest z
    // down, and x rises to the right within a row.
    foreach (var row in Markers().GroupBy(m => m.Point.z).OrderByDescending(g => g.Key))
    {
        Say("  " + new string(row.OrderBy(m => m.Point.x).Select(m => Letter(m.Colour)).ToArray()));
    }
    Say("");
}

// The gauge's markers: each is a quad of four vertices around its point, lifted 5 cm.
static (Vector3 Point, Color Colour)[] Markers()
{
    var mesh = GameObject.Find("LevelEasilyPreview").GetComponent<MeshFilter>().sharedMesh;
    return Enumerable.Range(0, mesh.vertices.Length / 4)
        .Select(i => (mesh.vertices[4 * i] + new Vector3(0.15f, -0.05f, 0.15f), mesh.colors[4 * i])).ToArray();
}

// The fixed colours are matched exactly and must come before the fallback. The fallback would read
// the pickaxe colour (0.4, 0, 0) as '.', since max(r, b) is 0.4, and would read the grey as '^'.
// Otherwise (0.9, 0.3, 0.2) gives 'v'.
static char Letter(Color c) =>
    c == new Color(0.2f, 0.95f, 0.30f, 0.9f) ? '=' :
    c == new Color(0.55f, 0.55f, 0.55f, 0.9f) ? '#' :
    c == new Color(0.4f, 0f, 0f, 0.9f) ? 'P' :
    c == new Color(0.75f, 0.20f, 1f, 0.9f) ? '!' :
    System.Math.Max(c.r, c.b) < 0.5f ? '.' :
    c.r > c.b ? 'v' : '^';

static void Heights(string title, System.Collections.Generic.List<Vector3> points)
{
    Say(title + " (rows by z from the top):");
    foreach (var row in points.GroupBy(p => p.z).OrderByDescending(g => g.Key))
    {
        // Each height is right-aligned in six characters with two decimals, so 26.8 prints as '
        // 26.80' and the columns line up from row to row.
        Say("  " + string.Join(" ", row.OrderBy(p => p.x).Select(p => $"{ZoneSystem.instance.GetGroundHeight(p),6:0.00}")));
    }
}

static void Stock(string title)
{
    var player = Player.m_localPlayer;
    var items = player.GetInventory().GetAllItems();
    // Only items that use durability are listed; stone is summed over all its stacks.
    Say($"{title}: stamina {player.GetStamina():0.#}, {string.Join(", ", items.Where(i => i.m_shared.m_useDurability).Select(i => $"{Localization.instance.Localize(i.m_shared.m_name)} durability {i.m_durability:0.#}"))}, " +
        $"stone {player.GetInventory().CountItems("$item_stone")}; messages: {string.Join(" | ", player.m_messages)}\n");
}
