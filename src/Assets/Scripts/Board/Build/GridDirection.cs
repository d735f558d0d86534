/*
 * Represents the nine unit steps on the grid, the eight compass directions and Zero, as row and
 * column offsets with value equality. Because of that equality, a new instance such as one from
 * Opposite works as a dictionary key just like the static fields.
 */
using System;
using System.Collections.Generic;

namespace Game.Board.Build
{
    /// <summary>
    /// Step from a grid cell to its neighbour: Row grows to the north, Column to the east.
    /// </summary>
    public class GridDirection
    {
        public static readonly GridDirection E = new GridDirection(new[] {0, 1});
        public static readonly GridDirection Ne = new GridDirection(new[] {1, 1});
        public static readonly GridDirection N = new GridDirection(new[] {1, 0});
        public static readonly GridDirection Nw = new GridDirection(new[] {1, -1});
        public static readonly GridDirection W = new GridDirection(new[] {0, -1});
        public static readonly GridDirection Sw = new GridDirection(new[] {-1, -1});
        public static readonly GridDirection S = new GridDirection(new[] {-1, 0});
        public static readonly GridDirection Se = new GridDirection(new[] {-1, 1});
        public static readonly GridDirection Zero = new GridDirection(new[] {0, 0});

        // counter-clockwise, starting in the east
        private static readonly GridDirection[] Directions = {E, Ne, N, Nw, W, Sw, S, Se};

        public GridDirection(int[] rowCol)
        {
            Row = rowCol[0];
            Column = rowCol[1];
        }

        public static IEnumerable<GridDirection> AllDirections => Directions;

        public int Row { get; }
        public int Column { get; }

        public bool IsEast => Equals(E);
        public bool IsNorthEast => Equals(Ne);
        public bool IsNorth => Equals(N);
        public bool IsNorthWest => Equals(Nw);
        public bool IsWest => Equals(W);
        public bool IsSouthWest => Equals(Sw);
        public bool IsSouth => Equals(S);
        public bool IsSouthEast => Equals(Se);
        public bool IsZero => Equals(Zero);

        public GridDirection Opposite()
        {
            // Negates both offsets, so Ne (1, 1) gives (-1, -1), which equals Sw.
            return new GridDirection(new[] {-Row, -Column});
        }

        /// <summary>
        /// Directions a track heading this way may continue in: straight on or turned by 45 degrees.
        /// </summary>
        public IEnumerable<GridDirection> PossibleBuildDirection()
        {
            // Neighbours in the counter-clockwise array are 45 degrees apart, and (index + 7) % 8
            // steps back one place without going negative. For N (index 2) this gives N, Nw and
            // Ne; for E (index 0) it gives E, Ne and Se.
            var index = Array.IndexOf(Directions, this);
            return new[] {this, Directions[(index + 1) % 8], Directions[(index + 7) % 8]};
        }

        public override bool Equals(object obj)
        {
            return obj is GridDirection other && other.Row == Row && other.Column == Column;
        }

        public override int GetHashCode()
        {
            // Row * 3 + Column keeps the nine steps apart, from -4 for Sw to 4 for Ne, and agrees
            // with Equals.
            return Row * 3 + Column;
        }
    }
}
