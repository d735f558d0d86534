/*
 * Maps level file characters to cell data. Each direction owns one bit of a byte, track characters
 * map to sets of those bits, and other characters map to a cell content. GridCell stores and tests
 * its connections with DirectionMasks, and accepts a new track direction only if the resulting bit
 * set is a value of PossibleTracks.
 */
using System.Collections.Generic;
using System.Linq;

namespace Game.Board.Build
{
    /// <summary>
    /// The characters of the level files: track cells with their connections and the cells with content.
    /// </summary>
    public static class TrackDefinition
    {
        /// <summary>
        /// One bit per direction, in the counter-clockwise order of GridDirection starting in the
        /// east, so a single byte holds any combination of the eight.
        /// </summary>
        private const byte E = 1;
        private const byte Ne = 2;
        private const byte N = 4;
        private const byte Nw = 8;
        private const byte W = 16;
        private const byte Sw = 32;
        private const byte S = 64;
        private const byte Se = 128;

        public static readonly Dictionary<GridDirection, byte> DirectionMasks = new Dictionary<GridDirection, byte>
        {
            {GridDirection.E, E},
            {GridDirection.Ne, Ne},
            {GridDirection.N, N},
            {GridDirection.Nw, Nw},
            {GridDirection.W, W},
            {GridDirection.Sw, Sw},
            {GridDirection.S, S},
            {GridDirection.Se, Se}
        };

        /// <summary>
        /// Turns a single bit back into its direction; a byte with several bits set is not a key
        /// here.
        /// </summary>
        public static readonly Dictionary<byte, GridDirection> DirectionMasksReversed =
            DirectionMasks.ToDictionary(pair => pair.Value, pair => pair.Key);

        /// <summary>
        /// Every track a cell can hold: a straight line or a 135 degree bend, a switch (a trunk with two branches
        /// 45 degrees apart) or two straight lines crossing at 45 degrees.
        /// </summary>
        public static readonly Dictionary<char, byte> PossibleTracks = new Dictionary<char, byte>
        {
            {'-', E | W},
            {'|', N | S},
            {'/', Ne | Sw},
            {'\\', Nw | Se},
            {'ξ', E | Nw},
            {'ο', E | Sw},
            {'ς', W | Ne},
            {'ν', W | Se},
            {'ε', Ne | S},
            {'λ', N | Sw},
            {'μ', N | Se},
            {'ρ', S | Nw},
            {'α', E | W | Sw},
            {'β', E | W | Nw},
            {'γ', E | W | Ne},
            {'δ', E | W | Se},
            {'ζ', W | Nw | Se},
            {'η', E | Nw | Se},
            {'ι', E | Ne | Sw},
            {'κ', W | Ne | Sw},
            {'↢', W | Ne | Se},
            {'↣', E | Nw | Sw},
            {'π', E | N | Sw},
            {'σ', E | Nw | S},
            {'τ', Ne | N | Sw},
            {'υ', Ne | N | S},
            {'φ', Ne | Nw | S},
            {'χ', Ne | W | S},
            {'ψ', Ne | Sw | S},
            {'ω', N | Nw | S},
            {'Γ', N | Nw | Se},
            {'Δ', N | W | Se},
            {'Θ', N | Sw | S},
            {'Λ', N | Sw | Se},
            {'Ξ', N | S | Se},
            {'Π', Nw | S | Se},
            {'θ', E | W | Ne | Sw},
            {'Σ', E | W | Nw | Se},
            {'Φ', Ne | N | Sw | S},
            {'Ψ', N | Nw | S | Se}
        };

        /// <summary>
        /// Characters for content rather than track. Each semaphore kind has one east-facing and
        /// one west-facing character, and Station and Platform have no entry in this map.
        /// </summary>
        public static readonly Dictionary<char, GridCell.ContentType> ContentMap = new Dictionary<char, GridCell.ContentType>
        {
            {'>', GridCell.ContentType.AutoSemaphoreEast},
            {'<', GridCell.ContentType.AutoSemaphoreWest},
            {']', GridCell.ContentType.ManualSemaphoreEast},
            {'[', GridCell.ContentType.ManualSemaphoreWest},
            {')', GridCell.ContentType.ShuntingSemaphoreEast},
            {'(', GridCell.ContentType.ShuntingSemaphoreWest},
            {'=', GridCell.ContentType.AutoBlock},
            {'*', GridCell.ContentType.Sink},
            {'#', GridCell.ContentType.Wall}
        };
    }
}
