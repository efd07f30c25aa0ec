using UnityEngine;

namespace LevelEasily
{
    /// <summary>
    /// One heightmap vertex under the ring: where it is, where the chosen level leaves it,
    /// and what is in the way.
    /// </summary>
    internal sealed class VertexPlan
    {
        public Vector2Int Grid;
        public Vector3 Point;
        public float Goal;
        public bool Unreachable;
        public VertexState State;
        public float PickVolume;
        public float YieldVolume;
        public float StoneVolume;
        public bool Selected;

        /// <summary>
        /// Positive means the vertex must be raised, negative means it must be lowered.
        /// </summary>
        public float Rise => Goal - Point.y;

        public bool Wanted =>
            State == VertexState.Lower || State == VertexState.Fill;

        /// <summary>
        /// A vertex ends flat only if it is not capped and is either already level or selected in
        /// this write.
        /// </summary>
        public bool FlatAfterWrite =>
            !Unreachable && (State == VertexState.Level || Selected);
    }
}
