/*
 * Synthesizes a forest soundscape sample by sample on Unity's audio thread, and mixes one-shot cue
 * sounds, an optional WAV clip and a melody over it. The main thread calls Set with terrain, rain
 * and position, which writes volatile target levels; OnAudioFilterRead snapshots those targets
 * once per buffer and glides its own filter and level state toward them. Cue methods render a
 * complete buffer up front and enqueue it, and the audio callback drains the queue into its list
 * of playing voices. Volume and MusicOn are static caches backed by PlayerPrefs. Add wires
 * everything onto a camera and starts decoding the WAV in the background.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace GameOrient
{
    /// <summary>Skogen som lyder rundt deg, syntetisert i sanntid, med klokker og signaler.
    /// En lydfil for funnet post lastes fra mappa "Lyd" hvis den finnes.</summary>
    [RequireComponent(typeof(AudioSource))]
    public sealed class ForestSound : MonoBehaviour
    {
        /// <summary>
        /// Volume is clamped to 0..MaxVolume, and Update turns it into a gain of Volume /
        /// NormalVolume, so 5 gives 1.0 and 10 gives 2.0.
        /// </summary>
        public const int MaxVolume = 10, NormalVolume = 5;
        /// <summary>
        /// -1 means "not yet read"; each getter loads its value from PlayerPrefs on first access.
        /// </summary>
        static int volume = -1, music = -1;

        /// <summary>Om melodien skal spilles. Huskes mellom spillene.</summary>
        public static bool MusicOn
        {
            get
            {
                // Stored as an int; any nonzero value counts as on, and the default is off.
                if (music < 0) music = PlayerPrefs.GetInt("GameOrient.Musikk", 0) != 0 ? 1 : 0;
                return music == 1;
            }
            set
            {
                music = value ? 1 : 0;
                // The setter writes and saves at once, so the cached value and the stored value
                // stay equal.
                PlayerPrefs.SetInt("GameOrient.Musikk", music);
                PlayerPrefs.Save();
            }
        }

        /// <summary>Lydstyrken på skogen: 0 er stille, 5 er normalt, 10 er mest.
        /// Huskes mellom spillene.</summary>
        public static int Volume
        {
            get
            {
                // The default is 5 (normal). Out-of-range stored values are clamped, so 12 reads
                // as 10 and -3 reads as 0.
                if (volume < 0) volume = Mathf.Clamp(PlayerPrefs.GetInt("GameOrient.Skoglyd", 5), 0, MaxVolume);
                return volume;
            }
            set
            {
                volume = Mathf.Clamp(value, 0, MaxVolume);
                PlayerPrefs.SetInt("GameOrient.Skoglyd", volume);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Runs at the start of each play session and clears both caches, so values cached in an
        /// earlier session are read again from PlayerPrefs.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset() { volume = music = -1; }

        /// <summary>
        /// Adds the listener, the source and this component to the camera's GameObject, then starts
        /// the background WAV decode at the mixer's output rate.
        /// </summary>
        public static ForestSound Add(Camera cam)
        {
            var go = cam.gameObject;
            // A listener is added only when the scene has none.
            if (FindAnyObjectByType<AudioListener>() == null) go.AddComponent<AudioListener>();
            Music.Rate = AudioSettings.outputSampleRate;
            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            // A spatialBlend of 0 makes the source fully 2D, so the bed does not change with
            // camera position.
            src.spatialBlend = 0f;
            src.loop = true;
            // Awake runs during AddComponent and captures the output rate; every cue method
            // returns early while that rate is 0.
            var s = go.AddComponent<ForestSound>();
            src.Play();   // OnAudioFilterRead får data uansett hva lydkortet vil ha
            s.LoadPiece(Music.Rate);
            return s;
        }

        // Lyd/game_orient_happy_post.wav lastes av fila og mikses oppi i OnAudioFilterRead.
        const string PieceFile = "game_orient_happy_post.wav";
        /// <summary>
        /// These are the targets ReadWav normalizes toward: a target RMS, and a ceiling on the peak
        /// after gain.
        /// </summary>
        const float PieceRms = 0.047f, PiecePeak = 0.6f;
        /// <summary>
        /// Interleaved stereo at the output rate. It is written once by the loader task and read by
        /// the audio thread and the found methods. It stays null when the file is missing or fails
        /// to decode.
        /// </summary>
        volatile float[] piece;   // stereo, lastet ved oppstart
        /// <summary>
        /// Set by the found methods and consumed by the audio callback, which then restarts
        /// playback at frame 0.
        /// </summary>
        volatile bool pieceStart;
        /// <summary>
        /// Frame position in the piece, used only by the audio thread; -1 means not playing.
        /// </summary>
        int pieceAt = -1;
        /// <summary>
        /// Checks StreamingAssets/Lyd first, then a Lyd folder two levels above the data folder.
        /// Returns the first path that exists, or null.
        /// </summary>
        static string SoundFile(string name)
        {
            foreach (var dir in new[] { Path.Combine(Application.streamingAssetsPath, "Lyd"),
                                        Path.Combine(Application.dataPath, "..", "..", "Lyd") })
                if (File.Exists(Path.Combine(dir, name))) return Path.Combine(dir, name);
            return null;
        }

        void LoadPiece(int outRate)
        {
            string file = SoundFile(PieceFile);
            // Without a file or a valid rate, piece stays null, so Found and PlaceFound fall back
            // to the synthesized sounds.
            if (file == null || outRate <= 0)
            { Debug.LogWarning("GameOrient: fant ikke Lyd/" + PieceFile + "; klokkene ved posten i stedet."); return; }
            // Decodes on the thread pool. Any exception is logged and leaves piece null.
            Task.Run(() =>
            {
                try { piece = ReadWav(File.ReadAllBytes(file), outRate); }
                catch (Exception e) { Debug.LogWarning("GameOrient: kunne ikke lese " + file + ": " + e.Message); }
            });
        }

        // WAV til stereo i utgangsraten: 16/24/32 bit og float, mono eller stereo,
        // lineær interpolasjon mellom samplene.
        static float[] ReadWav(byte[] b, int outRate)
        {
            // Walks the RIFF chunks starting at byte 12, just past the RIFF/size/WAVE header. Each
            // chunk is a 4-byte id and a little-endian 4-byte size, followed by the payload.
            int format = 0, channels = 0, rate = 0, bits = 0;
            for (int at = 12; at + 8 <= b.Length;)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, at, 4);
                int size = System.BitConverter.ToInt32(b, at + 4);
                if (id == "fmt ")
                {
                    // Offsets count from the chunk start, so the payload begins at +8: format tag,
                    // channels at +10, sample rate at +12, bits per sample at +22.
                    format = System.BitConverter.ToUInt16(b, at + 8);
                    channels = System.BitConverter.ToUInt16(b, at + 10);
                    rate = System.BitConverter.ToInt32(b, at + 12);
                    bits = System.BitConverter.ToUInt16(b, at + 22);
                    // 0xFFFE is the extensible format; its real format code is the first two bytes
                    // of the SubFormat GUID, which sits 24 bytes into the payload.
                    if (format == 0xFFFE) format = System.BitConverter.ToUInt16(b, at + 32);
                }
                else if (id == "data")
                {
                    // A data chunk that arrives before fmt leaves channels at 0 and is rejected,
                    // as is any sample size that is not a whole number of bytes.
                    if (channels < 1 || rate <= 0 || bits % 8 != 0) throw new Exception("ukjent format");
                    int width = bits / 8;
                    // Returns one sample scaled to -1..1. A channel index past the last channel is
                    // clamped, so a mono file feeds both left and right. Format 3 at 32 bits is
                    // IEEE float; everything else is read as signed integer PCM, and 8-bit input
                    // throws.
                    float Sample(int frame, int ch)
                    {
                        int o = at + 8 + (frame * channels + Math.Min(ch, channels - 1)) * width;
                        if (format == 3 && bits == 32) return System.BitConverter.ToSingle(b, o);
                        switch (bits)
                        {
                            case 16: return System.BitConverter.ToInt16(b, o) / 32768f;
                            // Packs the three bytes into the top of an int, then shifts right
                            // arithmetically to sign-extend. Bytes 00 00 80 give 0x80000000 >> 8 =
                            // -8388608, which is -1.0.
                            case 24: return ((b[o] << 8 | b[o + 1] << 16 | b[o + 2] << 24) >> 8) / 8388608f;
                            case 32: return System.BitConverter.ToInt32(b, o) / 2147483648f;
                            default: throw new Exception(bits + " bit");
                        }
                    }
                    // Uses the smaller of the declared size and the bytes actually present, so a
                    // truncated file is not read past its end.
                    int frames = Math.Min(size, b.Length - at - 8) / (width * channels);
                    // The long product avoids overflow. For example, 22050 frames at 22050 Hz
                    // become 48000 frames at 48000 Hz.
                    int n = (int)((long)frames * outRate / rate);
                    var o2 = new float[n * 2];
                    for (int i = 0; i < n; i++)
                    {
                        // x is the source position. For example, at 22050 Hz into 44100 Hz, i = 3
                        // gives x = 1.5, so p = 1, q = 2 and f = 0.5. q is clamped at the last
                        // frame.
                        double x = (double)i * rate / outRate;
                        int p = (int)x, q = Math.Min(p + 1, frames - 1);
                        float f = (float)(x - p);
                        for (int c = 0; c < 2; c++)
                            o2[2 * i + c] = Sample(p, c) * (1 - f) + Sample(q, c) * f;
                    }
                    // Lydstyrken jevnes ut mot lydlandskapet: RMS mot PieceRms, toppen høyst PiecePeak.
                    double sum = 0; float peak = 0;
                    // The sum runs over both channels; Max(1, …) below keeps an empty result from
                    // dividing by zero.
                    foreach (float v in o2) { sum += v * v; peak = Math.Max(peak, Math.Abs(v)); }
                    float rms = (float)Math.Sqrt(sum / Math.Max(1, o2.Length));
                    // With rms 0.01 and peak 0.5, the gain is 4.7, but 0.5 × 4.7 exceeds 0.6, so
                    // the gain becomes 1.2. Near-silent audio keeps a gain of 1.
                    float gainP = rms > 1e-5f ? PieceRms / rms : 1f;
                    if (peak * gainP > PiecePeak) gainP = PiecePeak / peak;
                    for (int i = 0; i < o2.Length; i++) o2[i] *= gainP;
                    return o2;
                }
                // RIFF pads odd-sized chunks with one byte, so (size & 1) keeps the walk aligned.
                at += 8 + size + (size & 1);
            }
            throw new Exception("ingen lyd i fila");
        }

        /// <summary>
        /// Targets written by the main thread and read once per buffer by the audio thread. gain
        /// comes from Update; wind, rain, stream and streamRush come from Set and Streams.
        /// </summary>
        volatile float gain, wind = 0.6f, rain;
        volatile float stream, streamRush;   // vann som faller og renner nær, 0 til 1
        /// <summary>
        /// Starting at -10 makes the first Set scan the streams at once, and keeps gain at 0 until
        /// Set has been called.
        /// </summary>
        float lastSet = -10f, streamHeard = -10f;
        /// <summary>
        /// The only path from the cue methods to the audio thread. voices is touched only inside
        /// the audio callback.
        /// </summary>
        readonly ConcurrentQueue<float[]> incoming = new ConcurrentQueue<float[]>();
        readonly System.Random rnd = new System.Random();
        /// <summary>
        /// Each voice holds its samples, a pan from -1 (left) to 1 (right), and its read position.
        /// </summary>
        readonly List<(float[] s, float pan, int at)> voices = new List<(float[] s, float pan, int at)>();
        readonly Music tune = new Music();
        float[] tuneBuf = new float[0];
        int rate;
        /// <summary>
        /// Filter and glide states that persist across audio buffers; only the audio thread touches
        /// them.
        /// </summary>
        float master, windLp, windLp2, leafLo, leafHi;
        float rainNow, rainLo, rainHi, drop, dropLp;
        float brookNow, rushNow, brookLo, brookHi, brookLo2, gust = 0.5f, gustTarget = 0.5f;
        double time;
        float swirl = 0.5f, swirlTarget = 0.5f;
        readonly float[] bubF = new float[6], bubA = new float[6], bubPh = new float[6];
        /// <summary>
        /// Next event times, measured in seconds of the audio clock `time`.
        /// </summary>
        double nextBird = 4, nextNight = 3;
        float nightNow;
        float howlLow, howlBand, howlF = 520, howlFTarget = 520, coldGust = 0.5f, coldGustTarget = 0.5f;
        /// <summary>
        /// Read on every sample of the audio thread, so a change fades in through nightNow.
        /// </summary>
        public volatile bool Night;

        void Awake() { rate = AudioSettings.outputSampleRate; }

        /// <summary>
        /// Gain drops to 0 once Set has not been called for 0.25 s, and master then fades the bed
        /// and the voices out.
        /// </summary>
        void Update() { gain = Time.unscaledTime - lastSet < 0.25f ? Volume / (float)NormalVolume : 0f; }

        /// <summary>Lydlandskapet ved hver oppdatering: terrenget, om det regner,
        /// hvor nær vann renner, og om melodien skal spille.</summary>
        public void Set(World w, Vector2 pos, float rainNow, bool running, float intensity)
        {
            // The melody plays only while running and MusicOn are both true.
            tune.Playing = running && MusicOn;
            tune.Intensity = intensity;
            // Blocked and Rough ground both give the loudest wind; Slow ground damps it to 0.35,
            // and anything else gives 0.6.
            wind = w.GroundAt(pos.x, pos.y) switch
            {
                Ground.Blocked => 1f,
                Ground.Rough => 1f,
                Ground.Slow => 0.35f,
                _ => 0.6f,
            };
            rain = rainNow;
            lastSet = Time.unscaledTime;
            // Limits the stream scan, which walks every flow line, to once every 0.2 s.
            if (Time.unscaledTime - streamHeard >= 0.2f)
            {
                streamHeard = Time.unscaledTime;
                Streams(w, pos);
            }
        }

        /// <summary>Hvor mye vann som renner og faller i nærheten: bekker og fosser
        /// innen 30 meter, svakere med avstanden.</summary>
        void Streams(World w, Vector2 pos)
        {
            float brook = 0f, fall = 0f;
            // Samples every second point of each flow line. Points further than 30 m away are
            // skipped, as are points whose Item4 is at least 1. The +4 in the denominator keeps
            // the contribution finite at zero distance. For example, Item1 = 4 and Item2 = 0.15 at
            // 0 m add 2 × 0.2 × 0.5 / 4 = 0.05.
            for (int i = 0; i < w.Flow.Count; i++)
            {
                var line = w.Flow[i];
                var info = w.FlowInfo[i];
                for (int j = 0; j < line.Length; j += 2)
                {
                    float dx = line[j].X - pos.x, dz = line[j].Y - pos.y;
                    float d2 = dx * dx + dz * dz;
                    if (d2 > 30f * 30f || info[j].Item4 >= 1f) continue;
                    brook += Mathf.Sqrt(info[j].Item1) * (0.05f + info[j].Item2) * 0.5f / (d2 + 4f);
                }
            }
            foreach (var f in w.Falls)
            {
                float dx = f.Item1 - pos.x, dz = f.Item2 - pos.y;
                float d2 = dx * dx + dz * dz;
                // A fall with Item4 = 1 at 2 m adds 2 / 8 = 0.25, which gives stream 0.225 and
                // streamRush 0.75.
                if (d2 < 30f * 30f) fall += f.Item4 * 2f / (d2 + 4f);
            }
            stream = Mathf.Clamp01((brook + fall) * 0.9f);
            streamRush = Mathf.Clamp01(fall * 3f);
        }

        /// <summary>Korte pip, <paramref name="count"/> stykker etter hverandre.</summary>
        public void Beep(int count = 1)
        {
            if (rate <= 0) return;
            const float tone = 0.16f, gap = 0.09f;
            // Each beep lasts 0.16 s and is followed by a 0.09 s gap. A count of 0 yields an empty
            // buffer, which the callback drops at once.
            float[] s2 = new float[(int)(rate * (count * (tone + gap)))];
            for (int b = 0; b < count; b++)
            {
                int at = (int)(rate * (b * (tone + gap)));
                int len = (int)(rate * tone);
                for (int i = 0; i < len; i++)
                {
                    float t = i / (float)rate;
                    // An 80-sample attack and a 300-sample release keep the tone edges free of
                    // clicks.
                    float env = Mathf.Min(1, i / 80f) * Mathf.Min(1, (len - i) / 300f);
                    float w = 2 * Mathf.PI * 3300 * t;
                    s2[at + i] = env * 0.16f * (Mathf.Sin(w) + 0.3f * Mathf.Sin(3 * w) + 0.12f * Mathf.Sin(5 * w));
                }
            }
            incoming.Enqueue(s2);
        }

        /// <summary>Et varsel: seks toner som veksler mellom høy og lav.</summary>
        public void Alarm()
        {
            if (rate <= 0) return;
            const float step = 0.17f;
            // Six 0.17 s steps alternating between 880 and 620 Hz. The phase is accumulated rather
            // than recomputed, so frequency changes do not jump the waveform.
            int n = (int)(rate * step * 6);
            float[] s2 = new float[n];
            float ph = 0;
            for (int i = 0; i < n; i++)
            {
                int k = (int)((i / (float)rate) / step);            // hvilken tone
                float f = (k % 2 == 0 ? 880 : 620);                 // hakk ned, hakk opp
                ph += 2 * Mathf.PI * f / rate;
                // t is the sample offset within the current step and w is the step length. The
                // envelope fades each step's edges and adds a 600-sample fade at the very end.
                int t = i - (int)(k * step * rate), w = (int)(step * rate);
                float env = Mathf.Min(1, t / 60f) * Mathf.Min(1, (w - t) / 120f) * Mathf.Min(1, (n - i) / 600f);
                float wave = Mathf.Sin(ph) + 0.33f * Mathf.Sin(3 * ph) + 0.2f * Mathf.Sin(5 * ph)
                           + 0.14f * Mathf.Sin(7 * ph);
                s2[i] = env * 0.10f * wave;
            }
            incoming.Enqueue(s2);
        }

        /// <summary>Lyden av at posten er funnet: et kort arpeggio, lengre og dypere når runden
        /// er fullført (<paramref name="finish"/>), da med en klingende akkord til slutt; klokkene
        /// klinger ut og noen fugler kvitrer etterpå. Er lydfila lastet, spilles den i stedet.</summary>
        public void Found(bool finish = false)
        {
            if (rate <= 0) return;
            // Er lydfila lastet, spilles den i stedet.
            if (piece != null) { pieceStart = true; return; }
            var noise = new System.Random();
            // A finish plays six notes from C5 to G6, 0.085 s apart; otherwise four notes from C6
            // to C7, 0.075 s apart.
            float[] notes = finish ? new[] { 523.3f, 659.3f, 784f, 1046.5f, 1318.5f, 1568f }
                                   : new[] { 1046.5f, 1318.5f, 1568f, 2093f };
            float step = finish ? 0.085f : 0.075f;
            float start = 0.07f, first = start + 0.05f, tail = first + notes.Length * step + 0.05f;
            // Without a finish, the length is 0.12 + 4 × 0.075 + 0.9 = 1.32 s. With a finish, the
            // tail starts at 0.68 s and the buffer lasts 3.08 s.
            float end = finish ? tail + 2.4f : first + notes.Length * step + 0.9f;
            var s2 = new float[(int)(rate * end)];
            // Et kort klikk før arpeggioet.
            {
                // A 0.07 s click at 2900 Hz fills the time before the first note.
                int hak = (int)(rate * start);
                for (int i = 0; i < hak; i++)
                {
                    float w = 2 * Mathf.PI * 2900 * i / rate;
                    s2[i] += Mathf.Min(1, i / 60f) * Mathf.Min(1, (hak - i) / 200f) * 0.11f
                           * (Mathf.Sin(w) + 0.25f * Mathf.Sin(3 * w));
                }
            }
            // The last note is slightly louder. A finish also lengthens every note's decay.
            for (int k = 0; k < notes.Length; k++)
                Bell(s2, first + k * step, notes[k],
                     k == notes.Length - 1 ? 0.13f : 0.1f, finish ? 0.7f : 0.45f);
            // The four-note chord starts at the tail with tremolo. Bell cuts each note at the
            // buffer's end.
            if (finish)
                foreach (float f in new[] { 1046.5f, 1318.5f, 1568f, 2093f })
                    Bell(s2, tail, f, 0.075f, 1.6f, tremolo: true);
            // Fugler kvitrer etterpå, tettest i starten og svakere mot slutten.
            float lastNote = first + notes.Length * step * 0.6f;
            // Bird chirps may begin once the arpeggio is 60% done. Without a finish, that is 0.3
            // s, which leaves a quiet span of 1.32 - 0.3 - 0.3 = 0.72 s.
            float quiet = end - lastNote - 0.3f;
            int birds = finish ? 22 : 9;
            for (int i = 0; i < birds; i++)
            {
                // Raising a uniform value to the power 1.6 skews start times toward the beginning
                // of the span.
                float at = lastNote + quiet * (float)Math.Pow(noise.NextDouble(), 1.6);
                // Pitches fall between 3000 and 6500 Hz. The amplitude falls linearly from 0.025
                // at the span's start to about 0.3 / (quiet + 0.3) of that at its end.
                Bell(s2, at, 3000 + 3500 * (float)noise.NextDouble(),
                     0.025f * (1 - (at - lastNote) / (quiet + 0.3f)), 0.12f);
            }
            incoming.Enqueue(s2);
        }

        /// <summary>Et sukk: pust gjennom tre formanter som glir nedover,
        /// med et kort pust i starten.</summary>
        void Sigh()
        {
            var noise = new System.Random();
            int n = (int)(rate * 2.1f);
            float[] s2 = new float[n];
            float s1 = 0, s2b = 0, s3 = 0, s4 = 0, s5 = 0, s6 = 0;
            float phase = 0, wind = 0;
            float aLp = Lp(900), cLp = Lp(5000), w = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate, x = t / 2.1f;
                float r = (float)(noise.NextDouble() * 2 - 1);
                // A sawtooth gliding from 140 to 95 Hz, smoothed by a 900 Hz one-pole filter,
                // forms the voiced source.
                phase += (140 - 45 * x) / rate; if (phase >= 1) phase -= 1;
                wind += aLp * ((phase * 2 - 1) - wind);
                // Stemt andel av pusten, sterkest midt i.
                float gate = Mathf.Clamp01((t - 0.12f) / 0.25f) * Mathf.Clamp01((1.5f - t) / 0.6f) * 0.35f;
                // The voiced share rises after 0.12 s and falls before 1.5 s, capped at 0.35. The
                // breath mixes noise with that share of the sawtooth.
                float breath = r * (1 - gate * 0.6f) + wind * gate;
                // The three formant centres glide down over the sound: 780→580, 1250→920 and
                // 2550→2400 Hz.
                float a = 780 - 200 * x, b = 1250 - 330 * x, c = 2550 - 150 * x;
                float ga = 2 * Mathf.Sin(Mathf.PI * a / rate), gb = 2 * Mathf.Sin(Mathf.PI * b / rate), gc = 2 * Mathf.Sin(Mathf.PI * c / rate);
                // Each line is a state-variable filter (low, band) with coefficient 2·sin(π f /
                // rate). The band outputs are summed with weights 1, 0.55 and 0.2.
                s1 += ga * s2b; s2b += ga * (breath - s1 - 0.16f * s2b);
                s3 += gb * s4;  s4 += gb * (breath - s3 - 0.18f * s4);
                s5 += gc * s6;  s6 += gc * (breath - s5 - 0.22f * s6);
                float y = s2b + 0.55f * s4 + 0.2f * s6;
                // Et kort pust i starten.
                w += cLp * (r - w);
                // The burst is noise minus half of its 5 kHz low-passed part, fading out over the
                // first 0.22 s.
                float burst = (r - w * 0.5f) * Mathf.Clamp01(1 - t / 0.22f) * 0.5f;
                float swell = Mathf.Clamp01((t - 0.04f) / 0.2f);
                // The envelope has a 0.08 s attack, then an exponential decay (0.75 s time
                // constant) after 0.25 s, and a 0.3 s fade to zero at the end.
                float env = Mathf.Clamp01(t / 0.08f) * Mathf.Exp(-Mathf.Max(0f, t - 0.25f) / 0.75f)
                          * Mathf.Clamp01((2.1f - t) / 0.3f);
                s2[i] = (y * swell + burst) * env;
            }
            // Toppen normaliseres.
            float peak = 0;
            for (int i = 0; i < n; i++) peak = Mathf.Max(peak, Mathf.Abs(s2[i]));
            // Scales the peak to 0.25; an all-silent buffer is left as it is.
            if (peak > 0) for (int i = 0; i < n; i++) s2[i] *= 0.25f / peak;
            incoming.Enqueue(s2);
        }

        /// <summary>Lyden av at en post er funnet: tre stigende klokker, ved siste post fulgt
        /// av en klingende akkord. Er lydfila lastet, spilles den i stedet.</summary>
        public void PlaceFound(bool last = false)
        {
            if (rate <= 0) return;
            if (piece != null) { pieceStart = true; return; }
            // G4, C5, E5, og ved siste post C5, E5, G5 med tremolo.
            float[] notes = { 392f, 523.3f, 659.3f };
            // The buffer lasts 0.42 + 2 = 2.42 s, or 3.62 s at the last post.
            float gap = notes.Length * 0.14f + (last ? 3.2f : 2f);
            var s2 = new float[(int)(rate * gap)];
            for (int b = 0; b < notes.Length; b++)
                Bell(s2, 0.02f + b * 0.14f, notes[b], 0.05f, 0.6f);
            if (last)
            {
                float[] voice = { 523.3f, 659.3f, 784f };
                for (int v = 0; v < voice.Length; v++)
                    Bell(s2, 0.02f + notes.Length * 0.14f + 0.1f, voice[v], 0.04f, 1.1f, tremolo: true);
            }
            incoming.Enqueue(s2);
        }

        /// <summary>Ei klokketone med overtoner som dør ut eksponentielt, lagt oppå
        /// <paramref name="s"/> fra tida <paramref name="at"/>.</summary>
        void Bell(float[] s, float at, float f, float amp, float decay, bool tremolo = false)
        {
            int a = (int)(rate * at);
            // The tone runs for four decay constants (e^-4 ≈ 2%) or to the buffer's end. A start
            // past the end makes len negative, so nothing is written.
            int len = Math.Min(s.Length - a, (int)(rate * decay * 4));
            for (int i = 0; i < len; i++)
            {
                float t = i / (float)rate;
                // A 40-sample attack, an exponential decay, and a 400-sample fade at the cut-off
                // point, so truncation does not click. Tremolo adds a 5.5 Hz, ±15% swell.
                float env = Mathf.Min(1, i / 40f) * Mathf.Exp(-t / decay) * Mathf.Min(1, (len - i) / 400f);
                if (tremolo) env *= 0.85f + 0.15f * Mathf.Sin(5.5f * 2 * Mathf.PI * t);
                float w = 2 * Mathf.PI * f * t;
                // The 2.76× partial decays quickly (e^-6t) and gives the strike an inharmonic
                // edge; the octave sits at 0.12.
                s[a + i] += amp * env * (Mathf.Sin(w)
                    + 0.25f * Mathf.Exp(-t * 6) * Mathf.Sin(2.76f * w)
                    + 0.12f * Mathf.Sin(2 * w));
            }
        }

        /// <summary>
        /// One-pole low-pass coefficient for y += a·(x − y). For example, 260 Hz at 48 kHz gives a
        /// ≈ 0.033.
        /// </summary>
        float Lp(float fc) { return 1 - Mathf.Exp(-2 * Mathf.PI * fc / rate); }
        /// <summary>
        /// Draws from the shared rnd, which in this class is used only by methods the audio
        /// callback runs; Found and Sigh create their own Random.
        /// </summary>
        float White() { return (float)(rnd.NextDouble() * 2 - 1); }

        /// <summary>
        /// Overwrites data with the mono bed, then drains new voices. When both master and gain are
        /// near zero, it discards voices, stops the piece and returns. Otherwise it adds the piece,
        /// the melody, scheduled birds or night sounds, and all panned voices.
        /// </summary>
        void OnAudioFilterRead(float[] data, int channels)
        {
            if (rate <= 0) return;
            int n = data.Length / channels;
            // Snapshots the volatile targets once per buffer, so each buffer sees one consistent
            // set.
            float g = gain, w = wind, rw = rain, st = stream, sr = streamRush;    // målnivåene hit
            float aLp = Lp(260), bLp = Lp(90);            // vindsus
            float l1Lp = Lp(1200), l2Lp = Lp(4500);       // løvsus i vind
            float rLp = Lp(700), rHp = Lp(7000);          // regn
            float dLp = Lp(2500);                         // dråpene på løvet
            // Vannet: bånd av filtrert støy.
            float bLo = Lp(380), bLo2 = Lp(180), bHi = Lp(2400);
            // At 48 kHz, vl ≈ 0.92. This keeps per-sample glide speeds the same in seconds at any
            // output rate.
            float vl = 44100f / rate;   // glattingen regnet om fra 44,1 kHz
            for (int i = 0; i < n; i++)
            {
                // With a factor of 0.0008, master reaches about 63% of the step in 1250 samples,
                // about 28 ms.
                master += (g - master) * 0.0008f * vl;
                time += 1.0 / rate;
                // There is a 1-in-(2·rate) chance per sample, so on average a new gust target
                // arrives every 2 s.
                if (rnd.Next(rate * 2) == 0) gustTarget = 0.25f + 0.75f * (float)rnd.NextDouble();  // nye vindkast
                gust += (gustTarget - gust) * 0.00003f * vl;
                rainNow += (rw - rainNow) * 0.00002f * vl;
                float aw = White();
                // The wind is white noise passed through 260 Hz and then 90 Hz low-passes.
                // Subtracting the 1200 Hz low-pass from the 4500 Hz one leaves a leaf band between
                // them.
                windLp += aLp * (aw - windLp); windLp2 += bLp * (windLp - windLp2);
                leafLo += l1Lp * (aw - leafLo); leafHi += l2Lp * (aw - leafHi);
                // With w = 0.35, the terrain factor is 0.25 + 0.75 × 0.35 ≈ 0.51; w = 1 gives full
                // wind.
                float windHere = (windLp2 * 1.6f + (leafHi - leafLo) * 0.05f * gust) * gust * (0.25f + 0.75f * w);
                nightNow += ((Night ? 1f : 0f) - nightNow) * 2e-5f * vl;   // glir inn på om lag et sekund
                if (nightNow > 0.002f)
                {
                    // Nattvind: støy gjennom et smalt båndpass som hyler, med kalde kast.
                    if (rnd.Next(rate * 3) == 0) coldGustTarget = 0.15f + 0.85f * (float)rnd.NextDouble();
                    // Night state updates only while nightNow is above the threshold; otherwise it
                    // stays frozen until night returns.
                    coldGust += (coldGustTarget - coldGust) * 2e-5f * vl;
                    if (rnd.Next(rate * 4) == 0) howlFTarget = Rnd(360f, 640f);
                    howlF += (howlFTarget - howlF) * 1e-5f * vl;
                    // The howl centre follows coldGust, from 0.8 to 1.25 times howlF. The filter
                    // below uses a low damping of q = 0.07, which gives a narrow, ringing band.
                    float f0 = howlF * (0.8f + 0.45f * coldGust);
                    float ghw = 2 * Mathf.Sin(Mathf.PI * f0 / rate);
                    float q = 0.07f;
                    howlLow += ghw * howlBand; howlBand += ghw * (aw - howlLow - q * howlBand);
                    float howl = howlBand * 0.12f * coldGust * coldGust;
                    float rust = (leafHi - leafLo) * 0.09f * coldGust;
                    windHere += (howl + rust) * nightNow * (0.4f + 0.6f * w);
                }
                float rainHere = 0;
                if (rainNow > 0.002f)
                {
                    float ar = White();
                    rainLo += rLp * (ar - rainLo); rainHi += rHp * (ar - rainHi);
                    // The chance of a drop per sample is rainNow × 0.004. Each drop sets a level
                    // of at least 0.3 to 1, which then decays by 0.995 per sample.
                    if (rnd.NextDouble() < rainNow * 0.004 * vl) drop = Mathf.Max(drop, 0.3f + 0.7f * (float)rnd.NextDouble());
                    dropLp += dLp * (ar * drop - dropLp); drop *= Mathf.Pow(0.995f, vl);
                    // Rain is the 700–7000 Hz band plus drops, scaled by the gliding rain level.
                    rainHere = ((rainHi - rainLo) * 0.5f + dropLp * 0.6f) * rainNow;
                }
                // With a factor of 0.00004, the water level settles over about 25000 samples,
                // roughly 0.57 s.
                brookNow += (st - brookNow) * 0.00004f * vl;      // vannet glir inn og ut langsomt
                rushNow += (sr - rushNow) * 0.00004f * vl;
                float water = 0;
                if (brookNow > 0.002f)
                {
                    float ar = White();
                    brookLo += bLo * (ar - brookLo);
                    brookLo2 += bLo2 * (ar - brookLo2);
                    brookHi += bHi * (ar - brookHi);
                    // A 1-in-(rate/12) chance per sample, so about twelve new swirl targets per
                    // second.
                    if (rnd.Next(rate / 12) == 0) swirlTarget = 0.35f + 0.65f * (float)rnd.NextDouble();     // hvirvlene skifter
                    swirl += (swirlTarget - swirl) * 0.0006f * vl;
                    // The hum mixes the 380–2400 Hz band, scaled by swirl, with the 180–380 Hz
                    // band. The rush adds noise above 2400 Hz in proportion to rushNow.
                    float hum = (brookHi - brookLo) * (0.6f + 0.6f * swirl) + (brookLo - brookLo2) * 0.5f;
                    float falling = (ar - brookHi) * 0.25f * rushNow;    // fossens brus
                    float bub = 0;
                    for (int k = 0; k < bubF.Length; k++)
                    {
                        // Six bubble slots. A slot is free while its amplitude is below 0.001, and
                        // a free slot starts a bubble at 25–85 times per second depending on
                        // swirl.
                        if (bubA[k] < 0.001f)
                        {
                            // nye bobler oftere når vannet virvler
                            if (rnd.NextDouble() < (25f + 60f * swirl) / rate)
                            { bubF[k] = 450f + 1300f * (float)rnd.NextDouble(); bubA[k] = 0.15f + 0.35f * (float)rnd.NextDouble(); bubPh[k] = 0; }
                        }
                        else
                        {
                            bubPh[k] += 2 * Mathf.PI * bubF[k] / rate;
                            // boblene stiger i tone og dør raskt ut
                            bubF[k] *= Mathf.Pow(1.00006f, vl);
                            bubA[k] *= Mathf.Pow(0.9982f, vl);
                            bub += Mathf.Sin(bubPh[k]) * bubA[k];
                        }
                    }
                    water = (hum * 1.4f + bub * 0.035f + falling) * brookNow;
                }
                // The same mono value goes to every channel.
                float mix = (windHere * 0.09f + rainHere * 0.12f + water * 0.055f) * master;
                for (int c = 0; c < channels; c++) data[i * channels + c] = mix;
            }
            while (incoming.TryDequeue(out var s2)) voices.Add((s2, 0f, 0));
            // Lydfila startes fra begynnelsen.
            if (pieceStart) { pieceStart = false; pieceAt = 0; }
            // Skogen er stille når den ikke er slått på og ingenting klinger ut.
            if (master < 0.0001f && g < 0.0001f) { voices.Clear(); pieceAt = -1; return; }
            // Local copy of the volatile reference, so the loader cannot change it halfway through
            // the loop.
            var tuneNow = piece;
            // Lydfila mikses inn, skalert med master.
            if (pieceAt >= 0 && tuneNow != null)
            {
                // Plays at most one buffer of the remaining frames. A mono output takes the
                // average of left and right.
                int k = Math.Min(n, tuneNow.Length / 2 - pieceAt);
                for (int i = 0; i < k; i++)
                {
                    float l = tuneNow[2 * (pieceAt + i)] * master;
                    float r = tuneNow[2 * (pieceAt + i) + 1] * master;
                    if (channels == 1) data[i] += 0.5f * (l + r);
                    else { data[i * channels] += l; data[i * channels + 1] += r; }
                }
                pieceAt = pieceAt + k >= tuneNow.Length / 2 ? -1 : pieceAt + k;
            }
            // The buffer is reallocated only when the buffer size changes; otherwise it is
            // cleared, so Render starts from silence.
            if (tuneBuf.Length != n) tuneBuf = new float[n];
            else System.Array.Clear(tuneBuf, 0, n);
            tune.Render(tuneBuf, master);
            for (int i = 0; i < n; i++)
                for (int c = 0; c < channels; c++) data[i * channels + c] += tuneBuf[i];
            // Sporadiske fuglekvitter om dagen, sjeldnere i regn.
            if (time > nextBird)
            {
                // Rain suppresses birds with probability rainNow; at rain 0.7, only 30% of the
                // slots chirp. The next slot comes 3–13 s later either way.
                if (!Night && rnd.NextDouble() > rainNow)
                    voices.Add((Bird(), (float)rnd.NextDouble() * 2 - 1, 0));
                nextBird = time + 3 + rnd.NextDouble() * 10;
            }
            // Night voices are tried every 8–26 s. NightVoice may return null, which adds nothing.
            if (Night && time > nextNight)
            {
                if (rnd.NextDouble() > rainNow)
                {
                    var o = NightVoice();
                    if (o != null) voices.Add((o, (float)rnd.NextDouble() * 2 - 1, 0));
                }
                // Nattlydene kommer sjeldnere enn fuglene.
                nextNight = time + 8 + rnd.NextDouble() * 18;
            }
            // Iterates backwards so that RemoveAt does not skip the next voice.
            for (int v = voices.Count - 1; v >= 0; v--)
            {
                var voice = voices[v];
                int k = Math.Min(n, voice.s.Length - voice.at);
                // Constant-power pan: pl² + pr² = 1. The centre gives 0.707 on each side, and ×
                // 1.41 brings that back to about 1.
                float pl = Mathf.Sqrt(0.5f * (1 - voice.pan)), pr = Mathf.Sqrt(0.5f * (1 + voice.pan));
                for (int i = 0; i < k; i++)
                {
                    float o = voice.s[voice.at + i] * master;
                    if (channels == 1) data[i] += o;
                    else { data[i * channels] += o * pl * 1.41f; data[i * channels + 1] += o * pr * 1.41f; }
                }
                // Finished voices are removed; the others keep their advanced read position for
                // the next buffer.
                if (voice.at + k >= voice.s.Length) voices.RemoveAt(v);
                else voices[v] = (voice.s, voice.pan, voice.at + k);
            }
        }

        /// <summary>En fuglekvitter: 2 til 6 toner med glidende tonehøyde.</summary>
        float[] Bird()
        {
            // Next's upper bound is exclusive, so a chirp has 2 to 6 notes.
            int notes = rnd.Next(2, 7);
            float f0 = 2600 + 2200 * (float)rnd.NextDouble(), dur = 0.05f + 0.08f * (float)rnd.NextDouble();
            float gap = 0.04f + 0.06f * (float)rnd.NextDouble(), amp = 0.012f + 0.03f * (float)rnd.NextDouble();
            var s2 = new float[(int)(rate * notes * (dur + gap))];
            float ph = 0;
            for (int b = 0; b < notes; b++)
            {
                int a = (int)(rate * b * (dur + gap)), n = (int)(rate * dur);
                float f = f0 * (0.85f + 0.3f * (float)rnd.NextDouble());                    // hver tone litt ulik
                float sweep = (float)rnd.NextDouble() * 1600f - 800f;
                for (int i = 0; i < n && a + i < s2.Length; i++)
                {
                    float x = i / (float)n;   // stigende eller synkende tone
                    // Each note sweeps up to ±800 Hz linearly, with a 120 Hz wobble of 30 cycles
                    // per note. The phase carries over between notes.
                    ph += 2 * Mathf.PI * (f + sweep * x + 120 * Mathf.Sin(30 * 2 * Mathf.PI * x)) / rate;
                    // A half-sine envelope over each note.
                    s2[a + i] = Mathf.Sin(ph) * Mathf.Sin(Mathf.PI * x) * amp;
                }
            }
            return s2;
        }

        float Rnd(float lo, float hi) { return lo + (hi - lo) * (float)rnd.NextDouble(); }

        /// <summary>Noe ute i skogen om natta: kvister som knekker, en rev som bjeffer,
        /// eller ingenting.</summary>
        float[] NightVoice()
        {
            // 45% twigs, 10% fox barks, and 45% silence.
            double pick = rnd.NextDouble();
            return pick < 0.45 ? Twigs() : pick < 0.55 ? FoxBarks() : null;
        }

        /// <summary>Kvister som knekker: ett til tre korte klikk av høypassfiltrert støy.</summary>
        float[] Twigs()
        {
            // One to three knocks in a 0.6 s buffer, each starting 0.04–0.16 s after the last.
            // Subtracting the 1800 Hz low-pass leaves the high end, and each click decays with a 4
            // ms time constant. Clicks that would run past the buffer are cut.
            int knocks = rnd.Next(1, 4);
            float amp = Rnd(0.04f, 0.11f);
            var s = new float[(int)(rate * 0.6f)];
            float begin = 0, lp = 0; float lpf = Lp(1800);
            for (int k = 0; k < knocks; k++)
            {
                int at = (int)(rate * begin), len = (int)(rate * Rnd(0.012f, 0.03f));
                float level = amp * Rnd(0.5f, 1f);
                for (int i = 0; i < len && at + i < s.Length; i++)
                {
                    float white = White();
                    lp += lpf * (white - lp);
                    s[at + i] += (white - lp) * level * Mathf.Exp(-i / (rate * 0.004f));
                }
                begin += Rnd(0.04f, 0.16f);
            }
            return s;
        }

        /// <summary>Rev i avstand: to til fire korte bjeff med fallende grunntone,
        /// sagtann blandet med støy.</summary>
        float[] FoxBarks()
        {
            // Two to four barks, each 0.2 s long, spaced 0.2 s plus a 0.5–0.9 s gap. The pitch
            // falls from 1.15 to 0.8 times f0. The value named dur scales the amplitude.
            int n = rnd.Next(2, 5);
            float f0 = Rnd(330f, 430f), dur = Rnd(0.015f, 0.03f), gap = Rnd(0.5f, 0.9f);
            var s = new float[(int)(rate * n * (0.2f + gap))];
            for (int b = 0; b < n; b++)
            {
                int at = (int)(rate * b * (0.2f + gap)), len = (int)(rate * 0.2f);
                float ph = 0;
                for (int i = 0; i < len; i++)
                {
                    float x = i / (float)len;
                    ph += 2 * Mathf.PI * f0 * (1.15f - 0.35f * x) / rate;
                    float env = Mathf.Clamp01(x / 0.08f) * Mathf.Pow(1 - x, 1.5f);   // brå start, lang svak hale
                    s[at + i] += (Saw(ph) * 0.7f + White() * 0.35f) * env * dur;
                }
            }
            // A near value of 0.1 gives a low-pass cutoff of 1200 + 70 = 1270 Hz.
            return Distance(s, 0.1f);  // langt unna
        }

        /// <summary>
        /// Maps the phase to a ramp from -1 to 1 with a period of 2π.
        /// </summary>
        static float Saw(float ph) { return ((ph / (2 * Mathf.PI)) % 1f) * 2 - 1; }

        /// <summary>Lyd i avstand: et lavpass som tar mer av diskanten jo lengre unna
        /// (<paramref name="near"/> nær 0).</summary>
        float[] Distance(float[] s, float near)
        {
            // The cutoff runs from 1200 Hz at near = 0 up to 8200 Hz at near = 1. The array is
            // filtered in place and returned.
            float coeff = Lp(1200 + 7000 * near * near);
            float lp = 0;
            for (int i = 0; i < s.Length; i++) { lp += coeff * (s[i] - lp); s[i] = lp; }
            return s;
        }
    }
}
