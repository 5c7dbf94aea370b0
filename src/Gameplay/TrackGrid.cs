/*
 * Square byte grid of snow tracks centred on the world origin, where a cell is either 0
 * (untouched) or 255 (tracked). Stamp marks cells along a segment, IsTracked reads one point, and
 * CopyWindow copies a square block out for upload, with zeros beyond the grid. With worldSize 512
 * and texel 0.25, Size is 2048 and WorldMin is −256.
 */
using UnityEngine;

namespace GarteTo.Gameplay
{
    public sealed class TrackGrid
    {
        private readonly byte[] _cells;
        public int Size { get; }
        public float Texel { get; }
        public float WorldSize => Size * Texel;
        public float WorldMin => -WorldSize * 0.5f;
        public int StampedCells { get; private set; }

        public TrackGrid(float worldSize, float texel)
        {
            Texel = texel;
            // Rounded, so a worldSize that is not a multiple of texel changes WorldSize slightly;
            // never below one cell.
            Size = Mathf.Max(1, Mathf.RoundToInt(worldSize / texel));
            _cells = new byte[Size * Size];
        }

        public void Clear()
        {
            System.Array.Clear(_cells, 0, _cells.Length);
            StampedCells = 0;
        }

        public bool IsTracked(float x, float z)
        {
            int cx = CellOf(x), cz = CellOf(z);
            return Inside(cx, cz) && _cells[cz * Size + cx] != 0;
        }

        /// <summary>
        /// Samples points along the segment and marks every cell whose centre lies within halfWidth
        /// of one, giving a rounded strip.
        /// </summary>
        public void Stamp(Vector2 from, Vector2 to, float halfWidth)
        {
            float length = Vector2.Distance(from, to);
            // Samples every half texel so no gap opens: 1 m at texel 0.25 gives 8 steps, 9 points.
            int steps = Mathf.Max(1, Mathf.CeilToInt(length / (Texel * 0.5f)));
            // With halfWidth 0.28 and texel 0.25, reach is 2, so a 5×5 block is tested per point.
            int reach = Mathf.CeilToInt(halfWidth / Texel);
            float radiusSq = halfWidth * halfWidth;

            for (int i = 0; i <= steps; i++)
            {
                Vector2 p = Vector2.Lerp(from, to, i / (float)steps);
                int ox = CellOf(p.x), oz = CellOf(p.y);
                for (int dz = -reach; dz <= reach; dz++)
                for (int dx = -reach; dx <= reach; dx++)
                {
                    int cx = ox + dx, cz = oz + dz;
                    if (!Inside(cx, cz)) continue;
                    float x = WorldMin + (cx + 0.5f) * Texel - p.x;
                    float z = WorldMin + (cz + 0.5f) * Texel - p.y;
                    if (x * x + z * z > radiusSq) continue;
                    int index = cz * Size + cx;
                    // StampedCells counts each cell only the first time it is set.
                    if (_cells[index] == 0) { _cells[index] = 255; StampedCells++; }
                }
            }
        }

        /// <summary>
        /// The destination needs at least size·size bytes; a window origin of −10 clears 10 bytes
        /// per row, then copies the rest.
        /// </summary>
        public void CopyWindow(int originX, int originZ, int size, byte[] destination)
        {
            for (int row = 0; row < size; row++)
            {
                int z = originZ + row;
                int target = row * size;
                if (z < 0 || z >= Size) { System.Array.Clear(destination, target, size); continue; }
                int x0 = Mathf.Max(0, originX), x1 = Mathf.Min(Size, originX + size);
                if (x0 >= x1) { System.Array.Clear(destination, target, size); continue; }
                if (x0 > originX) System.Array.Clear(destination, target, x0 - originX);
                System.Buffer.BlockCopy(_cells, z * Size + x0, destination, target + (x0 - originX), x1 - x0);
                if (x1 < originX + size) System.Array.Clear(destination, target + (x1 - originX), originX + size - x1);
            }
        }

        /// <summary>
        /// Floors, so CellOf(0) is 1024 for the grid above; results can fall outside the grid.
        /// </summary>
        public int CellOf(float world) => Mathf.FloorToInt((world - WorldMin) / Texel);
        private bool Inside(int cx, int cz) => cx >= 0 && cz >= 0 && cx < Size && cz < Size;
    }
}
