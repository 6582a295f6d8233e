using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameOrient;

internal sealed partial class MapView
{
    /// <summary>Ligger {q} i løpet mellom forrige og nåværende punkt, og nær nok sidelengs?</summary>
    private static bool InLane(Vector2 q, ref MapView.Lane lane) => Vector2.Dot(q - lane.back, lane.d) > -0.5f && Vector2.Dot(q - lane.now, lane.d) < 1f && Mathf.Abs(Vector2.Dot(q - lane.now, lane.side)) < 8f;

    /// <summary>Tint farge med gjennomsiktigheten.</summary>
    private static Color Faded(Color c, ref MapView.Plate plate) { c.a *= plate.opacity; return c; }
    /// <summary>Et punkt på plata: {x} til siden og {y} fram, skalert.</summary>
    private static Vector2 PlatePoint(float x, float y, ref MapView.Plate plate) => plate.c0 + (plate.side * x - plate.u * y) * plate.k;
    /// <summary>Samme retning som {PlatePoint}, uten skala.</summary>
    private static Vector2 PlateDir(float x, float y, ref MapView.Plate plate) => (plate.side * x - plate.u * y).normalized;
    /// <summary>Omrisset av plata med runde hjørner, en kvart sirkel per hjørne, med normaler.</summary>
    private static List<(Vector2, Vector2)> RoundedOutline(float inset, ref MapView.Plate plate)
    {
        List<(Vector2, Vector2)> pts = [];
        (float cx, float cy, float a0)[] cornerCentres = [(-41, -71, 180), (41, -71, 270), (41, 47, 0), (-41, 47, 90)];
        foreach ((float cx, float cy, float deg) in cornerCentres)
            for (int i = 0; i <= 6; i++)
            {
                float ang = (deg + 15 * i) * Mathf.Deg2Rad;
                float cs = Mathf.Cos(ang), sn = Mathf.Sin(ang);
                pts.Add((PlatePoint(cx + cs * (7 - inset), cy + sn * (7 - inset), ref plate), PlateDir(cs, sn, ref plate)));
            }
        return pts;
    }

    /// <summary>Lys på sida som vender mot lyset, skygge på den andre.</summary>
    private static Color Shade(Vector2 n, ref MapView.Plate plate)
    {
        float lit = Vector2.Dot(n, plate.light);
        return lit > 0 ? Color.Lerp(plate.plateCol, new Color(1, 1, 1, plate.plateCol.a), 0.55f * lit) : Color.Lerp(plate.plateCol, new Color(0.62f, 0.68f, 0.76f, plate.plateCol.a), -0.45f * lit);
    }

    /// <summary>Et punkt dreid {ang} mot klokka, skalert.</summary>
    private static Vector2 Rotated(float x, float y, float ang, ref MapView.Plate plate) =>
        plate.c0 + new Vector2(x * Mathf.Cos(ang) - y * Mathf.Sin(ang),
                               x * Mathf.Sin(ang) + y * Mathf.Cos(ang)) * plate.k;
    /// <summary>Omrisset av en flik: rett ut, langs kanten og en kvart sirkel tilbake.</summary>
    private static List<Vector2> TabOutline(float xs, float ys, ref MapView.Plate plate)
    {
        List<Vector2> q = [Rotated(0, 0, plate.n, ref plate), Rotated(xs * 3.6f, 0, plate.n, ref plate), Rotated(xs * 3.6f, ys * 29.4f, plate.n, ref plate)];
        for (int i = 1; i <= 6; i++)
        {
            float ang = i * Mathf.PI / 2 / 6;
            q.Add(Rotated(xs * 3.6f * Mathf.Cos(ang), ys * (29.4f + 3.6f * Mathf.Sin(ang)), plate.n, ref plate));
        }
        return q;
    }
    private struct Plate { public float opacity; public Vector2 c0, side, u; public float k; public Vector2 light; public Color plateCol; public float n; }
    private struct Lane { public Vector2 back, d, now, side; }
    private struct CellBox { public Rect box; public float cell; }
    private struct Dial { public Vector2 c0; public float a, s; }
    private struct Axes { public MapView view; public Vector2 side, u; }
    private struct HeightState { public float h; }
    private struct Heading { public float n; }

    /// <summary>Hva pekingen har grepet tak i.</summary>
    private enum Grip { None, Move, Turn, House }

    /// <summary>Trinnene i leksjonen.</summary>
    private enum LessonStep { Parts = 0, Plate = 1, House = 2, Ready = 3, Turn = 4, Walk = 5, Title = Parts, Now = Turn }

    /// <summary>Hvordan oversiktskartet vises.</summary>
    private enum Mode { Off, Side, Max, Closed = Off, Full = Side }
}
