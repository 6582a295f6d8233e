using UnityEngine;

namespace GameOrient
{
    /// <summary>Melodien mens du løper, laget tone for tone på lydtråden: en enkel melodi i a-moll over
    /// akkordflater (Am, F, C, G). Rolig når du går; jo fortere du løper (<see cref="Intensity"/>),
    /// jo raskere takt, og bass, trommer og til sist hi-hat, skarptromme og arpeggio kommer til.</summary>
    public sealed class Music
    {
        /// <summary>Utgangsraten, satt av ForestSound før melodien lages.</summary>
        public static int Rate { get; set; }

        /// <summary>Om melodien skal spille; den glir inn og ut, og begynner forfra etter stillhet.</summary>
        public volatile bool Playing;

        /// <summary>Hvor fort du løper, 0 (går) til 1 (fullt).</summary>
        public volatile float Intensity;

        const int Steps = 16, Bars = 4;   // sekstendeler i takten, takter i runden
        const float SlowBpm = 84f, FastBpm = 128f;

        // Melodien, en tone (MIDI) eller -1 for hvert sekstendedelsslag gjennom de fire taktene.
        static readonly int[] Tune =
        {
            76, -1, -1, -1, 72, -1, 74, -1, 76, -1, -1, -1, 69, -1, 72, -1,   // Am
            77, -1, -1, -1, 76, -1, 74, -1, 72, -1, -1, -1, 69, -1, -1, -1,   // F
            67, -1, -1, -1, 72, -1, 74, -1, 76, -1, 79, -1, 76, -1, -1, -1,   // C
            74, -1, -1, -1, 71, -1, -1, -1, 74, -1, 72, -1, 71, -1, 67, -1,   // G
        };
        static readonly int[] Roots = { 45, 41, 48, 43 };                     // bassen: A, F, C, G
        static readonly int[] Chords = { 57, 60, 64, 53, 57, 60, 55, 60, 64, 55, 59, 62 };   // flatene
        static readonly float[] Freq = new float[128];

        static Music()
        {
            for (int m = 0; m < Freq.Length; m++) Freq[m] = 440f * Mathf.Pow(2f, (m - 69) / 12f);
        }

        readonly System.Random rnd = new System.Random();
        readonly float[] padPh = new float[6];
        float fade, inten, bassL, drumL, moreL;
        float step = 1f; int at = Steps * Bars - 1;   // neste slag er det første
        float padLp;
        // Hver stemme har en topp som dør ut og en omhyllingskurve som følger den med et kort anslag,
        // så en ny tone aldri klipper den forrige.
        float melPh, melF, melAmp, melEnv;
        float arpPh, arpF, arpAmp, arpEnv;
        float bassPh, bassF, bassAmp, bassEnv;
        float kickPh, kickAmp, kickSweep, hatAmp, hatLp, snareAmp, snareLp, snarePh;

