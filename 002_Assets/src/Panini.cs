using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace GameOrient
{
    // Panini-projeksjon over bildet, skrudd av og på av brukeren. Skrudd av er alt som om
    // ingenting var.
    public static class Panini
    {
        public const float Distance = 0.5f;
        public static bool Wanted;
        public static bool On { get; private set; }

        static PaniniProjection pp;

        // Legger et globalt volum med Panini-projeksjonen på og slår etterbehandling på for kameraet.
        public static void Apply(Camera cam)
        {
            // On stays false until setup finishes, so the screen mappings use the plain camera if
            // anything fails partway.
            On = false;
            var go = new GameObject("Panini") { layer = 0 };   // default ligger i laget alle kameraer bruker
            var vol = go.AddComponent<Volume>();
            vol.isGlobal = true;
            // The high priority lets this volume win over lower-priority volumes that also set
            // Panini.
            vol.priority = 100;
            vol.weight = 1;
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.name = "Panini";
            vol.sharedProfile = profile;
            // pp is kept so Toggle can switch the effect without rebuilding the volume.
            pp = profile.Add<PaniniProjection>(true);
            pp.distance.Override(Distance);
            pp.cropToFit.Override(1f);
            pp.active = Wanted;

            var data = cam != null ? cam.GetUniversalAdditionalCameraData() : null;
            if (data != null)
            {
                // Kameraet må se volumets lag, ellers virker ikke effekten.
                data.volumeLayerMask = (LayerMask)(data.volumeLayerMask.value | (1 << go.layer));
                data.renderPostProcessing = true;
            }
            On = Wanted;
            Debug.Log($"GameOrient: Panini {(On ? "på" : "av")}, styrke {Distance}, etterbehandling {(data != null && data.renderPostProcessing ? "på" : "AV")}, " +
                      $"volumlag {(data != null ? data.volumeLayerMask.value : 0)}, synsfelt {(cam != null ? cam.fieldOfView : 0)}°.");
        }

        public static void Toggle()
        {
            Wanted = !Wanted;
            if (pp == null) return;                 // ikke lagt på ennå – Wanted velger når den legges på
            pp.active = Wanted;
            On = Wanted;
        }

        // Utstrekningen av kameraets frustum på z = 1: halve høyden er tan(synsfelt / 2),
        // halve bredden denne ganger skjermens form.
        static Vector2 Extents(Camera cam)
        {
            float h = Mathf.Tan(0.5f * cam.fieldOfView * Mathf.Deg2Rad);
            // The minimum of 1 avoids dividing by zero when the camera has zero pixel height.
            return new Vector2(h * cam.pixelWidth / Mathf.Max(1f, cam.pixelHeight), h);
        }

        // Panini-avbildningen av retningen (x, y, 1):
        //   z = (d + 1) / (d + cos φ);   x = z · sin φ;   y = z · y · cos φ.
        static Vector2 Forward(Vector2 p, float d)
        {
            // p.x is tan φ, so n = 1/cos φ. For example, x = 1 gives φ = 45° and, with d = 0.5, z
            // ≈ 1.243 and x ≈ 0.879.
            float n = Mathf.Sqrt(1f + p.x * p.x);
            float cos = 1f / n, sin = p.x / n;
            float z = (d + 1f) / (d + cos);
            return new Vector2(z * sin, z * p.y * cos);
        }

        // Omvendt avbildning: fra projisert punkt tilbake til retningen.
        static Vector2 Inverse(Vector2 v, float d)
        {
            float denom = 1f + d;
            float a = v.x * v.x + denom * denom;
            float b = v.x * d;
            // Rounding can push this slightly below zero, and the clamp keeps Sqrt from returning
            // NaN.
            float disc = Mathf.Max(0f, a - b * b);
            float A = (-b * v.x + denom * Mathf.Sqrt(disc)) / a;
            float s = A + d;
            return v * (s / denom) / (s - d);
        }

        static float Crop(Vector2 ext) // beskjæringsfaktor, 0–1
        {
            var p = Forward(ext, 0.5f);
            // For extents (1, 1) both ratios are about 0.879, so the image is scaled up by 1/0.879
            // to fill the screen, as cropToFit does.
            return Mathf.Clamp01(Mathf.Min(p.x / ext.x, p.y / ext.y));
        }

        // Som cam.WorldToScreenPoint, men med projeksjonen tatt med når den er på.
        public static Vector3 WorldToScreenPoint(Camera cam, Vector3 world)
        {
            var sp = cam.WorldToScreenPoint(world);
            // Points behind the camera are returned unchanged.
            if (!On || sp.z <= 0) return sp;
            var ext = Extents(cam);
            float w = cam.pixelWidth, h = cam.pixelHeight;
            var lin = new Vector2((sp.x / w * 2 - 1) * ext.x, (sp.y / h * 2 - 1) * ext.y);
            var q = Forward(lin, Distance) / Crop(ext);
            return new Vector3((q.x / ext.x * .5f + .5f) * w, (q.y / ext.y * .5f + .5f) * h, sp.z);
        }

        // Stråle for et skjermpunkt, med projeksjonen tatt med når den er på.
        public static Ray ScreenPointToRay(Camera cam, Vector2 at)
        {
            if (!On) return cam.ScreenPointToRay(at);
            var ext = Extents(cam);
            float w = cam.pixelWidth, h = cam.pixelHeight;
            float c = Crop(ext);
            // Multiplying by the crop undoes the zoom first, the reverse of the order in
            // WorldToScreenPoint.
            var q = Inverse(new Vector2((at.x / w * 2 - 1) * ext.x * c, (at.y / h * 2 - 1) * ext.y * c), Distance);
            return cam.ScreenPointToRay(new Vector3((q.x / ext.x * .5f + .5f) * w, (q.y / ext.y * .5f + .5f) * h, 0));
        }
    }
}
