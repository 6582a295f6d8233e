using System;

namespace GameOrient
{
    public sealed partial class World
    {
        /// <summary>
        /// Velger tilfeldig en side (nord, sør, øst, vest) med tilhørende retning.
        /// </summary>
        /// <param name="rnd">Tilfeldighetsgeneratoren som brukes.</param>
        /// <returns>Et tuppel med navnet på siden og retningens X- og Y-komponent.</returns>
        private static (string side, float dirX, float dirY) Side(Random rnd)
        {
            // Next(4) returns 0 to 3 with equal chance, so the default case handles only 3.
            switch (rnd.Next(4))
            {
                case 0:
                    // North is negative Y, so Y grows toward the south side.
                    return ("nordsiden", 0f, -1f);
                case 1:
                    return ("sørsiden", 0f, 1f);
                case 2:
                    return ("østsiden", 1f, 0f);
                default:
                    return ("vestsiden", -1f, 0f);
            }
        }
    }
}
