/*
 * Renders the weather and the time of day: sun and ambient light, fog, colour grading, a cloud
 * dome, rain and snow particles, the sky colours on water materials, and shader globals for snow,
 * wilting and a head lamp. The constructor records the scene's starting sun, ambient, fog and
 * skybox as the clear-day baseline and builds its own dome, particle systems and textures. SetDusk
 * switches between day, dusk, dawn and night when the kind changes, swapping the skybox, star
 * mesh, sun direction and the list of named sky objects. Show runs each frame, takes the base
 * colours for the current kind from the flags SetDusk left, and blends them toward overcast grey.
 * The moment stored by SetDusk is reused by the constellation and sky-direction lookups.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace GameOrient
{
    /// <summary>
    /// Owns the GameObjects and materials it creates (dome, rain, snow, stars, dusk sky) and writes
    /// into the water materials handed to it on every Show.
    /// </summary>
    internal sealed class WeatherView
    {
        /// <summary>
        /// May be null; Show then places the dome and the particles around the world origin.
        /// </summary>
        readonly Camera cam;
        readonly Light sun;
        /// <summary>
        /// Clear-day sun values taken from the scene at construction; Show scales them down with
        /// overcast instead of overwriting the baseline.
        /// </summary>
        readonly float sunIntensity, sunShadows;
        /// <summary>
        /// Day baseline for ambient and fog; Show blends from these (or the dusk, dawn or night
        /// set) toward the grey colours.
        /// </summary>
        readonly Color ambSky, ambEquator, ambGround, fogColour;
        readonly Transform deck;
        readonly Material deckMat;

        /// <summary>
        /// Null when the scene has no Volume, and Show then leaves grading alone.
        /// </summary>
        readonly ColorAdjustments grade;
        /// <summary>
        /// Each is multiplied by the clear fraction in Show, so at full overcast all three
        /// overrides reach 0.
        /// </summary>
        const float ClearSaturation = 5f, ClearContrast = 12f, ClearExposure = 0.08f;

        readonly ParticleSystem rain;
        readonly ParticleSystem snow;

        readonly List<Material> water;

        /// <summary>
        /// Unity Perlin noise of the gust clock, roughly 0 to 1, which slants the rain and pushes
        /// the snow drift.
        /// </summary>
        float wind;
        /// <summary>
        /// Advances by raw frame time, unscaled by SettleSpeed, so gusts keep their pace when
        /// settling is sped up.
        /// </summary>
        float gustClock;
        /// <summary>
        /// Can reach MaxLying (1.5), above the visible cover of 1, so after a long fall about half
        /// a unit must melt before the cover starts to thin.
        /// </summary>
        float snowLying;
        /// <summary>
        /// Moves toward RainWilt times the rain strength at 1/WiltMinutes a simulated minute, so it
        /// stays between 0 and 0.75.
        /// </summary>
        float wilting;
        const float WiltMinutes = 3f;
        const float RainWilt = 0.75f, SnowMinutes = 3f, MaxLying = 1.5f;
        const float RainMeltMinutes = 1.5f, SunMeltMinutes = 1.5f;
        const float DuskGlowIntensity = 0.14f, DuskGlowUp = 10f;
        /// <summary>
        /// StarMesh flux settings: full magnitude scaling up to FaintFrom, then a gentler slope for
        /// fainter stars.
        /// </summary>
        const float StarZero = 14.3f, FaintFrom = 3.5f, FaintSlope = 0.5f;

        /// <summary>
        /// Names and directions of bright stars, the moon and deep-sky objects for the current dark
        /// sky; rebuilt by SetDusk and SetNight and emptied by day.
        /// </summary>
        public readonly List<(string Name, Vector3 Dir)> Named = new List<(string, Vector3)>();
        /// <summary>
        /// Multiplies the simulated minutes for snowfall, melting and wilting; 2 makes each of them
        /// run twice as fast.
        /// </summary>
        public float SettleSpeed = 1f;

        GameObject stars;
        /// <summary>
        /// Height of the dawn sun above the horizon in radians, 4 degrees until SetSunriseUp
        /// changes it.
        /// </summary>
        float sunriseUp = 4f * Mathf.Deg2Rad;

        const float MoonBright = 0.9f;
        const float MoonEarthshine = 0.035f;
        const float MoonEnlarged = 2f;
        const float HeadLampPower = 120f;
        const float HeadLampDown = 9f, HeadLampUp = 0.08f;
        const float SunriseGlowIntensity = 2f;
        const float SunriseLightLeast = 6f;
        public const float SunRadius = 0.007f;
        const float SunriseFaintest = -3.5f;
        const float SunriseStarDim = 0.6f;

        /// <summary>
        /// dusk is set for every dark kind, including night and dawn, so the checks in Show test
        /// night first and then dusk together with dawn.
        /// </summary>
        bool night, dawn;
        readonly Material daySky;
        readonly Quaternion sunTurn;
        readonly Color sunColour;
        readonly LightShadows sunShadowKind;

        Material duskSky;
        bool dusk;
        /// <summary>
        /// Lower bound on the fog sight that Show applies on top of the weather's own sight.
        /// </summary>
        public float LeastSight;

        /// <summary>
        /// The moment the current dark sky was computed for; it stays at its default until SetDusk
        /// first builds a dusk, dawn or night sky.
        /// </summary>
        DateTime duskAt;

        public float SnowFallen { get; private set; }

        /// <summary>
        /// snowLying capped at 1: with 1.3 lying the cover reads 1, and it only drops below 1 once
        /// melting has taken off more than 0.3.
        /// </summary>
        public float SnowCover { get { return Mathf.Min(1f, snowLying); } }

        public WeatherView(Camera cam, Shader deckShader, Shader particleShader, Shader snowShader, List<Material> waterMaterials)
        {
            this.cam = cam;
            water = waterMaterials;
            // Holds whatever sun the render settings name, possibly null; every later use of sun
            // checks for null first, and the captured values then stay at their defaults.
            sun = RenderSettings.sun;
            if (sun != null)
            {
                sunIntensity = sun.intensity;
                sunShadows = sun.shadowStrength;
                sunTurn = sun.transform.rotation;
                sunColour = sun.color;
                sunShadowKind = sun.shadows;
            }
            // These captured values are what Show uses for a clear day and what SetDusk's day path
            // leaves in place.
            ambSky = RenderSettings.ambientSkyColor;
            ambEquator = RenderSettings.ambientEquatorColor;
            ambGround = RenderSettings.ambientGroundColor;
            fogColour = RenderSettings.fogColor;
            daySky = RenderSettings.skybox;
            // Sets the same day values that SetDusk writes when it returns to day, so shaders
            // start from a day sky.
            Shader.SetGlobalVector("_AlpsLight", Vector4.one);
            Shader.SetGlobalFloat("_AlpsVeil", 0f);

            deckMat = new Material(deckShader) { name = "Skydekke" };
            deck = Dome(deckMat).transform;

            // Takes the first Volume in the scene and reuses its ColorAdjustments, adding an
            // active one when the profile has none.
            Volume volume = UnityEngine.Object.FindFirstObjectByType<Volume>();
            if (volume != null)
            {
                VolumeProfile profile = volume.profile;
                if (!profile.TryGet(out grade))
                    grade = profile.Add<ColorAdjustments>(true);
            }

            rain = Rain(particleShader);
            snow = Snow(snowShader);
            // The snow and wilting globals start at zero so shaders see bare ground until Show
            // runs its first step.
            Shader.SetGlobalFloat("_SnowCover", 0f);
            Shader.SetGlobalFloat("_SnowFallen", 0f);
            Shader.SetGlobalFloat("_Wilting", 0f);
        }

        /// <summary>
        /// Builds a dome of 13 rings of 33 vertices on a radius of 18000. The rings run from 0.15
        /// radians below the horizon up to the zenith, so the deck also covers the edge under the
        /// horizon. Show moves it onto the camera every frame.
        /// </summary>
        static GameObject Dome(Material mat)
        {
            const int Rows = 12, Cols = 32;
            const float Radius = 18000f;
            var go = new GameObject("Skydekke");
            var data = new MeshData { Name = "Skydekke" };
            for (int row = 0; row <= Rows; row++)
            {
                // Row 0 gives -0.15 rad, row 12 gives pi/2; the top ring's vertices therefore all
                // fall on one point at the zenith.
                float lat = -0.15f + (Mathf.PI / 2f + 0.15f) * row / Rows;
                for (int col = 0; col <= Cols; col++)
                {
                    // Column 32 repeats column 0 at 2 pi, so each ring has a duplicate seam
                    // vertex, which is why rows are Cols + 1 wide below.
                    float lon = col * (2f * Mathf.PI) / Cols;
                    data.Verts.Add(new Vector3(Mathf.Cos(lat) * Mathf.Cos(lon), Mathf.Sin(lat), Mathf.Cos(lat) * Mathf.Sin(lon)) * Radius);
                }
            }
            var tris = new List<int>();
            for (int row = 0; row < Rows; row++)
            {
                for (int col = 0; col < Cols; col++)
                {
                    // v00 and v01 are neighbours in one ring and v10, v11 the same columns one
                    // ring higher; two triangles close each quad, 768 in all.
                    int v00 = row * (Cols + 1) + col;
                    int v01 = v00 + 1;
                    int v10 = v00 + Cols + 1;
                    int v11 = v10 + 1;
                    tris.Add(v00); tris.Add(v10); tris.Add(v01);
                    tris.Add(v01); tris.Add(v10); tris.Add(v11);
                }
            }
            data.Subs.Add(tris.ToArray());
            Mesh mesh = data.ToMesh();
            // Sets the bounds from the radius, a cube 36000 on a side centred on the dome.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2f * Radius);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go;
        }

        /// <summary>
        /// Makes a looping, world-space rain system that is left playing with an emission of zero;
        /// Show sets the rate from the rain strength and moves the emitter over the camera.
        /// </summary>
        static ParticleSystem Rain(Shader shader)
        {
            var go = new GameObject("Regn");
            var ps = go.AddComponent<ParticleSystem>();
            // Clears anything the new system emitted on being added, so the settings below apply
            // before Play.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            // At 9 to 12 m/s over 1.6 s a drop falls 14.4 to 19.2 m, enough to pass the camera,
            // which Show keeps 12 m below the emitter.
            main.startLifetime = 1.6f;
            main.startSpeed = new ParticleSystem.MinMaxCurve(9f, 12f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.008f, 0.014f);
            main.startColor = new Color(0.82f, 0.85f, 0.88f, 0.35f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 12000;
            main.playOnAwake = false;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // Turning the box 90 degrees about x turns its emission axis downward and its 36 by 36
            // face flat, so it becomes a horizontal sheet.
            shape.scale = new Vector3(36f, 36f, 1f);
            shape.rotation = new Vector3(90f, 0f, 0f);

            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            // Default wind slant; Show replaces x each frame with 1.2 + 2 times wind, so drops
            // drift 1.2 to 3.2 m/s sideways.
            vel.x = new ParticleSystem.MinMaxCurve(1.2f);
            vel.y = new ParticleSystem.MinMaxCurve(0f);
            vel.z = new ParticleSystem.MinMaxCurve(0f);

            var emission = ps.emission;
            emission.rateOverTime = 0f;

            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.renderMode = ParticleSystemRenderMode.Stretch;
            // Stretch mode draws each drop as a streak whose length follows its speed, scaled by
            // 0.07.
            pr.velocityScale = 0.07f;
            pr.lengthScale = 1f;
            pr.shadowCastingMode = ShadowCastingMode.Off;
            pr.receiveShadows = false;
            // Without a shader the renderer keeps its default material.
            if (shader != null)
            {
                var mat = new Material(shader) { name = "Regn" };
                // Switches the material to transparent: in Unity's BlendMode numbering 5 and 10
                // are SrcAlpha and OneMinusSrcAlpha, which gives ordinary alpha blending, and with
                // depth writes off the drops don't hide one another; queue 3000 is the transparent
                // queue.
                mat.SetFloat("_Surface", 1f);
                mat.SetOverrideTag("RenderType", "Transparent");
                mat.SetFloat("_SrcBlend", 5f);
                mat.SetFloat("_DstBlend", 10f);
                mat.SetFloat("_ZWrite", 0f);
                mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                mat.renderQueue = 3000;
                mat.SetTexture("_BaseMap", Streak());
                mat.SetColor("_BaseColor", Color.white);
                pr.sharedMaterial = mat;
            }
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Makes a looping, world-space snow system with no emission until Show sets the rate from
        /// the snow strength; flakes start still and fall only by the velocity and noise set here.
        /// </summary>
        static ParticleSystem Snow(Shader shader)
        {
            var go = new GameObject("Snø");
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            // Falling 0.8 to 1.3 m/s for 3.5 to 5 s, a flake drops 2.8 to 6.5 m.
            main.startLifetime = new ParticleSystem.MinMaxCurve(3.5f, 5f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.035f, 0.08f);
            main.startColor = new Color(1f, 1f, 1f, 0.9f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 14000;
            main.playOnAwake = false;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // The box is 14 m tall and Show centres it 4 m above the camera, so flakes appear from
            // 3 m below the eye up to 11 m above it.
            shape.scale = new Vector3(50f, 14f, 50f);

            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            // Show later recentres x on 2.5 times wind, so only z keeps this even sideways spread.
            vel.x = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
            vel.y = new ParticleSystem.MinMaxCurve(-1.3f, -0.8f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);

            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.9f;
            noise.frequency = 0.35f;
            noise.scrollSpeed = 0.4f;
            noise.octaveCount = 2;
            noise.damping = true;

            // Alpha rises over the first fifth of a flake's life and falls over the last fifth, so
            // flakes fade in and out.
            var fade = ps.colorOverLifetime;
            fade.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(1f, 0.8f), new GradientAlphaKey(0f, 1f) });
            fade.color = gradient;

            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
            var spin = ps.rotationOverLifetime;
            spin.enabled = true;
            spin.z = new ParticleSystem.MinMaxCurve(-0.8f, 0.8f);

            var emission = ps.emission;
            emission.rateOverTime = 0f;

            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.shadowCastingMode = ShadowCastingMode.Off;
            pr.receiveShadows = false;
            // Passes position, colour, UV and a random value that stays fixed for each particle
            // throughout its life; the crystal texture below holds four tiles.
            pr.SetActiveVertexStreams(new List<ParticleSystemVertexStream>
            {
                ParticleSystemVertexStream.Position,
                ParticleSystemVertexStream.Color,
                ParticleSystemVertexStream.UV,
                ParticleSystemVertexStream.StableRandomX,
            });
            if (shader != null)
            {
                var mat = new Material(shader) { name = "Snø" };
                mat.renderQueue = 3000;
                mat.SetTexture("_BaseMap", Crystals());
                mat.SetColor("_BaseColor", Color.white);
                pr.sharedMaterial = mat;
            }
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Draws four snow crystals into one 128 by 128 texture, one per 64 pixel tile, as a 2 by 2
        /// grid. Each pixel averages 16 sub-samples folded into a 30 degree wedge, so every crystal
        /// has six-fold mirror symmetry. Red holds crystal coverage and green a soft round glow.
        /// </summary>
        static Texture2D Crystals()
        {
            // Distance from point to a segment starting at from and running length along dir; the
            // projection is clamped to the segment, and dir has to be a unit vector for length to
            // be in the same units.
            float Seg(Vector2 point, Vector2 from, Vector2 dir, float length)
            {
                return (point - (from + dir * Mathf.Clamp(Vector2.Dot(point - from, dir), 0f, length))).magnitude;
            }

            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, true)
            {
                name = "Snøkrystaller",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
            };
            var px = new Color[128 * 128];
            float sector = Mathf.PI / 3f;
            // The 60 degree direction: side branches leave the arm along +x at this angle.
            var branch = new Vector2(0.5f, 0.866f);

            // Coverage 0 to 1 for one crystal kind at a point in the folded wedge, where the main
            // arm lies along +x; the wedge point has radius below 1.
            float Cover(int kind, Vector2 p)
            {
                float d;
                float arm = 0.045f;
                switch (kind)
                {
                    case 0:
                        d = Seg(p, Vector2.zero, Vector2.right, 0.88f);
                        d = Mathf.Min(d, Seg(p, new Vector2(0.32f, 0f), branch, 0.26f));
                        d = Mathf.Min(d, Seg(p, new Vector2(0.52f, 0f), branch, 0.22f));
                        d = Mathf.Min(d, Seg(p, new Vector2(0.7f, 0f), branch, 0.13f));
                        // Edge softened over 0.02: at d = arm the result is 0.5, below arm - 0.01
                        // it is 1, and beyond arm + 0.01 it is 0.
                        return Mathf.Clamp01((arm - d) / 0.02f + 0.5f);
                    case 1:
                        // The dot with the 30 degree direction measures distance to a hexagon
                        // side; below 0.866 * 0.3 the point is inside a hexagonal plate whose
                        // corners lie 0.3 out along the arms, drawn at 0.65.
                        float plate = Vector2.Dot(p, new Vector2(0.866f, 0.5f)) < 0.866f * 0.3f ? 0.65f : 0f;
                        d = Seg(p, Vector2.zero, Vector2.right, 0.82f);
                        d = Mathf.Min(d, Seg(p, new Vector2(0.78f, 0f), branch, 0.08f));
                        d = Mathf.Min(d, Seg(p, new Vector2(0.55f, 0f), branch, 0.06f));
                        return Mathf.Max(plate, Mathf.Clamp01((arm * 1.2f - d) / 0.02f + 0.5f));
                    case 2:
                        d = Seg(p, Vector2.zero, Vector2.right, 0.9f);
                        // Branches at 0.2, 0.29 and so on up to 0.83, eight in all; the length is
                        // the smaller of 0.16 and (0.92 - at) * 0.45, so 0.16 near the centre
                        // shrinking to about 0.04 at 0.83.
                        for (float at = 0.2f; at < 0.85f; at += 0.09f)
                            d = Mathf.Min(d, Seg(p, new Vector2(at, 0f), branch, Mathf.Min(0.16f, (0.92f - at) * 0.45f)));
                        return Mathf.Clamp01((arm * 0.8f - d) / 0.02f + 0.5f);
                    // Kind 3 and above: a hexagon with corners 0.72 out, an inner hexagon outline
                    // at 0.55 of that size, spokes along the arms, and a brighter band just inside
                    // the rim.
                    default:
                        float edge = Vector2.Dot(p, new Vector2(0.866f, 0.5f));
                        float rim = 0.866f * 0.72f;
                        if (edge > rim + 0.01f)
                            return 0f;
                        float soft = Mathf.Clamp01((rim + 0.01f - edge) / 0.02f);
                        float ring = Mathf.Abs(edge - rim * 0.55f) < 0.02f ? 0.85f : 0f;
                        float spoke = Seg(p, Vector2.zero, Vector2.right, 0.72f) < 0.025f ? 0.85f : 0f;
                        float body = edge > rim - 0.05f ? 0.9f : 0.45f;
                        return soft * Mathf.Max(body, Mathf.Max(ring, spoke));
                }
            }

            for (int kind = 0; kind < 4; kind++)
            {
                // Kind 0 fills x 0 to 63 and y 0 to 63, kind 1 the tile to its right, kind 2 the
                // tile above, kind 3 the last.
                int ox = kind % 2 * 64;
                int oy = kind / 2 * 64;
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        float cover = 0f;
                        for (int sy = 0; sy < 4; sy++)
                        {
                            for (int sx = 0; sx < 4; sx++)
                            {
                                // Maps the sub-sample to -1..1 across the tile, then divides by
                                // 0.92 so the crystal's radius of 1 ends at 0.92 of the tile's
                                // half width, leaving a margin.
                                Vector2 q = new Vector2((x + (sx + 0.5f) / 4f) / 64f * 2f - 1f, (y + (sy + 0.5f) / 4f) / 64f * 2f - 1f) / 0.92f;
                                float r = q.magnitude;
                                if (r >= 1f)
                                    continue;
                                // Folds the angle into 0 to 60 degrees and mirrors the upper half,
                                // so Cover only needs the 0 to 30 degree wedge.
                                float angle = Mathf.Repeat(Mathf.Atan2(q.y, q.x), sector);
                                if (angle > sector / 2f)
                                    angle = sector - angle;
                                cover += Cover(kind, new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * r);
                            }
                        }
                        float u = (x + 0.5f) / 64f * 2f - 1f;
                        float v = (y + 0.5f) / 64f * 2f - 1f;
                        float glow = Mathf.Clamp01(1f - Mathf.Sqrt(u * u + v * v));
                        // cover / 16 is the sub-sample average, raised by 15 % and capped at 1;
                        // the glow is (1 - radius) squared times 2, so 1 out to a radius of about
                        // 0.29 and 0 at the tile edge.
                        px[(oy + y) * 128 + ox + x] = new Color(Mathf.Min(1f, cover / 16f * 1.15f), Mathf.Min(1f, glow * glow * 2f), 0f, 1f);
                    }
                }
            }
            tex.SetPixels(px);
            // Builds the mipmaps and then drops the CPU copy, so the texture can't be written
            // again after this.
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>
        /// Makes an 8 by 32 white texture whose alpha is brightest down the centre and fades to the
        /// sides and toward both ends, used for the rain streaks.
        /// </summary>
        static Texture2D Streak()
        {
            var tex = new Texture2D(8, 32, TextureFormat.RGBA32, false)
            {
                name = "Regnstrek",
                wrapMode = TextureWrapMode.Clamp,
            };
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 8; x++)
                {
                    // A tent across the width: for column 3, (3.5 / 8) * 2 - 1 = -0.125, so across
                    // is 0.875 and its square 0.77.
                    float across = 1f - Mathf.Abs((x + 0.5f) / 8f * 2f - 1f);
                    float along = Mathf.Sin(Mathf.PI * (y + 0.5f) / 32f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, across * across * along));
                }
            }
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// One frame of the weather: the light, the ambient and the haze for the sky kind set by SetDusk under
        /// the grey of the overcast, the fog from the sight (never shorter than LeastSight), the cloud deck,
        /// the rain and snow around the camera, the water's sky, and, while time is <paramref name="advancing"/>,
        /// the gusts, the snow lying and melting and the plants bowing under rain, SettleSpeed times as fast.
        /// </summary>
        public void Show(Weather.State sky, float dt, bool advancing)
        {
            // grey and clear always sum to 1 and drive every blend below, so the overcast sets the
            // day, dusk, dawn and night looks to the same degree.
            float grey = Mathf.Clamp01(sky.Overcast), clear = 1f - grey;
            Vector3 eye = cam != null ? cam.transform.position : Vector3.zero;

            Color aSky = ambSky, aEquator = ambEquator, aGround = ambGround, haze = fogColour;
            Color waterTop = SkyTop, waterHorizon = SkyHorizon;
            // Night is tested before dusk because dusk is also set at night, and dawn is only
            // checked together with dusk.
            if (night)
            {
                aSky = NightAmbSky; aEquator = NightAmbEquator; aGround = NightAmbGround; haze = NightHaze;
                waterTop = NightWaterTop; waterHorizon = NightWaterHorizon;
            }
            else if (dusk && dawn)
            {
                aSky = SunriseAmbSky; aEquator = SunriseAmbEquator; aGround = SunriseAmbGround; haze = SunriseHaze;
                waterTop = SunriseWaterTop; waterHorizon = SunriseWaterHorizon;
            }
            else if (dusk)
            {
                aSky = DuskAmbSky; aEquator = DuskAmbEquator; aGround = DuskAmbGround; haze = DuskHaze;
                waterTop = DuskWaterTop; waterHorizon = DuskWaterHorizon;
            }
            RenderSettings.ambientSkyColor = Color.Lerp(aSky, GreySky, grey);
            RenderSettings.ambientEquatorColor = Color.Lerp(aEquator, GreyEquator, grey);
            RenderSettings.ambientGroundColor = Color.Lerp(aGround, GreyGround, grey);
            RenderSettings.fogColor = Color.Lerp(haze, GreyHaze, grey);
            // Exponential-squared fog leaves 2 % at twice the inverse density: that is the sight, and the
            // clear day's haze is all there is from the clear sight up.
            float sight = Mathf.Max(1f, Mathf.Max(sky.Sight, LeastSight));
            // InverseLerp runs from ClearSight down to half of it: at the clear sight and above it
            // gives the clear haze, and at half or less it gives 2 / sight. Because sight is
            // floored at 1, the density never exceeds 2.
            RenderSettings.fogDensity = Mathf.Lerp(ClearHaze, 2f / sight, Mathf.InverseLerp(Weather.ClearSight, Weather.ClearSight / 2f, sight));

            if (sun != null)
            {
                // Night gives no sun; dusk gives 0.14 and dawn 2, both times clear; by day full
                // overcast keeps 20 % of the scene's sun, since 1 - 0.8 = 0.2.
                sun.intensity = night ? 0f : dusk ? (dawn ? SunriseGlowIntensity : DuskGlowIntensity) * clear : sunIntensity * (1f - 0.8f * grey);
                sun.shadowStrength = sunShadows * clear;
            }
            if (grade != null)
            {
                grade.saturation.Override(ClearSaturation * clear);
                grade.contrast.Override(ClearContrast * clear);
                grade.postExposure.Override(ClearExposure * clear);
            }
            // shownGrey starts at -1, so the first frame always refreshes the environment
            // lighting; after that it refreshes only when the overcast has moved by more than
            // 0.01.
            if (Mathf.Abs(grey - shownGrey) > 0.01f)
            {
                shownGrey = grey;
                DynamicGI.UpdateEnvironment();
            }

            deck.position = eye;
            deckMat.SetFloat("_Cover", grey);
            deckMat.SetColor("_Top", GreyTop);
            deckMat.SetColor("_Horizon", GreyHorizon);
            foreach (Material m in water)
            {
                m.SetColor("_SkyTop", Color.Lerp(waterTop, GreyTop, grey));
                m.SetColor("_SkyHorizon", Color.Lerp(waterHorizon, GreyHorizon, grey));
                m.SetFloat("_Rain", Mathf.Clamp01(sky.Rain));
            }
            // The fourth component turns the head lamp on at night with power 120 and off
            // otherwise; its position follows the camera.
            Shader.SetGlobalVector("_HeadLamp", new Vector4(eye.x, eye.y, eye.z, night ? HeadLampPower : 0f));
            Shader.SetGlobalVector("_HeadLampShape", new Vector4(HeadLampDown, HeadLampUp, 0f, 0f));
            Shader.SetGlobalVector("_HeadLampColour", new Vector4(HeadLampColour.r, HeadLampColour.g, HeadLampColour.b, 1f));

            // Paused time or a zero step leaves gusts, snow and wilting where they are, though the
            // shader globals below are still written.
            if (advancing && dt > 0f)
            {
                float minutes = dt / 60f * SettleSpeed;
                gustClock += dt;
                wind = Mathf.PerlinNoise(gustClock * 0.12f, 0.5f);
                // Full snow for 3 simulated minutes adds 1: at SettleSpeed 1 and dt 60 s, minutes
                // is 1 and fell is 1/3.
                float fell = sky.Snow * minutes / SnowMinutes;
                // SnowFallen only grows; ClearSnow is what resets it.
                SnowFallen += fell;
                snowLying = Mathf.Min(MaxLying, snowLying + fell);
                // New snow is added before melting in the same step. Rain melts the lying snow at
                // its strength per 1.5 minutes. The sun melts it by the clear fraction per 1.5
                // minutes, but only while snow is not positive, and the result stays at 0 or
                // above.
                snowLying = Mathf.Max(0f, snowLying - sky.Rain * minutes / RainMeltMinutes
                    - (sky.Snow > 0f ? 0f : clear * minutes / SunMeltMinutes));
                // Full rain brings wilting to 0.75 at a third per simulated minute, so the full
                // swing takes 2.25 minutes at SettleSpeed 1.
                wilting = Mathf.MoveTowards(wilting, RainWilt * Mathf.Clamp01(sky.Rain), minutes / WiltMinutes);
            }
            Shader.SetGlobalFloat("_SnowCover", SnowCover);
            Shader.SetGlobalFloat("_SnowFallen", SnowFallen);
            Shader.SetGlobalFloat("_Wilting", wilting);

            // The rain falls from a sheet above the camera and slants with the wind; the snow drifts in the gusts.
            rain.transform.position = eye + Vector3.up * 12f;
            var rainRate = rain.emission;
            rainRate.rateOverTime = RainRate * sky.Rain;
            var slant = rain.velocityOverLifetime;
            slant.x = new ParticleSystem.MinMaxCurve(1.2f + 2f * wind);
            snow.transform.position = eye + Vector3.up * 4f;
            var snowRate = snow.emission;
            snowRate.rateOverTime = SnowRate * sky.Snow;
            var drift = snow.velocityOverLifetime;
            // The drift window stays 0.6 wide and shifts with the wind, by up to 2.5 m/s.
            drift.x = new ParticleSystem.MinMaxCurve(-0.3f + 2.5f * wind, 0.3f + 2.5f * wind);
        }

        const float ClearHaze = 0.0007f;   // the fog density the game starts with (Main.Haze)
        const float RainRate = 6000f, SnowRate = 3000f;   // particles a second in full rain and full snow
        float shownGrey = -1f;

        /// <summary>
        /// Resets both the lying snow and the total fallen; shaders see the change on the next
        /// Show.
        /// </summary>
        public void ClearSnow() { snowLying = 0f; SnowFallen = 0f; }

        /// <summary>
        /// Returns null by day and at dawn; at dusk and at night it looks the direction up at the
        /// stored sky moment.
        /// </summary>
        public string ConstellationAt(Vector3 dir)
        {
            if (!dusk || dawn)
                return null;
            return DuskSky.ConstellationAt(dir, duskAt);
        }

        public string ConstellationIdAt(Vector3 dir)
        {
            if (!dusk || dawn)
                return null;
            return DuskSky.ConstellationIdAt(dir, duskAt);
        }

        /// <summary>
        /// Uses the same stored moment as the constellation lookups.
        /// </summary>
        public Vector3 SkyDir(double ra, double dec)
        {
            return DuskSky.SkyDir(ra, dec, duskAt);
        }

        /// <summary>
        /// Does nothing when the kind is unchanged, so it can be called every frame. Null restores
        /// the captured day, Night goes to SetNight, and Dusk or Dawn fall through to the twilight
        /// sky below. The flags are updated first because every later path and Show read them.
        /// </summary>
        public void SetDusk(Weather.Kind? dark, Shader skyShader, Shader starShader)
        {
            bool isDusk = dark.HasValue;
            bool isNight = dark == Weather.Kind.Night;
            bool isDawn = dark == Weather.Kind.Dawn;
            if (isDusk == dusk && isNight == night && isDawn == dawn)
                return;
            dusk = isDusk;
            night = isNight;
            dawn = isDawn;

            if (!isDusk)
            {
                // Puts back the skybox, sun rotation, colour and shadows captured at construction;
                // intensity and shadow strength are left for Show to set.
                RenderSettings.skybox = daySky;
                if (stars != null)
                    stars.SetActive(false);
                Named.Clear();
                if (sun != null)
                {
                    sun.transform.rotation = sunTurn;
                    sun.color = sunColour;
                    sun.shadows = sunShadowKind;
                }
                Shader.SetGlobalVector("_AlpsLight", Vector4.one);
                Shader.SetGlobalFloat("_AlpsVeil", 0f);
                DynamicGI.UpdateEnvironment();
                return;
            }

            if (night)
            {
                SetNight(skyShader, starShader);
                return;
            }

            // Dawn passes false here, dusk and night pass true, before the sky moment is chosen.
            DuskSky.Oslo = !dawn;
            duskAt = dawn ? DuskSky.SunriseMoment() : DuskSky.Moment();
            var (sunDir, lights, moon) = DuskSky.Sky(duskAt);
            if (dawn)
            {
                // At dawn the sun in the sky is placed at the sunrise height toward +x, and only
                // stars brighter than magnitude -3.5 stay, since a lower magnitude is brighter.
                sunDir = SunriseSun;
                lights = lights.FindAll(l => l.Mag < SunriseFaintest);
            }

            Named.Clear();
            foreach (DuskSky.Light star in lights)
            {
                // Only stars with a name and a magnitude below 5 can be picked out by name.
                if (star.Name != null && star.Mag < 5f)
                    Named.Add((star.Name, star.Dir));
            }
            if (moon.Altitude > -1f)
            {
                // The moon joins the list when no lower than 1 degree below the horizon, with its
                // lit fraction as a whole percentage, for example phase 0.42 shows 42.
                Named.Add((Lang.T("Månen", "The Moon", "Månen")
                    + string.Format(", {0} % ", Mathf.RoundToInt(moon.Phase * 100f))
                    + Lang.T("opplyst", "lit", "upplyst"), moon.Dir));
            }

            if (duskSky == null && skyShader != null)
                duskSky = new Material(skyShader) { name = "Skumring" };

            if (duskSky != null)
            {
                duskSky.SetVector("_SunDir", sunDir);
                duskSky.SetVector("_Zenith", dawn ? SunriseZenith : DuskZenith);
                duskSky.SetVector("_Horizon", dawn ? SunriseHorizon : DuskHorizon);
                duskSky.SetVector("_Glow", dawn ? SunriseGlow : DuskGlow);
                duskSky.SetVector("_Halo", dawn ? SunriseHalo : DuskHalo);
                duskSky.SetVector("_Belt", dawn ? SunriseBelt : DuskBelt);
                duskSky.SetVector("_Below", dawn ? SunriseBelow : DuskBelow);
                // Dusk gets a zero sun disc and glow; only dawn draws the sun itself.
                duskSky.SetVector("_SunDisc", dawn ? SunriseDisc : Vector4.zero);
                duskSky.SetVector("_SunGlow", dawn ? SunriseSunGlow : Vector4.zero);

                float sinAlt = Mathf.Max(0f, Mathf.Sin(moon.Altitude * Mathf.Deg2Rad));
                // Air mass grows as the moon nears the horizon: about 1 at the zenith and 1 /
                // 0.025 = 40 at or below the horizon, where the sine is floored at 0.
                float airmass = 1f / (sinAlt + 0.025f * Mathf.Exp(-11f * sinAlt));
                // Each channel keeps 10^(-0.4 k (airmass - 1)) with k of 0.15, 0.22 and 0.35
                // magnitudes per extra air mass, so blue fades first; at air mass 40 red keeps
                // about 0.005 and blue about 0.000003.
                Vector4 moonTint = new Vector4(
                    Mathf.Pow(10f, -0.4f * 0.15f * (airmass - 1f)),
                    Mathf.Pow(10f, -0.4f * 0.22f * (airmass - 1f)),
                    Mathf.Pow(10f, -0.4f * 0.35f * (airmass - 1f)),
                    1f) * MoonBright;
                // The disc is drawn at twice the moon's radius while up, and with size 0
                // otherwise.
                Vector4 moonDir = new Vector4(moon.Dir.x, moon.Dir.y, moon.Dir.z, moon.Altitude > -1f ? moon.Radius * MoonEnlarged : 0f);
                duskSky.SetVector("_MoonDir", moonDir);

                if (starShader != null)
                {
                    if (stars == null)
                        stars = Stars(starShader);
                    Vector3? dawnSun = null;
                    if (dawn)
                        dawnSun = sunDir;
                    // At dawn the stars are dimmed by their angle from the sun; at dusk they are
                    // built undimmed.
                    stars.GetComponent<MeshFilter>().sharedMesh = StarMesh(lights, dawnSun);
                    stars.GetComponent<MeshRenderer>().sharedMaterial.SetVector("_MoonDir", moonDir);
                    stars.SetActive(true);
                }

                // Earthshine on the dark part is 0.035 at new moon and falls to 0 at full,
                // following 1 - phase.
                duskSky.SetVector("_MoonLit", new Vector4(moon.Lit.x, moon.Lit.y, moon.Lit.z, MoonEarthshine * (1f - moon.Phase)));
                duskSky.SetVector("_Galaxy", Vector4.zero);
                duskSky.SetVector("_MoonNorth", DuskSky.CelestialNorth);
                duskSky.SetVector("_MoonTint", moonTint);
                RenderSettings.skybox = duskSky;
            }

            if (sun != null)
            {
                // At dusk the light comes from the sun's compass bearing raised to 10 degrees, so
                // it stays above the horizon however low the sky's sun is; at dawn it comes from
                // SunriseLightFrom.
                Vector3 flat = new Vector3(sunDir.x, 0f, sunDir.z).normalized;
                float lift = 10f * Mathf.Deg2Rad;
                Vector3 lightFrom = dawn ? SunriseLightFrom : flat * Mathf.Cos(lift) + Vector3.up * Mathf.Sin(lift);
                sun.transform.rotation = Quaternion.LookRotation(-lightFrom);
                sun.color = dawn ? SunriseGlowLight : DuskGlowLight;
                // Dusk casts no shadows; dawn uses soft or hard shadows by the current quality
                // setting.
                sun.shadows = !dawn ? LightShadows.None
                    : Quality.Current.SoftShadows ? LightShadows.Soft : LightShadows.Hard;
            }
            Shader.SetGlobalVector("_AlpsLight", dawn ? SunriseAlps : DuskAlps);
            DynamicGI.UpdateEnvironment();
        }

        /// <summary>
        /// Sun direction drawn in the dawn sky: toward +x at sunriseUp above the horizon.
        /// </summary>
        Vector3 SunriseSun
        {
            get { return new Vector3(Mathf.Cos(sunriseUp), Mathf.Sin(sunriseUp), 0f); }
        }

        /// <summary>
        /// Direction the dawn light comes from: the same bearing, but at least 6 degrees up, so
        /// shadows stay finite when the drawn sun sits near the horizon.
        /// </summary>
        Vector3 SunriseLightFrom
        {
            get
            {
                float up = Mathf.Max(sunriseUp, 6f * Mathf.Deg2Rad);
                return new Vector3(Mathf.Cos(up), Mathf.Sin(up), 0f);
            }
        }

        /// <summary>
        /// Stores a new sunrise height even when not at dawn, so the next dawn uses it. At dawn it
        /// moves the drawn sun and turns the light only when it is more than 0.2 degrees off.
        /// Changes under 1e-5 radians are ignored.
        /// </summary>
        public void SetSunriseUp(float up)
        {
            if (Mathf.Abs(up - sunriseUp) < 1e-5f)
                return;
            sunriseUp = up;
            if (!dusk || !dawn)
                return;
            if (duskSky != null)
                duskSky.SetVector("_SunDir", SunriseSun);
            if (sun != null && Vector3.Angle(sun.transform.forward, -SunriseLightFrom) > 0.2f)
                sun.transform.rotation = Quaternion.LookRotation(-SunriseLightFrom);
        }

        /// <summary>
        /// Builds the night sky at its own moment: named stars, no moon, deep-sky objects and the
        /// galaxy band. The sun's intensity is left for Show, which gives 0 at night.
        /// </summary>
        void SetNight(Shader skyShader, Shader starShader)
        {
            DuskSky.Oslo = true;
            duskAt = DuskSky.NightMoment();
            var (sunDir, lights, _) = DuskSky.Sky(duskAt);

            Named.Clear();
            foreach (DuskSky.Light star in lights)
            {
                if (star.Name != null && star.Mag < 5f)
                    Named.Add((star.Name, star.Dir));
            }
            // Points the moon straight up with a size of 0 for both the sky and the stars.
            Vector4 noMoon = new Vector4(0f, 1f, 0f, 0f);

            if (duskSky == null && skyShader != null)
                duskSky = new Material(skyShader) { name = "Skumring" };

            if (duskSky != null)
            {
                duskSky.SetVector("_SunDir", sunDir);
                duskSky.SetVector("_Zenith", NightZenith);
                duskSky.SetVector("_Horizon", NightHorizon);
                duskSky.SetVector("_Glow", Vector4.zero);
                duskSky.SetVector("_Halo", Vector4.zero);
                duskSky.SetVector("_Belt", Vector4.zero);
                duskSky.SetVector("_Below", NightBelow);
                duskSky.SetVector("_SunDisc", Vector4.zero);
                duskSky.SetVector("_MoonDir", noMoon);
                SetDeepSky(duskSky, duskAt);
                RenderSettings.skybox = duskSky;
            }

            // Each deep-sky object is added to Named once, under the text Lang.T returns for its
            // three names, at its direction for the night moment.
            foreach (var deep in DeepSky)
                Named.Add((Lang.T(deep.No, deep.En, deep.Sv), DuskSky.SkyDir(deep.Ra, deep.Dec, duskAt)));

            if (starShader != null)
            {
                if (stars == null)
                    stars = Stars(starShader);
                stars.GetComponent<MeshFilter>().sharedMesh = StarMesh(lights);
                stars.GetComponent<MeshRenderer>().sharedMaterial.SetVector("_MoonDir", noMoon);
                stars.SetActive(true);
            }
            if (sun != null)
                sun.shadows = LightShadows.None;
            Shader.SetGlobalVector("_AlpsLight", NightAlps);
            DynamicGI.UpdateEnvironment();
        }

        /// <summary>
        /// Builds an orthonormal frame for the sky band from three sky directions. pole is Z,
        /// centre with its pole part removed is X, and side with both removed is Y. It then packs
        /// up to four deep-sky blobs into fixed arrays of 4.
        /// </summary>
        static void SetDeepSky(Material sky, DateTime utc)
        {
            Vector3 pole = DuskSky.SkyDir(192.85948, 27.12825, utc);
            Vector3 centre = DuskSky.SkyDir(266.4051, -28.93617, utc);
            centre = (centre - pole * Vector3.Dot(centre, pole)).normalized;
            Vector3 side = DuskSky.SkyDir(318.00438, 48.32963, utc);
            side = (side - pole * Vector3.Dot(side, pole) - centre * Vector3.Dot(side, centre)).normalized;
            sky.SetVector("_GalX", centre);
            sky.SetVector("_GalY", side);
            sky.SetVector("_GalZ", pole);
            sky.SetVector("_Galaxy", MilkyWay);
            sky.SetVector("_DeepTint", DeepTint);

            var pos = new Vector4[4];
            var axis = new Vector4[4];
            var size = new Vector4[4];
            int n = 0;
            foreach (var deep in DeepSky)
            {
                Vector3 at = DuskSky.SkyDir(deep.Ra, deep.Dec, utc);
                // Local north at the object: the step 0.5 degrees up in declination, capped at
                // 89.9, with its component along the object's own direction removed.
                Vector3 north = DuskSky.SkyDir(deep.Ra, Math.Min(89.9, deep.Dec + 0.5), utc) - at;
                north = (north - at * Vector3.Dot(north, at)).normalized;
                // Dividing 0.5 by cos(dec) keeps the east step near 0.5 degrees of arc at any
                // declination; the floor of 0.05 bounds the step near the poles.
                Vector3 east = DuskSky.SkyDir(deep.Ra + 0.5 / Math.Max(0.05, Math.Cos(deep.Dec * Math.PI / 180.0)), deep.Dec, utc) - at;
                east = (east - at * Vector3.Dot(east, at) - north * Vector3.Dot(east, north)).normalized;
                foreach (var blob in deep.Blobs)
                {
                    // Once four blobs are stored the rest are dropped; this break leaves only the
                    // inner loop, but every later object breaks at once. Slots never filled stay
                    // zero.
                    if (n >= 4)
                        break;
                    float turn = blob.Angle * Mathf.Deg2Rad;
                    // The blob's major axis, turned from north toward east by its angle: 35
                    // degrees gives north cos 35 + east sin 35.
                    Vector3 major = (north * Mathf.Cos(turn) + east * Mathf.Sin(turn)).normalized;
                    pos[n] = new Vector4(at.x, at.y, at.z, blob.Bright);
                    axis[n] = new Vector4(major.x, major.y, major.z, blob.Ratio);
                    size[n] = new Vector4(blob.Size * Mathf.Deg2Rad, 0f, 0f, 0f);
                    n++;
                }
            }
            sky.SetVectorArray("_Deep", pos);
            sky.SetVectorArray("_DeepAxis", axis);
            sky.SetVectorArray("_DeepSize", size);
        }

        /// <summary>
        /// Creates the star object with an empty mesh; SetDusk and SetNight fill in the mesh and
        /// reuse the object from then on.
        /// </summary>
        static GameObject Stars(Shader shader)
        {
            var go = new GameObject("Stjerner");
            go.AddComponent<MeshFilter>();
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = new Material(shader) { name = "Stjerner" };
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go;
        }

        /// <summary>
        /// Builds one quad per star from four vertices that share the star's direction. The corner
        /// in uv.xy is what sets them apart, and uv.z and uv.w carry the flux and size factor.
        /// Stars are dimmed near the dawn sun when dawnSun is given.
        /// </summary>
        static Mesh StarMesh(List<DuskSky.Light> lights, Vector3? dawnSun = null)
        {
            int count = lights.Count;
            var verts = new Vector3[4 * count];
            var uvs = new Vector4[4 * count];
            var cols = new Color[4 * count];
            var tris = new int[6 * count];
            Vector2[] corners =
            {
                new Vector2(-1f, -1f), new Vector2(1f, -1f), new Vector2(1f, 1f), new Vector2(-1f, 1f),
            };
            for (int s = 0; s < count; s++)
            {
                DuskSky.Light star = lights[s];
                float mag = star.Mag;
                // Up to magnitude 3.5 the flux is 14.3 * 10^(-0.4 mag), so 14.3 at 0 and about
                // 0.57 at 3.5. Past that it falls at half the rate: at 5.5 about 0.23 instead of
                // 0.09.
                float flux = mag <= FaintFrom
                    ? StarZero * Mathf.Pow(10f, -0.4f * mag)
                    : StarZero * Mathf.Pow(10f, -0.4f * FaintFrom) * Mathf.Pow(10f, -0.4f * FaintSlope * (mag - FaintFrom));
                // Bright stars grow by 0.27 per magnitude below 3.5, so magnitude 0 gives 1.945.
                // Faint ones shrink by 0.07 per magnitude, down to 0.75 from about magnitude 7.1.
                float grow = mag <= FaintFrom
                    ? 1f + 0.27f * (FaintFrom - mag)
                    : Mathf.Max(0.75f, 1f - 0.07f * (mag - FaintFrom));
                // Within 20 degrees of the sun a star vanishes; from 20 to 60 degrees it ramps up,
                // and beyond 60 it keeps 0.6 of its flux.
                if (dawnSun.HasValue)
                    flux *= SunriseStarDim * Mathf.Clamp01((Vector3.Angle(star.Dir, dawnSun.Value) - 20f) / 40f);
                // Objects brighter than magnitude -3 are held to a size of 1.3 and a flux of 40;
                // magnitude -4 would otherwise give about 570.
                if (mag < -3f)
                {
                    grow = Mathf.Min(grow, 1.3f);
                    flux = Mathf.Min(flux, 40f);
                }
                for (int c = 0; c < 4; c++)
                {
                    verts[4 * s + c] = star.Dir;
                    uvs[4 * s + c] = new Vector4(corners[c].x, corners[c].y, flux, grow);
                    cols[4 * s + c] = star.Colour;
                }
                int t = 6 * s;
                int v = 4 * s;
                tris[t] = v;
                tris[t + 1] = v + 1;
                tris[t + 2] = v + 2;
                tris[t + 3] = v;
                tris[t + 4] = v + 2;
                tris[t + 5] = v + 3;
            }
            // 32-bit indices let the mesh exceed 65535 vertices, that is, more than 16383 stars.
            var mesh = new Mesh { name = "Stjerner", indexFormat = IndexFormat.UInt32 };
            mesh.vertices = verts;
            mesh.SetUVs(0, uvs);
            mesh.colors = cols;
            mesh.triangles = tris;
            // Bounds this large keep the stars from being culled.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 1e6f);
            return mesh;
        }

        /// <summary>
        /// Full-overcast targets that Show blends toward by the grey fraction, for ambient, fog,
        /// the cloud deck and the water's sky.
        /// </summary>
        static readonly Color GreySky = new Color(0.62f, 0.64f, 0.67f);
        static readonly Color GreyEquator = new Color(0.58f, 0.6f, 0.6f);
        static readonly Color GreyGround = new Color(0.32f, 0.34f, 0.31f);
        static readonly Color GreyHaze = new Color(0.66f, 0.68f, 0.7f);
        static readonly Color SkyTop = new Color(0.26f, 0.45f, 0.75f);
        static readonly Color SkyHorizon = new Color(0.77f, 0.82f, 0.8f);
        static readonly Color GreyTop = new Color(0.52f, 0.54f, 0.57f);
        static readonly Color GreyHorizon = new Color(0.68f, 0.7f, 0.72f);

        /// <summary>
        /// Dusk set: sky shader colours, then the ambient, haze, water, light and _AlpsLight values
        /// that Show and SetDusk use when dusk is set and neither night nor dawn is.
        /// </summary>
        static readonly Vector4 DuskZenith = new Vector4(0.02f, 0.04f, 0.112f);
        static readonly Vector4 DuskHorizon = new Vector4(0.06f, 0.066f, 0.104f);
        static readonly Vector4 DuskGlow = new Vector4(0.512f, 0.2f, 0.056f);
        static readonly Vector4 DuskHalo = new Vector4(0.084f, 0.066f, 0.042f);
        static readonly Vector4 DuskBelt = new Vector4(0.024f, 0.015f, 0.021f);
        static readonly Vector4 DuskBelow = new Vector4(0.012f, 0.014f, 0.018f);
        static readonly Color DuskAmbSky = new Color(0.42f, 0.46f, 0.58f);
        static readonly Color DuskAmbEquator = new Color(0.4f, 0.4f, 0.45f);
        static readonly Color DuskAmbGround = new Color(0.22f, 0.22f, 0.23f);
        static readonly Color DuskHaze = new Color(0.36f, 0.37f, 0.45f);
        static readonly Color DuskWaterTop = new Color(0.16f, 0.225f, 0.38f);
        static readonly Color DuskWaterHorizon = new Color(0.3f, 0.31f, 0.36f);
        static readonly Color DuskGlowLight = new Color(1f, 0.66f, 0.45f);
        static readonly Vector4 DuskAlps = new Vector4(0.2f, 0.2f, 0.28f, 1f);

        static readonly Vector4 NightZenith = new Vector4(0.0015f, 0.0024f, 0.0065f);
        static readonly Vector4 NightHorizon = new Vector4(0.003f, 0.0036f, 0.0068f);
        static readonly Vector4 NightBelow = new Vector4(0.001f, 0.0011f, 0.0016f);
        static readonly Color NightAmbSky = new Color(0.12f, 0.13f, 0.19f);
        static readonly Color NightAmbEquator = new Color(0.1f, 0.1f, 0.13f);
        static readonly Color NightAmbGround = new Color(0.05f, 0.05f, 0.06f);
        static readonly Color NightHaze = new Color(0.025f, 0.03f, 0.045f);
        static readonly Color NightWaterTop = new Color(0.02f, 0.03f, 0.06f);
        static readonly Color NightWaterHorizon = new Color(0.04f, 0.045f, 0.06f);
        static readonly Vector4 NightAlps = new Vector4(0.06f, 0.06f, 0.085f, 1f);
        static readonly Color HeadLampColour = new Color(0.95f, 0.97f, 1f);

        static readonly Vector4 SunriseZenith = new Vector4(0.16f, 0.28f, 0.55f);
        static readonly Vector4 SunriseHorizon = new Vector4(0.62f, 0.56f, 0.52f);
        static readonly Vector4 SunriseGlow = new Vector4(1.4f, 0.8f, 0.3f);
        static readonly Vector4 SunriseHalo = new Vector4(0.45f, 0.34f, 0.2f);
        static readonly Vector4 SunriseBelt = new Vector4(0.14f, 0.1f, 0.11f);
        static readonly Vector4 SunriseBelow = new Vector4(0.12f, 0.12f, 0.13f);
        static readonly Color SunriseAmbSky = new Color(0.5f, 0.56f, 0.7f);
        static readonly Color SunriseAmbEquator = new Color(0.56f, 0.5f, 0.48f);
        static readonly Color SunriseAmbGround = new Color(0.24f, 0.22f, 0.2f);
        static readonly Color SunriseHaze = new Color(0.78f, 0.7f, 0.66f);
        static readonly Color SunriseWaterTop = new Color(0.36f, 0.48f, 0.7f);
        static readonly Color SunriseWaterHorizon = new Color(0.9f, 0.7f, 0.5f);
        static readonly Color SunriseGlowLight = new Color(1f, 0.74f, 0.45f);
        static readonly Vector4 SunriseAlps = new Vector4(0.75f, 0.62f, 0.55f, 1f);
        static readonly Vector4 SunriseDisc = new Vector4(1f, 0.8f, 0.4f, 0.007f);
        static readonly Vector4 SunriseSunGlow = new Vector4(1f, 0.4f, 0.07f, 0.92f);

        static readonly Vector4 MilkyWay = new Vector4(0.0026f, 0.0029f, 0.0036f, 1f);
        static readonly Vector4 DeepTint = new Vector4(0.9f, 0.95f, 1.1f, 1f);

        /// <summary>
        /// Deep-sky objects with three names, position in degrees, and blobs of angle from north in
        /// degrees, size in degrees, axis ratio and brightness; SetDeepSky has room for four blobs
        /// in all.
        /// </summary>
        static readonly (string No, string En, string Sv, double Ra, double Dec, (float Angle, float Size, float Ratio, float Bright)[] Blobs)[] DeepSky =
        {
            ("Andromedagalaksen (M31)", "The Andromeda Galaxy (M31)", "Andromedagalaxen (M31)", 10.6847, 41.269,
                new[] { (35f, 1f, 0.3f, 0.0012f), (35f, 0.22f, 0.6f, 0.0035f) }),
            ("Oriontåken (M42)", "The Orion Nebula (M42)", "Orionnebulosan (M42)", 83.8221, -5.3911,
                new[] { (0f, 0.35f, 0.8f, 0.0022f), (0f, 0.1f, 0.9f, 0.005f) }),
        };
    }
}