        /// <summary>Legger melodien oppå <paramref name="buf"/> (én kanal), skalert med
        /// <paramref name="master"/>. Skriver ingenting når den er slått av og har klinget ut.</summary>
        public void Render(float[] buf, float master)
        {
            int rate = Rate;
            if (rate <= 0) return;
            bool on = Playing;
            if (!on && fade < 0.0001f)
            {
                // Stille: neste gang begynner melodien forfra.
                fade = 0; step = 1f; at = Steps * Bars - 1;
                melAmp = melEnv = arpAmp = arpEnv = bassAmp = bassEnv = hatAmp = snareAmp = kickAmp = 0;
                return;
            }
            float want = Mathf.Clamp01(Intensity);
            float vl = 44100f / rate;
            float fadeK = 0.00006f * vl, levelK = 0.00003f * vl;   // glir over om lag et halvt og et helt sekund
            float attack = 1 - Mathf.Exp(-1f / (0.004f * rate));
            float melDecay = Mathf.Exp(-1f / ((0.6f - 0.3f * inten) * rate));   // kortere toner når det går fort
            float bassDecay = Mathf.Exp(-1f / (0.3f * rate)), arpDecay = Mathf.Exp(-1f / (0.12f * rate));
            float hatDecay = Mathf.Exp(-1f / (0.03f * rate)), snareDecay = Mathf.Exp(-1f / (0.09f * rate));
            float pLp = 1 - Mathf.Exp(-2 * Mathf.PI * 900f / rate), hLp = 1 - Mathf.Exp(-2 * Mathf.PI * 6000f / rate);
            float sLp = 1 - Mathf.Exp(-2 * Mathf.PI * 2500f / rate);
            float kickDecay = Mathf.Exp(-1f / (0.14f * rate)), sweepDecay = Mathf.Exp(-1f / (0.03f * rate));
            // Lagene kommer etter hvert som farten øker, og glir inn.
            float bassT = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.15f, 0.35f, inten));
            float drumT = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.4f, 0.6f, inten));
            float moreT = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.7f, 0.9f, inten));
            for (int i = 0; i < buf.Length; i++)
            {
                fade += ((on ? 1f : 0f) - fade) * fadeK;
                inten += (want - inten) * levelK;
                bassL += (bassT - bassL) * levelK;
                drumL += (drumT - drumL) * levelK;
                moreL += (moreT - moreL) * levelK;

                step += (SlowBpm + (FastBpm - SlowBpm) * inten) / 60f * 4f / rate;
                if (step >= 1f)
                {
                    step -= 1f;
                    at = (at + 1) % (Steps * Bars);
                    Beat(at);
                }
                int bar = at / Steps;

                // Akkordflaten: tre toner, hver som to litt forstemte trekanter, som puster med takten.
                float pad = 0;
                for (int v = 0; v < 6; v++)
                {
                    padPh[v] += Freq[Chords[bar * 3 + v % 3]] * (v < 3 ? 1f : 1.004f) / rate;
                    if (padPh[v] >= 1f) padPh[v] -= 1f;
                    pad += 1f - 4f * Mathf.Abs(padPh[v] - 0.5f);
                }
                padLp += pLp * (pad - padLp);
                float breath = 0.8f + 0.2f * Mathf.Cos(2 * Mathf.PI * (at % Steps + step) / Steps);

                // Melodien: ei klokkeaktig tone med to overtoner.
                melEnv += (melAmp - melEnv) * attack;
                melAmp *= melDecay;
                melPh += melF / rate; if (melPh >= 1f) melPh -= 1f;
                float mw = 2 * Mathf.PI * melPh;
                float mel = melEnv * (Mathf.Sin(mw) + 0.3f * Mathf.Sin(2 * mw) + 0.1f * Mathf.Sin(3 * mw) * (0.4f + moreL));

                float sum = padLp * breath * 0.011f + mel * 0.05f;
                bassEnv += (bassAmp - bassEnv) * attack;
                bassAmp *= bassDecay;
                if (bassL > 0.001f)
                {
                    bassPh += bassF / rate; if (bassPh >= 1f) bassPh -= 1f;
                    float tri = 1f - 4f * Mathf.Abs(bassPh - 0.5f);
                    sum += bassEnv * (Mathf.Sin(2 * Mathf.PI * bassPh) * 0.8f + tri * 0.35f) * 0.075f * bassL;
                }
                if (drumL > 0.001f)
                {
                    // Stortromma: en sinus som faller fra 120 til 45 Hz.
                    kickPh += (45f + 75f * kickSweep) / rate; if (kickPh >= 1f) kickPh -= 1f;
                    float kick = Mathf.Sin(2 * Mathf.PI * kickPh) * kickAmp;
                    kickAmp *= kickDecay; kickSweep *= sweepDecay;
                    // Hi-hat: høypassfiltrert støy, kort.
                    float white = (float)(rnd.NextDouble() * 2 - 1);
                    hatLp += hLp * (white - hatLp);
                    float hat = (white - hatLp) * hatAmp;
                    hatAmp *= hatDecay;
                    sum += (kick * 0.11f + hat * 0.05f) * drumL;
                    if (moreL > 0.001f)
                    {
                        // Skarptromme: støy og en tone på 190 Hz.
                        snareLp += sLp * (white - snareLp);
                        snarePh += 190f / rate; if (snarePh >= 1f) snarePh -= 1f;
                        float snare = (snareLp * 1.2f + 0.5f * Mathf.Sin(2 * Mathf.PI * snarePh)) * snareAmp;
                        snareAmp *= snareDecay;
                        // Arpeggio over akkorden, en oktav opp.
                        arpEnv += (arpAmp - arpEnv) * attack;
                        arpAmp *= arpDecay;
                        arpPh += arpF / rate; if (arpPh >= 1f) arpPh -= 1f;
                        float arp = (1f - 4f * Mathf.Abs(arpPh - 0.5f)) * arpEnv;
                        sum += (snare * 0.05f + arp * 0.02f) * moreL;
                    }
                }
                buf[i] += sum * fade * master;
            }
        }

        /// <summary>Det som slår an på slaget <paramref name="s"/> i runden.</summary>
        void Beat(int s)
        {
            int bar = s / Steps, k = s % Steps;
            if (Tune[s] >= 0) { melF = Freq[Tune[s]]; melAmp = 1f; }
            // Bassen på grunntonen, med et hopp opp en oktav før neste takt.
            if (k == 0 || k == 6 || k == 8 || k == 14)
            { bassF = Freq[Roots[bar] + (k == 14 ? 12 : 0)]; bassAmp = k == 0 ? 1f : 0.7f; }
            // Stortromma på hvert taktslag, hi-hat mellom; når det går fortest på hver sekstendel.
            if (k % 4 == 0) { kickAmp = kickSweep = 1f; kickPh = 0; }
            if (k % 4 == 2) hatAmp = 1f;
            else if (moreL > 0.01f) hatAmp = 0.5f * moreL;
            if (k == 4 || k == 12) snareAmp = 1f;
            arpF = Freq[Chords[bar * 3 + k % 3] + 12];
            arpAmp = 1f;
        }
    }
}
