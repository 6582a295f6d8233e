/*
 * Holds a course as plain data: one list of 2D points and a list of point routes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GameOrient
{
    internal sealed class DemoCourse
    {
        public List<Vector2> Points = new List<Vector2>();

        public List<List<Vector2>> Routes = new List<List<Vector2>>();
    }
}
