using UnityEngine;

namespace GameOrient
{
    // Innstillingene for å styre musepekeren med hodet: av/på og hastighet.
    // Lagres i PlayerPrefs – husker seg på denne maskinen mellom økter.
    internal static class MouseSettings
    {
        /// <summary>
        /// Speed is always kept within MinSpeed..MaxSpeed, both when read and when written.
        /// </summary>
        public const int MinSpeed = 30;
        public const int MaxSpeed = 300;
        public const int SpeedStep = 10;       // hvor mye hver hurtigtaste endrer

        const string KSteer = "GameOrient.MusStyrerBlikket";
        const string KSpeed = "GameOrient.MusFart";
        const string KTurns = "GameOrient.MusSnur2";

        // I PlayerPrefs lagres brytere som 0/1.
        public static bool Steer
        {
            get => PlayerPrefs.GetInt(KSteer, 0) != 0;
            // Saving on every set writes the value to disk at once, not only when the app quits.
            set { PlayerPrefs.SetInt(KSteer, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        public static int Speed
        {
            // Defaults to 100. An out-of-range stored value comes back clamped, e.g. 500 reads as
            // 300.
            get => Mathf.Clamp(PlayerPrefs.GetInt(KSpeed, 100), MinSpeed, MaxSpeed);
            set { PlayerPrefs.SetInt(KSpeed, Mathf.Clamp(value, MinSpeed, MaxSpeed)); PlayerPrefs.Save(); }
        }

        // Skal pekeren følge hodesnurringen? Av som standard.
        public static bool Turns
        {
            get => PlayerPrefs.GetInt(KTurns, 0) != 0;
            set { PlayerPrefs.SetInt(KTurns, value ? 1 : 0); PlayerPrefs.Save(); }
        }
    }
}
