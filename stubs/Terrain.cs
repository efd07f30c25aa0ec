// Stand-in for the game's terrain (Heightmap, TerrainComp, ZNetView, ZoneSystem), which can't be had here. As in the
// game, a heightmap is a chunk 64 m wide of 65 x 65 vertices a metre apart, centred on its transform, and a vertex on
// the edge between two chunks is held by both. Its heights are its base ground plus its terrain compiler's level
// and smooth deltas, rebuilt on Poke. Ownership stands in for the network: another player is any other peer id.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public sealed class Heightmap : MonoBehaviour
{
    public int m_width = 64;

    /// <summary>The ground before any terrain change, from world x and z.</summary>
    internal Func<float, float, float> m_baseGround;
    private float[] m_heights;

    private Vector3 Corner => transform.position - new Vector3(m_width / 2f, 0f, m_width / 2f);

    /// <summary>The chunk whose square holds the point; a point on an edge counts to the chunk above it.</summary>
    public static Heightmap FindHeightmap(Vector3 point) => FindObjectsOfType<Heightmap>().FirstOrDefault(h =>
        h.Corner.x <= point.x && point.x < h.Corner.x + h.m_width && h.Corner.z <= point.z && point.z < h.Corner.z + h.m_width);

    /// <summary>The height between the vertices around the point, false outside this chunk.</summary>
    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        float x = worldPos.x - Corner.x, z = worldPos.z - Corner.z;
        height = 0f;
        if (x < 0f || z < 0f || x > m_width || z > m_width)
        {
            return false;
        }
        int x0 = Math.Min((int)x, m_width - 1), z0 = Math.Min((int)z, m_width - 1);
        float Height(int vx, int vz) => m_heights[vz * (m_width + 1) + vx];
        height = Mathf.Lerp(Mathf.Lerp(Height(x0, z0), Height(x0 + 1, z0), x - x0),
            Mathf.Lerp(Height(x0, z0 + 1), Height(x0 + 1, z0 + 1), x - x0), z - z0);
        return true;
    }

    public void WorldToVertex(Vector3 worldPos, out int x, out int y)
    {
        x = Mathf.RoundToInt(worldPos.x - Corner.x);
        y = Mathf.RoundToInt(worldPos.z - Corner.z);
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        var compiler = TerrainComp.FindTerrainCompiler(transform.position);
        if (compiler)
        {
            return compiler;
        }
        var holder = new GameObject("_TerrainCompiler");
        holder.transform.position = transform.position;
        holder.AddComponent<ZNetView>();
        return holder.AddComponent<TerrainComp>();
    }

    /// <summary>Rebuilds the heights from the base ground and the compiler's deltas.</summary>
    public void Poke(bool delayed)
    {
        var compiler = TerrainComp.FindTerrainCompiler(transform.position);
        m_heights = new float[(m_width + 1) * (m_width + 1)];
        for (var i = 0; i < m_heights.Length; i++)
        {
            var delta = compiler ? Mathf.Clamp(compiler.m_levelDelta[i] + compiler.m_smoothDelta[i], -8f, 8f) : 0f;
            m_heights[i] = m_baseGround(Corner.x + i % (m_width + 1), Corner.z + i / (m_width + 1)) + delta;
        }
    }
}

public sealed class TerrainComp : MonoBehaviour
{
    public bool m_initialized;
    public int m_width;
    public float[] m_levelDelta;
    public float[] m_smoothDelta;
    public bool[] m_modifiedHeight;

    /// <summary>Per vertex: red is dirt, green cultivated, blue paved; clear is untouched ground.</summary>
    public Color[] m_paintMask;
    public bool[] m_modifiedPaint;
    public ZNetView m_nview;
    public Heightmap m_hmap;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hmap = Heightmap.FindHeightmap(transform.position);
        m_width = m_hmap.m_width;
        var vertices = (m_width + 1) * (m_width + 1);
        m_levelDelta = new float[vertices];
        m_smoothDelta = new float[vertices];
        m_modifiedHeight = new bool[vertices];
        m_paintMask = new Color[vertices];
        m_modifiedPaint = new bool[vertices];
        m_initialized = true;
    }

    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        var heightmap = Heightmap.FindHeightmap(pos);
        return FindObjectsOfType<TerrainComp>().FirstOrDefault(c => heightmap && c.m_hmap == heightmap);
    }

    /// <summary>The arrays are all the state the stand-in keeps, so there is nothing more to write.</summary>
    public void Save()
    {
    }
}

public sealed class ZNetView : MonoBehaviour
{
    /// <summary>This process's peer id.</summary>
    public const long LocalPeer = 1;

    public bool m_valid = true;
    public long m_owner = LocalPeer;

    public bool IsValid() => m_valid;
    public bool IsOwner() => m_owner == LocalPeer;
    public void ClaimOwnership() => m_owner = LocalPeer;
}

public sealed class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    private void Awake() => instance = this;

    public float GetGroundHeight(Vector3 p)
    {
        var heightmap = Heightmap.FindHeightmap(p);
        return heightmap && heightmap.GetWorldHeight(p, out var height) ? height : 0f;
    }
}
