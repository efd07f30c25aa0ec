namespace LevelEasily
{
    /// <summary>
    /// What a vertex of the area needs to reach the target.
    /// </summary>
    internal enum VertexState
    {
        Level,
        Lower,
        Fill,
        UnderPiece,
        NeedsPickaxe,
    }
}
