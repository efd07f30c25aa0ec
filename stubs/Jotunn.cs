// Stand-in for the Jotunn modding library (Jotunn, Jotunn.Configs, Jotunn.Entities, Jotunn.Managers), which can't
// be had here: the prefab cache and its ready event, cloned prefabs, and custom pieces put into a piece table.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    public sealed class PieceConfig
    {
        public string Name;
        public string Description;

        /// <summary>The piece table by the name of the tool that builds from it, such as "Hoe".</summary>
        public string PieceTable;
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomPiece
    {
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            PieceTable = pieceConfig.PieceTable;
            Piece.m_name = pieceConfig.Name;
            Piece.m_description = pieceConfig.Description;
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Fired once the game's prefabs are loaded.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        internal static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            var clone = baseObject.Copy(name).AsPrefab();
            Cache.Add(clone);
            return clone;
        }

        public static class Cache
        {
            private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

            public static T GetPrefab<T>(string name) where T : UnityEngine.Object =>
                Prefabs.TryGetValue(name, out var prefab) ? prefab.GetComponent<T>() : null;

            internal static void Add(GameObject prefab) => Prefabs[prefab.name] = prefab;
        }
    }

    public sealed class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        /// <summary>Puts the piece into the build pieces of the tool its config names.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            var tool = PrefabManager.Cache.GetPrefab<ItemDrop>(customPiece.PieceTable);
            if (!tool)
            {
                return false;
            }
            tool.m_itemData.m_shared.m_buildPieces.m_pieces.Add(customPiece.PiecePrefab);
            return true;
        }
    }
}
