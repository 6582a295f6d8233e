using UnityEngine;

namespace GameOrient
{
    // Hvor lenge spilleren har stått stille, og hvor mye det kikkes rundt.
    public static class Stillness
    {
        const float Grow = 60f, Most = 220f, ViewGrow = 250f, ViewMost = 1000f, ViewShrink = 800f;

        static Vector3 lastPos;
        static Quaternion lastTurn = Quaternion.identity;
        static bool seen;

        // Vokser mens spilleren står i ro, krymper når hun går.
        public static float Extra { get; private set; }
        // Vokser mens View er satt, krymper ellers.
        public static float ViewExtra { get; private set; }
        public static int LastFrame { get; private set; } = -10;

        // Hvor lenge øyet har stått helt stille.
        public static float StillFor { get; private set; }
        public static bool View;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            Extra = 0; Calm(); seen = false;
        }

        public static void Calm() { View = false; ViewExtra = 0f; }

        public static void Update(Transform eye, float dt)
        {
            var p = eye.position;
            // The first update after Reset has no earlier pose, so it counts as no movement.
            float travel = seen ? Vector3.Distance(p, lastPos) : 0f;
            float turned = seen ? Quaternion.Angle(eye.rotation, lastTurn) : 0f;
            lastPos = p; lastTurn = eye.rotation; seen = true;
            // Any movement or turn above these thresholds drops StillFor back to zero.
            StillFor = travel < 0.002f && turned < 0.01f ? StillFor + dt : 0f;

            LastFrame = Time.frameCount;
            // A jump of more than 5 units in one update clears both values at once.
            if (travel > 5f)
            { Extra = 0f; ViewExtra = 0f; return; }

            // ViewExtra goes from 0 to 1000 in 4 seconds (1000/250) and falls back in 1.25 seconds
            // (1000/800).
            ViewExtra = View ? Mathf.Min(ViewMost, ViewExtra + ViewGrow * dt)
                             : Mathf.Max(0f, ViewExtra - ViewShrink * dt);

            if (travel < 0.01f && turned > 0.05f) return; // å se seg rundt i ro endrer ikke Extra
            if (travel < 0.01f)
            { Extra = Mathf.Min(Most, Extra + Grow * dt); return; }
            // Decay grows with Extra. At 220 it drops 8 + 33 = 41 per second, and near 0 it drops
            // 8.
            Extra = Mathf.Max(0f, Extra - (8f + 0.15f * Extra) * dt);
        }
    }
}
