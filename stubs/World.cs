// Stand-in for the game's world and its host, which can't be had here: the vanilla prefabs the plug-in reads (a hoe
// whose build pieces level and raise the ground, stone, a pickaxe that digs stone out of the ground), terrain from a
// height function, the game's singletons and the local player; BepInEx's loading of a plug-in, once per process;
// and the engine's frame loop. The example and the tests drive the plug-in through it.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace StandIn
{
    public static class World
    {
        /// <summary>Seconds each frame moves the clock on.</summary>
        public const float FrameTime = 0.1f;

        private static readonly Dictionary<Type, BaseUnityPlugin> Plugins = new Dictionary<Type, BaseUnityPlugin>();
        private static bool prefabsLoaded;

        /// <summary>Loads the plug-in as BepInEx does: once per process, on an object kept across scenes.</summary>
        public static T LoadPlugin<T>() where T : BaseUnityPlugin
        {
            if (!Plugins.TryGetValue(typeof(T), out var plugin))
            {
                var manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
                Plugins[typeof(T)] = plugin = manager.AddComponent<T>();
            }
            return (T)plugin;
        }

        /// <summary>
        /// Lays the world anew: 3 x 3 heightmaps around the origin on the ground function of world x and z, the game's
        /// singletons, and the local player standing at the origin. The vanilla prefabs are loaded, and announced, the
        /// first time.
        /// </summary>
        public static Player Create(Func<float, float, float> ground)
        {
            foreach (var old in GameObject.Scene.Where(o => !o.kept).ToList())
            {
                UnityEngine.Object.DestroyImmediate(old);
            }
            EffectList.Played.Clear();
            var main = new GameObject("_GameMain");
            main.AddComponent<ZoneSystem>();
            main.AddComponent<Hud>();
            main.AddComponent<ClutterSystem>();
            new GameObject("_GameCamera").AddComponent<GameCamera>();
            for (var x = -64; x <= 64; x += 64)
            {
                for (var z = -64; z <= 64; z += 64)
                {
                    var heightmap = new GameObject("Heightmap").AddComponent<Heightmap>();
                    heightmap.transform.position = new Vector3(x, 0f, z);
                    heightmap.m_baseGround = ground;
                    heightmap.Poke(false);
                }
            }
            Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
            Stand(Player.m_localPlayer, 0f, 0f);
            if (!prefabsLoaded)
            {
                LoadPrefabs();
                prefabsLoaded = true;
                PrefabManager.VanillaPrefabsAvailable();
            }
            return Player.m_localPlayer;
        }

        /// <summary>Puts the hoe in the local player's hand, and a pickaxe and stone into the inventory.</summary>
        public static void Outfit(bool pickaxe, int stone)
        {
            var player = Player.m_localPlayer;
            var inventory = player.GetInventory();
            inventory.AddItem(Prefab("Hoe"), 1);
            player.m_rightItem = inventory.GetAllItems()[0];
            if (pickaxe)
            {
                inventory.AddItem(Prefab("Pickaxe"), 1);
            }
            if (stone > 0)
            {
                inventory.AddItem(Prefab("Stone"), stone);
            }
        }

        /// <summary>Sets the player on the ground at x and z.</summary>
        public static void Stand(Player player, float x, float z) =>
            player.transform.position = new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)), z);

        /// <summary>Points the camera from the local player's eyes at the point and the placement ghost at the ground under it.</summary>
        public static void Aim(Vector3 at)
        {
            var player = Player.m_localPlayer;
            var eyes = player.transform.position + Vector3.up * 1.8f;
            GameCamera.instance.transform.position = eyes;
            GameCamera.instance.transform.forward = (at - eyes).normalized;
            player.m_placementGhost.transform.position = new Vector3(at.x, ZoneSystem.instance.GetGroundHeight(at), at.z);
        }

        /// <summary>A building piece: a solid box on the piece layer.</summary>
        public static Piece Build(Vector3 centre, Vector3 size)
        {
            var building = new GameObject("Wall") { layer = LayerMask.NameToLayer("piece") };
            building.transform.position = centre;
            building.AddComponent<BoxCollider>().size = size;
            return building.AddComponent<Piece>();
        }

        /// <summary>One frame: the clock moves on, the keys are down, then Update, the coroutines that are due, and OnGUI.</summary>
        public static void Frame(params KeyCode[] pressed)
        {
            Time.time += FrameTime;
            Time.frameCount++;
            Input.Down.UnionWith(pressed);
            Send("Update");
            foreach (var coroutine in MonoBehaviour.Running.Where(c => c.Due).ToList())
            {
                if (!coroutine.Step())
                {
                    MonoBehaviour.Running.Remove(coroutine);
                }
            }
            GUI.LastLabel = null;
            Send("OnGUI");
            Input.Down.Clear();
        }

        /// <summary>Runs frames for the seconds given.</summary>
        public static void Run(float seconds)
        {
            for (var end = Time.time + seconds; Time.time < end;)
            {
                Frame();
            }
        }

        private static void Send(string message)
        {
            foreach (var behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.enabled))
            {
                behaviour.Call(message);
            }
        }

        private static GameObject Prefab(string name) => PrefabManager.Cache.GetPrefab<ItemDrop>(name).gameObject;

        private static T NewPrefab<T>(string name) where T : Component
        {
            var prefab = new GameObject(name).AsPrefab();
            PrefabManager.Cache.Add(prefab);
            return prefab.AddComponent<T>();
        }

        private static ItemDrop.SharedData NewItem(string name, string word, int maxStack, float durability)
        {
            var item = NewPrefab<ItemDrop>(name).m_itemData;
            item.m_durability = durability;
            item.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            item.m_shared.m_maxStackSize = maxStack;
            item.m_shared.m_useDurability = durability > 0f;
            item.m_shared.m_useDurabilityDrain = 1f;
            Localization.instance.AddWord("item_" + name.ToLowerInvariant(), word);
            return item.m_shared;
        }

        private static void LoadPrefabs()
        {
            NewItem("Stone", "Stone", 50, 0f);

            var dig = NewPrefab<TerrainOp>("PickaxeDig");
            dig.m_settings.m_raise = true;
            dig.m_settings.m_raiseRadius = 1f;
            dig.m_settings.m_raiseDelta = -0.5f;
            dig.m_spawnOnPlaced = Prefab("Stone");
            dig.m_chanceToSpawn = 0.5f;
            dig.m_maxSpawned = 2;
            dig.m_onPlacedEffect.m_name = "dig";
            var pickaxe = NewItem("Pickaxe", "Pickaxe", 1, 100f);
            pickaxe.m_skillType = Skills.SkillType.Pickaxes;
            pickaxe.m_attack.m_attackStamina = 6f;
            pickaxe.m_attack.m_hitTerrainEffect.m_name = "pickaxe swing";
            pickaxe.m_hitTerrainEffect.m_name = "pickaxe hit";
            pickaxe.m_spawnOnHitTerrain = dig.gameObject;

            var level = NewPrefab<Piece>("LevelGround");
            level.m_placeEffect.m_name = "level placed";
            var levelOp = level.gameObject.AddComponent<TerrainOp>();
            levelOp.m_settings.m_level = true;
            levelOp.m_settings.m_levelRadius = 1.5f;
            levelOp.m_onPlacedEffect.m_name = "level";
            level.gameObject.AddComponent<CircleProjector>();
            level.gameObject.AddComponent<MeshRenderer>();

            var raise = NewPrefab<Piece>("RaiseGround");
            raise.m_placeEffect.m_name = "raise placed";
            raise.m_resources = new[] { new Piece.Requirement { m_resItem = Prefab("Stone").GetComponent<ItemDrop>(), m_amount = 2 } };
            var raiseOp = raise.gameObject.AddComponent<TerrainOp>();
            raiseOp.m_settings.m_raise = true;
            raiseOp.m_settings.m_raiseRadius = 1f;
            raiseOp.m_settings.m_raiseDelta = 0.5f;
            raiseOp.m_onPlacedEffect.m_name = "raise";

            var hoe = NewItem("Hoe", "Hoe", 1, 100f);
            hoe.m_attack.m_attackStamina = 5f;
            hoe.m_attack.m_attackAnimation = "swing";
            hoe.m_buildEffect.m_name = "hoe build";
            hoe.m_buildPieces = NewPrefab<PieceTable>("_HoePieces");
            hoe.m_buildPieces.m_pieces.AddRange(new[] { level.gameObject, raise.gameObject });
        }
    }
}
