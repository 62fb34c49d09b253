/*
 * Builds one game region as a hand-placed scene on top of procedural ground. Height and Paint turn
 * x/z coordinates into terrain elevation and splat weights. Three fixed polylines (Path,
 * FerryPath, SeaPath) shape that ground and keep scattered props off the routes. BuildGeometry
 * seeds Unity's Random, then calls each set-piece builder in a fixed order; all of them draw from
 * that one random stream, so reordering them or adding a Random call moves everything placed
 * afterwards. The builders fill the base class's spawn and marker tables and read flags from
 * Game.State. BuildGameplay then adds the encounter, enemy groups, chests, lore stones and an NPC.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Talsaro
{
    /// <summary>The Gilded Shallows — glass sea, drowned towers, the Tidefall
    /// waterfall rising up out of nowhere, and the Ossuary gate into the choir.</summary>
    public class ShallowsRegion : RegionBase
    {
        /// <summary>
        /// Side length handed to Heightfield for the terrain, and reused as the sea cube's z scale
        /// so the water spans the same north–south extent.
        /// </summary>
        private const float Size = 380f;

        public ShallowsRegion()
        {
            // Only stores lighting and grading values on the base class; this file never reads
            // them back.
            Atmosphere = new Atmosphere
            {
                skyTop = new Color(0.03f, 0.06f, 0.20f), skyHorizon = new Color(0.22f, 0.36f, 0.66f),
                skyGround = new Color(0.01f, 0.01f, 0.03f), seaGlow = new Color(0.35f, 0.8f, 1f),
                fog = new Color(0.09f, 0.14f, 0.3f), fogDensity = 0.0062f,
                sun = new Color(0.72f, 0.8f, 1f), sunIntensity = 1.25f, sunEuler = new Vector3(34f, -40f, 0f),
                ambientSky = new Color(0.32f, 0.4f, 0.68f), ambientEquator = new Color(0.22f, 0.2f, 0.32f),
                ambientGround = new Color(0.05f, 0.04f, 0.07f), exposure = 0.25f, saturation = 14f,
                contrast = 14f, bloom = 1f, vignette = 0.26f
            };
        }

        public override string DisplayName { get { return "The Gilded Shallows"; } }
        public override string Subtitle { get { return "where the sky-sea drips onto black glass"; } }
        public override string CalmMusic { get { return "explore"; } }
        public override string Ambience { get { return "shore"; } }
        public override Vector3 MenuCameraFocus { get { return new Vector3(10f, 4f, -40f); } }

        public override string RespawnEntry
        {
            // Prefers the shrine spawn that BuildVertebraGate registers, once the shrine flag is
            // set. With no game state, or before that flag is set, it falls back to "grave".
            get { return Game.State != null && Game.State.Flag("shrine_shallows_gate") ? "shrine_gate" : "grave"; }
        }

        /// <summary>
        /// Collects the ground position of each lantern that BuildLanterns creates, in creation
        /// order.
        /// </summary>
        private readonly List<Vector3> lanterns = new List<Vector3>();

        // ------------------------------ terrain ------------------------------
        // Rolling land to the west, glass sea to the east.

        static float DistToPolyline(Vector3 p, Vector3[] line)
        {
            // Large sentinel distance. A polyline with fewer than two points never enters the loop
            // and returns 1e9, which callers treat as "far from any path".
            float d = 1e9f;
            for (int i = 0; i < line.Length - 1; i++)
            {
                // Works only in the XZ plane; every y value, including the probe point's, is
                // ignored.
                Vector3 a = line[i]; Vector3 b = line[i + 1];
                Vector2 ab = new Vector2(b.x - a.x, b.z - a.z);
                Vector2 ap = new Vector2(p.x - a.x, p.z - a.z);
                // t is the projection of p onto segment ab, clamped so points past either end
                // measure to the nearest endpoint. Max() keeps a zero-length segment (two equal
                // points) from dividing by zero. Example: a=(0,0), b=(10,0), p=(5,3) gives dot 50
                // and sqrMagnitude 100, so t=0.5 and the distance is |(5,3)-(5,0)| = 3.
                float t = Mathf.Clamp01(Vector2.Dot(ap, ab) / Mathf.Max(ab.sqrMagnitude, 0.0001f));
                d = Mathf.Min(d, (ap - ab * t).magnitude);
            }
            return d;
        }

        /// <summary>
        /// Fractal noise: each octave adds Perlin noise at about twice the previous frequency and
        /// half the amplitude. With the default 4 octaves the amplitudes sum to 0.9375, so the
        /// result is roughly 0..0.94; with 3 octaves it is roughly 0..0.875.
        /// </summary>
        static float Fbm(float x, float z, int oct = 4)
        {
            float v = 0f, amp = 0.5f, f = 1f;
            for (int i = 0; i < oct; i++)
            {
                // The constant offsets move sampling away from the noise origin. The 2.03 factor
                // below keeps successive octaves' lattices from lining up exactly.
                v += amp * Mathf.PerlinNoise(x * f + 31.7f, z * f + 11.3f);
                f *= 2.03f; amp *= 0.5f;
            }
            return v;
        }

        /// <summary>
        /// Every prop, spawn, chest and enemy in this file takes its y from here. The steps are
        /// layered in order: rolling land, blend to seabed across the coast, edge ridges, the
        /// Ossuary bank, the flat around the grave, and finally path flattening. Later steps
        /// override earlier ones.
        /// </summary>
        public static float Height(float x, float z)
        {
            // Broad and fine noise minus 5, so land lies roughly between -5 and +8.5 before the
            // valley sine adds up to ±1.3.
            float land = Fbm(x * 0.011f, z * 0.011f) * 12f + Fbm(x * 0.045f, z * 0.045f, 3) * 2.6f - 5f;
            land += Mathf.Sin(x * 0.045f + Mathf.Sin(z * 0.02f) * 2.2f) * 1.3f; // the valley

            // coast is 0 for x ≤ 48 and 1 for x ≥ 92, eased in between. At x=70, InverseLerp gives
            // 0.5 and SmoothStep keeps it at 0.5, so that point sits halfway between land and
            // seabed.
            float coast = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(48f, 92f, x)); // x>48 is sea
            // Seabed lies about 10 to 13 units below y 0, under the sea cube whose top is at 0.
            float seaBed = -13f + Fbm(x * 0.03f, z * 0.03f) * 3f;
            float h = Mathf.Lerp(land, seaBed, coast);

            // low ridges towards the map edges
            float ar = Mathf.Max(Mathf.Abs(x), Mathf.Abs(z));
            // Ridges start where the larger of |x| and |z| passes 150, but only west of x 60, and
            // fade with (1-coast). The power curve climbs fast: at 160 it adds about 3.8, and at
            // 200 about 59, walling in the map.
            if (ar > 150f && x < 60f) h += Mathf.Pow((ar - 150f) * 0.22f, 1.7f) * (1f - coast);

            // raised bank before the Ossuary
            h = Mathf.Lerp(h, 3.5f, Mathf.Clamp01(1f - Vector2.Distance(new Vector2(x, z), new Vector2(0f, 135f)) / 40f) * 0.9f);
            // the flat ground around the grave
            h = Mathf.Lerp(h, 0.5f, Mathf.Clamp01(1f - Vector2.Distance(new Vector2(x, z), new Vector2(0f, -128f)) / 18f));

            // flatten along the paths
            Vector3 p = new Vector3(x, 0f, z);
            // Before this point, h has also been pulled toward 3.5 (weight up to 0.9, within 40
            // units of (0,135)) and toward 0.5 (within 18 units of (0,-128)). path is the distance
            // to the nearest of the three routes.
            float path = Mathf.Min(DistToPolyline(p, Path), Mathf.Min(DistToPolyline(p, FerryPath), DistToPolyline(p, SeaPath)));
            // Gentle target height for path ground, about -1.5 to +3.2.
            float shelf = Fbm(x * 0.012f, z * 0.012f) * 5f - 1.5f;
            // Applies only on the land side (coast < 0.5, i.e. x < 70, which is where SeaPath
            // ends). Between z 95 and 125 the target ramps from shelf to 3.5 so the route climbs
            // onto the Ossuary bank. Weight is full within 4 units of a path and zero beyond 13.
            // For example, path=8.5 gives 1-0.5=0.5, and SmoothStep(0.5)=0.5, a half blend.
            if (coast < 0.5f)
                h = Mathf.Lerp(h, Mathf.Lerp(shelf, 3.5f, Mathf.Clamp01((z - 95f) / 30f)),
                    Mathf.SmoothStep(0f, 1f, 1f - Mathf.Clamp01((path - 4f) / 9f)));
            return h;
        }

        /// <summary>
        /// Returns splat weights: green for rock, blue for vegetation, and red for whatever those
        /// two leave. Red is 0 whenever veg + rock ≥ 1, and the three channels need not sum to 1.
        /// </summary>
        static Color Paint(float x, float y, float z)
        {
            // Vegetation is strongest at (-40,20) and fades to none 70 units away. It is boosted
            // ×1.6 and modulated by noise in 0.6..1.2. At the centre, noise 0.5 gives
            // 1.6×0.9=1.44, which clamps to 1.
            float veg = Mathf.Clamp01(Mathf.Clamp01(1f - Vector2.Distance(new Vector2(x, z), new Vector2(-40f, 20f)) / 70f)
                        * 1.6f * (0.6f + Mathf.PerlinNoise(x * 0.06f, z * 0.06f) * 0.6f));
            // Rock ramps in from height 6 to full at 16, plus up to 0.56 more where noise exceeds
            // 0.72, so high or noisy ground turns rocky.
            float rock = Mathf.Clamp01((y - 6f) / 10f) + Mathf.Clamp01(Mathf.PerlinNoise(x * 0.04f + 9f, z * 0.04f) - 0.72f) * 2f;
            return new Color(Mathf.Clamp01(1f - veg - rock), rock, veg, 1f);
        }

        /// <summary>
        /// Fixed seed so the scatter layout repeats on every build. The set-piece calls below share
        /// the stream, so their order is part of the layout.
        /// </summary>
        protected override void BuildGeometry()
        {
            Random.InitState(1307);

            // Layer 0 is Unity's Default layer.
            MeshObject("Terrain", Heightfield(170, Size, Height, Paint), TerrainMat()).layer = 0;

            // A 0.3-thick cube centred at y -0.15 has its top exactly at y 0, the sea surface that
            // Group and the wreck chest place things on. It spans x 50..250.
            var sea = GameObject.CreatePrimitive(PrimitiveType.Cube);
            sea.name = "GlassSea";
            sea.transform.SetParent(Root, false);
            sea.transform.position = new Vector3(150f, -0.15f, 0f);
            sea.transform.localScale = new Vector3(200f, 0.3f, Size);
            sea.GetComponent<Renderer>().sharedMaterial = Mats.Glass(new Color(0.02f, 0.03f, 0.06f, 0.82f), 0.97f, 0.2f);
            // A flat transparent slab this size would otherwise throw a shadow over the seabed and
            // towers.
            sea.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            BuildDrownedTowers();
            BuildTidefall(new Vector3(-95f, Height(-95f, 45f), 45f));
            BuildFloatingIslands();
            BuildGrave();
            BuildVertebraGate();
            BuildForest();
            BuildOssuaryFacade();
            BuildPier();
            BuildLanterns();

            // Up to 26 dark slabs. Any sample within 9 units of the main path is skipped and not
            // retried, so fewer may appear. Each is centred 2 units above a point 0.5 below
            // ground: a 3-unit slab just touches the ground, and taller ones sink deeper.
            var bg = new Color(0.04f, 0.04f, 0.06f);
            for (int i = 0; i < 26; i++)
            {
                Vector3 p = new Vector3(Random.Range(-140f, 45f), 0, Random.Range(-140f, 140f));
                if (DistToPolyline(p, Path) < 9f) continue;
                p.y = Height(p.x, p.z) - 0.5f;
                ModelLib.Prim(PrimitiveType.Cube, Root, p + Vector3.up * 2f,
                    new Vector3(Random.Range(0.8f, 2f), Random.Range(3f, 8f), Random.Range(0.8f, 2f)),
                    Mats.Lit(bg, 0.3f, 0.92f),
                    Quaternion.Euler(Random.Range(-15, 15), Random.Range(0, 360), Random.Range(-15, 15))).name = "GlassMonolith";
            }

            // Each spawn sits a little above Height so the player does not start inside the
            // ground. The "menu" spawn matches MenuCameraFocus.
            AddSpawn("default", new Vector3(0f, Height(0f, -118f) + 0.5f, -118f), 0f);
            AddSpawn("grave", new Vector3(0f, Height(0f, -124f) + 0.8f, -124f), 0f);
            AddSpawn("ferry", new Vector3(-104f, Height(-104f, -78f) + 0.5f, -78f), 60f);
            AddSpawn("ossuary_gate", new Vector3(0f, Height(0f, 112f) + 0.5f, 112f), 180f);
            AddSpawn("menu", new Vector3(10f, 4f, -40f), 0f);

            // Named points in the shared marker table, keyed by string. Their y is left at 0 here.
            Markers["gate"] = new Vector3(0f, 0, -62f);
            Markers["ossuary"] = new Vector3(0f, 0, 125f);
            Markers["ferry"] = new Vector3(-110f, 0, -80f);
            Markers["tidefall"] = new Vector3(-95f, 0, 45f);
            Markers["wreck"] = new Vector3(110f, 0, -40f);
        }

        /// <summary>
        /// Material for the Heightfield mesh. Tints above 1, such as the moss red of 1.15, brighten
        /// that layer beyond its texture. The x, y, z of _Smooth and _Metal follow the same A, B, C
        /// layer order as the tints.
        /// </summary>
        private Material TerrainMat()
        {
            var m = Mats.Terrain("glass_sand", "basalt", "gold_moss", 0.12f);
            m.SetColor("_TintA", new Color(0.55f, 0.6f, 0.78f));  // glass
            m.SetColor("_TintB", new Color(0.8f, 0.78f, 0.9f));   // basalt
            m.SetColor("_TintC", new Color(1.15f, 0.95f, 0.75f)); // gold moss
            m.SetVector("_Smooth", new Vector4(0.86f, 0.3f, 0.55f, 0f));
            m.SetFloat("_Sparkle", 1.2f);
            m.SetVector("_Metal", new Vector4(0.15f, 0f, 0.45f, 0f));
            return m;
        }

        /// <summary>
        /// Six fixed spots, all at x ≥ 85, so each stands on seabed roughly 10–13 below the water.
        /// With heights of 10–18 plus a 3-unit crown, the tops reach anywhere from about the
        /// surface to roughly 11 above it.
        /// </summary>
        private void BuildDrownedTowers()
        {
            var stone = Mats.Lit(new Color(0.3f, 0.28f, 0.32f), 0f, 0.3f, "stone_wall", "stone_wall_n", 2f);
            var window = Mats.Emissive(new Color(0.1f, 0.1f, 0.1f), new Color(1f, 0.72f, 0.35f), 3f, 0f, 0.5f);
            var copperCap = Mats.Lit(new Color(0.3f, 0.48f, 0.4f), 0.9f, 0.4f);
            Vector3[] spots = { new Vector3(85, 0, -40), new Vector3(110, 0, 10), new Vector3(140, 0, -70),
                                new Vector3(125, 0, 70), new Vector3(170, 0, 0), new Vector3(100, 0, 110) };
            int n = 0;
            foreach (var s in spots)
            {
                float g = Height(s.x, s.z);
                float h = Random.Range(10f, 18f);
                var t = new GameObject("DrownedTower" + n++).transform;
                t.SetParent(Root, false);
                t.position = new Vector3(s.x, g, s.z);
                // Small random tilt and a random facing; all child parts are placed in the tower's
                // local space, so they tilt with it.
                t.rotation = Quaternion.Euler(Random.Range(-8, 8), Random.Range(0, 360), Random.Range(-8, 8));
                ModelLib.Prim(PrimitiveType.Cube, t, Vector3.up * h * 0.5f, new Vector3(4f, h, 4f), stone);
                ModelLib.Prim(PrimitiveType.Cube, t, Vector3.up * (h + 1.5f), new Vector3(4.6f, 3f, 4.6f), stone);
                for (int f = 0; f < 4; f++)
                    for (int row = 0; row < 3; row++)
                    {
                        var q = Quaternion.Euler(0, f * 90, 0);
                        // q turns a front-face offset to each of the four sides. The z of 2.02
                        // sits just outside the 4-wide body's face at 2, and rows stand at local
                        // heights 3, 7 and 11.
                        ModelLib.Prim(PrimitiveType.Cube, t, q * new Vector3(0, 3 + row * 4, 2.02f), new Vector3(0.8f, 1.8f, 0.05f), window, q, false);
                    }
                ModelLib.Prim(PrimitiveType.Cylinder, t, Vector3.up * (h + 4f), new Vector3(1.8f, 1f, 1.8f), copperCap, null, false);
                // Placed in world space, straight up from the base at 40% of the tower height, so
                // it ignores the tilt.
                PointLight(t.position + Vector3.up * (h * 0.4f), new Color(1f, 0.7f, 0.35f), 16f, 2.2f);
            }
            Markers["wreck"] = new Vector3(110f, 0, -40f);
        }

        /// <summary>
        /// basePos comes from Height at (-95,45), which BuildForest keeps clear within 12 units.
        /// </summary>
        private void BuildTidefall(Vector3 basePos)
        {
            var root = new GameObject("Tidefall").transform;
            root.SetParent(Root, false);
            root.position = basePos;

            // a circular pool
            ModelLib.Prim(PrimitiveType.Cylinder, root, Vector3.up * 0.05f, new Vector3(14f, 0.1f, 14f),
                Mats.Emissive(new Color(0.02f, 0.08f, 0.14f), new Color(0.2f, 0.6f, 1f), 1.2f, 0.2f, 0.95f));
            // gold rim
            var rim = Mats.Lit(new Color(0.9f, 0.7f, 0.3f), 1f, 0.55f);
            // Sixteen blocks at 22.5° steps on a radius of 7.1, just outside the 7-radius pool.
            // The circumference of about 44.6 gives 2.79 per block, so the 2.9-wide blocks overlap
            // slightly and leave no gaps.
            for (int i = 0; i < 16; i++)
                ModelLib.Prim(PrimitiveType.Cube, root,
                    Quaternion.Euler(0, i * 22.5f, 0) * new Vector3(0f, 0.3f, 7.1f),
                    new Vector3(2.9f, 0.6f, 0.5f), rim, Quaternion.Euler(0, i * 22.5f, 0));

            // the waterfall rising out of nowhere — two nested water columns
            for (int i = 0; i < 2; i++)
            {
                // Unity's cylinder is 2 units tall, so a y scale of 70 centred at 70 makes a
                // 140-unit column starting at the pool. Removing the collider lets the player walk
                // through it.
                var col = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                Object.Destroy(col.GetComponent<Collider>());
                col.name = "RisingWater" + i;
                col.transform.SetParent(root, false);
                col.transform.localPosition = Vector3.up * 70f;
                // Outer column 5 wide and inner 3.5, so one shows through the other.
                col.transform.localScale = new Vector3(5f - i * 1.5f, 70f, 5f - i * 1.5f);
                // The two layers scroll sideways in opposite directions and vertically at
                // different speeds (-0.35 and -0.55), so they do not move in lockstep.
                var m = Mats.Glow(new Color(0.35f, 0.75f, 1f), 1.4f - i * 0.4f, "fall",
                    new Vector2(i == 0 ? 0.02f : -0.02f, -0.35f - i * 0.2f));
                m.SetTextureScale("_MainTex", new Vector2(2f, 6f));
                m.SetFloat("_Soft", 1f);
                col.GetComponent<MeshRenderer>().sharedMaterial = m;
                col.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            PointLight(basePos + Vector3.up * 4f, new Color(0.35f, 0.75f, 1f), 30f, 3.5f);
            // Emitter settings live on the Tidefall root, so they move with it.
            var amb = root.gameObject.AddComponent<AmbientEmitter>();
            amb.kind = AmbientEmitter.Kind.Rising;
            amb.color = new Color(0.5f, 0.85f, 1f);
            amb.radius = 3.5f;
            amb.rate = 14f;
            LoreStone(basePos + new Vector3(9f, 0.2f, 0f), "lore_tidefall");
        }

        /// <summary>
        /// Random.Range with int arguments returns ints with an exclusive top. Positions are
        /// therefore whole numbers, heights 38..74 and sizes 8..19.
        /// </summary>
        private void BuildFloatingIslands()
        {
            var rock = Mats.Lit(new Color(0.12f, 0.11f, 0.14f), 0.1f, 0.4f, "basalt", "basalt_n", 2f);
            var grass = Mats.Lit(new Color(0.8f, 0.6f, 0.25f), 0.4f, 0.5f, "gold_moss", null, 2f);
            var lightroot = Mats.GlowShared(new Color(0.35f, 0.75f, 1f), 0.9f, "streak");
            for (int i = 0; i < 7; i++)
            {
                Vector3 at = new Vector3(Random.Range(-150, 160), Random.Range(38, 75), Random.Range(-150, 160));
                var root = new GameObject("FloatingIsland" + i).transform;
                root.SetParent(Root, false);
                root.position = at;
                float s = Random.Range(8, 20);
                // Parts stack downward from the root: a thin top disc, a squashed sphere belly,
                // then a capsule keel at half the size below. The moss disc at s×0.09 pokes just
                // above the rock disc, whose top is at s×0.08.
                ModelLib.Prim(PrimitiveType.Cylinder, root, Vector3.zero, new Vector3(s, s * 0.08f, s), rock, null, false); // top
                ModelLib.Prim(PrimitiveType.Sphere, root, Vector3.down * s * 0.22f, new Vector3(s * 0.92f, s * 0.42f, s * 0.92f), rock, Quaternion.Euler(0, Random.Range(0, 360), 0), false);
                ModelLib.Prim(PrimitiveType.Capsule, root, Vector3.down * s * 0.5f, new Vector3(s * 0.35f, s * 0.35f, s * 0.35f), rock, Quaternion.Euler(Random.Range(-8, 8), 0, Random.Range(-8, 8)), false);
                ModelLib.Prim(PrimitiveType.Cylinder, root, Vector3.up * s * 0.09f, new Vector3(s * 0.9f, s * 0.02f, s * 0.9f), grass, null, false);
                // The tree model is optional; without it the island keeps only its primitives.
                if (ModelLib.Has("coral_tree")) ModelLib.Spawn("coral_tree", root, s * 0.5f, true).transform.localPosition = Vector3.up * s * 0.17f;
                // hanging light roots
                for (int r = 0; r < 3; r++)
                {
                    // Points are computed in world coordinates from the island's position when it
                    // is built.
                    var lr = new GameObject("LightRoot").AddComponent<LineRenderer>();
                    lr.transform.SetParent(root, false);
                    int n = 12;
                    lr.positionCount = n;
                    // Each root ends on the ground up to 12 units from the spot beneath the
                    // island.
                    Vector3 tip = new Vector3(at.x + Random.Range(-12, 12), 0, at.z + Random.Range(-12, 12));
                    tip.y = Height(tip.x, tip.z);
                    for (int k = 0; k < n; k++)
                    {
                        // u runs 0..1 over the 12 points. The sway is scaled by sin(uπ), so it is
                        // zero at both ends and each root stays pinned to the island belly and the
                        // ground. Adding r gives each of the three roots a different curve.
                        float u = k / (float)(n - 1);
                        Vector3 p = Vector3.Lerp(at + Vector3.down * s * 0.5f, tip, u)
                                  + new Vector3(Mathf.Sin(u * 9f + r) * 2f, 0, Mathf.Cos(u * 7f + r) * 2f) * Mathf.Sin(u * Mathf.PI);
                        lr.SetPosition(k, p);
                    }
                    lr.widthMultiplier = 0.18f;
                    lr.sharedMaterial = lightroot;
                    lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                // Drifter amplitude is set per island.
                root.gameObject.AddComponent<Drifter>().amplitude = Random.Range(0.6f, 1.5f);
            }
        }

        private void BuildGrave()
        {
            // Sits at the centre of the flat patch that Height creates around (0,-128).
            Vector3 p = new Vector3(0f, Height(0f, -128f), -128f);
            var stone = Mats.Lit(new Color(0.55f, 0.53f, 0.5f), 0f, 0.35f, "stone_wall", "stone_wall_n");
            var beam = Mats.Emissive(Color.black, new Color(0.3f, 0.85f, 1f), 4f, 0f, 0.5f);
            var t = new GameObject("TheGrave").transform;
            t.SetParent(Root, false);
            t.position = p;
            // the cracked headstone
            ModelLib.Prim(PrimitiveType.Cube, t, new Vector3(0f, 0.9f, 2.2f), new Vector3(1.4f, 1.8f, 0.3f), stone, Quaternion.Euler(-8f, 0f, 4f));
            // Thin emissive strip and bead laid on the headstone front as the crack's glow.
            ModelLib.Prim(PrimitiveType.Cube, t, new Vector3(0.1f, 1.1f, 2.03f), new Vector3(0.05f, 1.4f, 0.02f), beam, Quaternion.Euler(-8f, 0f, 18f), false);
            ModelLib.Prim(PrimitiveType.Sphere, t, new Vector3(0.05f, 1.25f, 2f), Vector3.one * 0.12f, beam, null, false);
            ModelLib.Prim(PrimitiveType.Cube, t, new Vector3(1.4f, 0.2f, 1.6f), new Vector3(0.7f, 0.4f, 0.35f), stone, Quaternion.Euler(10f, 30f, 70f));
            // the hollowed ground
            ModelLib.Prim(PrimitiveType.Cube, t, new Vector3(0f, -0.2f, 0f), new Vector3(1.6f, 0.4f, 3f), Mats.Lit(new Color(0.03f, 0.03f, 0.04f), 0f, 0.2f), null, false);
            // glow at the headstone
            PointLight(p + new Vector3(0f, 1.4f, 1.8f), new Color(0.3f, 0.85f, 1f), 8f, 2.5f);
            // graveyard around it
            for (int i = 0; i < 18; i++)
            {
                // Stones scatter over x -16..15 and z -10..13 around the grave. Any landing within
                // 3 (x) and 4 (z) of the centre is dropped and not retried, keeping the open grave
                // clear, so fewer than 18 may appear.
                Vector3 g = p + new Vector3(Random.Range(-16, 16), 0, Random.Range(-10, 14));
                if (Mathf.Abs(g.x - p.x) < 3f && Mathf.Abs(g.z - p.z) < 4f) continue;
                g.y = Height(g.x, g.z);
                ModelLib.Prim(PrimitiveType.Cube, Root, g + Vector3.up * 0.6f, new Vector3(0.8f, 1.2f, 0.2f),
                    Mats.Lit(new Color(0.42f, 0.42f, 0.45f), 0f, 0.25f),
                    Quaternion.Euler(Random.Range(-10, 10), Random.Range(-20, 20), Random.Range(-8, 8)));
            }
            var amb = t.gameObject.AddComponent<AmbientEmitter>();
            amb.kind = AmbientEmitter.Kind.Hush;
            amb.radius = 22f;
            amb.rate = 10f;
            LoreStone(p + new Vector3(-5f, 0.1f, 3f), "lore_graveyard");
            // Overwrites any earlier "grave" marker with the exact ground point.
            Markers["grave"] = p;
        }

        private void BuildVertebraGate()
        {
            Vector3 p = new Vector3(0f, Height(0f, -62f), -62f);
            // A null from Place is taken as "model not available", and a primitive arch of two
            // leaning pillars and a flattened sphere is built instead.
            if (Place("vertebra_arch", p, 0f, 16f, null, true) == null)
            {
                var bone = Mats.Lit(new Color(0.85f, 0.8f, 0.68f), 0f, 0.45f, "bone", "bone_n", 2f);
                var t = new GameObject("VertebraGate").transform;
                t.SetParent(Root, false);
                t.position = p;
                ModelLib.Prim(PrimitiveType.Cylinder, t, new Vector3(-6f, 6f, 0), new Vector3(2.4f, 6f, 2.4f), bone, Quaternion.Euler(0, 0, 8));
                ModelLib.Prim(PrimitiveType.Cylinder, t, new Vector3(6f, 6f, 0), new Vector3(2.4f, 6f, 2.4f), bone, Quaternion.Euler(0, 0, -8));
                ModelLib.Prim(PrimitiveType.Sphere, t, new Vector3(0f, 13f, 0), new Vector3(16f, 5f, 4f), bone);
            }
            PointLight(p + Vector3.up * 12f, new Color(1f, 0.8f, 0.45f), 30f, 4f);
            // The glow quad is given a Billboard component.
            var star = ModelLib.Prim(PrimitiveType.Quad, Root, p + Vector3.up * 14f, Vector3.one * 6f,
                Mats.Glow(new Color(1f, 0.8f, 0.45f), 2f, "star"), null, false);
            star.AddComponent<Billboard>();
            Shrine(p + new Vector3(8f, 0f, 6f), "gate");
            // Written straight into the spawns table as a (position, yaw) tuple. This is the entry
            // RespawnEntry returns once the shrine flag is set.
            spawns["shrine_gate"] = (p + new Vector3(8f, 0.5f, 3f), 0f);
        }

        private void BuildForest()
        {
            // Count scales with the density setting; at density 1 that is 55 trees. Attempts are
            // capped at three times the target, so heavy rejection ends the loop with fewer trees.
            // At density 0 nothing is placed.
            int n = Mathf.RoundToInt(55 * GameSettings.DecorDensity);
            Vector3 origin = new Vector3(-40f, 0f, 20f);
            int placed = 0;
            for (int tries = 0; tries < n * 3 && placed < n; tries++)
            {
                Vector3 p = origin + new Vector3(Random.Range(-65f, 65f), 0f, Random.Range(-60f, 60f));
                // Rejections keep trees off the main and ferry paths, out of the sea side (x >
                // 45), and away from the Tidefall pool.
                if (DistToPolyline(p, Path) < 7f) continue;
                if (DistToPolyline(p, FerryPath) < 6f) continue;
                if (p.x > 45f) continue;
                if (Vector2.Distance(new Vector2(p.x, p.z), new Vector2(-95f, 45f)) < 12f) continue;
                p.y = Height(p.x, p.z) - 0.2f;
                // Either the model or the procedural coral counts toward placed.
                if (Place("coral_tree", p, Random.Range(0, 360), Random.Range(4.5f, 8.5f), null, true, 0.1f) == null)
                    ProceduralCoral(p);
                placed++;
                if (Random.value < 0.25f) PointLight(p + Vector3.up * 3f, new Color(0.45f, 0.85f, 1f), 7f, 1.2f);
            }

            if (ModelLib.Has("anemone_reeds"))
            {
                int reeds = Mathf.RoundToInt(26 * GameSettings.DecorDensity);
                // i counts accepted clump centres and a counts attempts, capped at four per wanted
                // clump. Each clump holds 3–6 reeds, each set on its own ground height.
                for (int i = 0, a = 0; i < reeds && a < reeds * 4; a++)
                {
                    Vector3 p = origin + new Vector3(Random.Range(-70f, 70f), 0, Random.Range(-62f, 62f));
                    if (DistToPolyline(p, Path) < 4f || DistToPolyline(p, FerryPath) < 4f || p.x > 48f) continue;
                    i++;
                    int clump = Random.Range(3, 7);
                    for (int c = 0; c < clump; c++)
                    {
                        Vector3 q = p + new Vector3(Random.Range(-3.5f, 3.5f), 0, Random.Range(-3.5f, 3.5f));
                        q.y = Height(q.x, q.z) - 0.05f;
                        Place("anemone_reeds", q, Random.Range(0, 360), Random.Range(0.9f, 2.2f), null, false, 0.15f);
                    }
                    if (Random.value < 0.35f) PointLight(p + Vector3.up * 1.2f, new Color(0.5f, 0.6f, 1f), 5f, 0.9f);
                }
            }

            // One emitter covering the forest area: radius 55 around the same centre used for
            // scattering.
            var mote = new GameObject("ForestMotes").AddComponent<AmbientEmitter>();
            mote.transform.SetParent(Root, false);
            mote.transform.position = origin + Vector3.up * 2f;
            mote.kind = AmbientEmitter.Kind.Motes;
            mote.color = new Color(1f, 0.85f, 0.5f);
            mote.radius = 55f;
            mote.rate = 18f;
            LoreStone(new Vector3(-48f, Height(-48f, 32f), 32f), "lore_coral");
        }

        /// <summary>
        /// Builds a fallback coral. A 3–5 tall gold trunk carries five branches about 72° apart,
        /// tilted 25–54°, rising from 80% of the trunk height. An unrotated glowing capsule hangs
        /// near each branch end. BuildForest ignores the returned object.
        /// </summary>
        private GameObject ProceduralCoral(Vector3 p)
        {
            var t = new GameObject("Coral").transform;
            t.SetParent(Root, false);
            t.position = p;
            var gold = Mats.Lit(new Color(0.95f, 0.7f, 0.3f), 1f, 0.55f);
            var blue = Mats.Emissive(new Color(0.1f, 0.3f, 0.35f), new Color(0.3f, 0.85f, 1f), 1.2f, 0f, 0.5f);
            float h = Random.Range(3, 6);
            ModelLib.Prim(PrimitiveType.Cylinder, t, Vector3.up * h * 0.5f, new Vector3(0.4f, h * 0.5f, 0.4f), gold);
            for (int i = 0; i < 5; i++)
            {
                var q = Quaternion.Euler(Random.Range(25, 55), i * 72 + Random.Range(-15, 15), 0);
                ModelLib.Prim(PrimitiveType.Cylinder, t, Vector3.up * h * 0.8f + q * Vector3.up * 1.2f,
                    new Vector3(0.18f, 1.3f, 0.18f), gold, q, false);
                ModelLib.Prim(PrimitiveType.Capsule, t, Vector3.up * h * 0.8f + q * Vector3.up * 2.2f + Vector3.down * 0.8f,
                    new Vector3(0.12f, 0.9f, 0.12f), blue, null, false);
            }
            return t.gameObject;
        }

        private void BuildOssuaryFacade()
        {
            // Near the top of the raised bank that Height centres at (0,135). The arch is turned
            // 180° toward the approach path.
            Vector3 p = new Vector3(0f, Height(0f, 132f), 132f);
            Place("vertebra_arch", p, 180f, 34f);
            // two rows of flanking pillars along the approach
            var bone = Mats.Lit(new Color(0.85f, 0.8f, 0.68f), 0f, 0.45f, "bone", "bone_n", 3f);
            for (int i = 0; i < 6; i++)
            {
                // Six pairs at z 92..127, 9 units either side of the centreline, each turned ±90°
                // to face inward.
                float z = 92 + i * 7f;
                foreach (float side in new[] { -9f, 9f })
                {
                    Vector3 q = new Vector3(side, Height(side, z) - 0.3f, z);
                    if (Place("organ_pillar", q, side < 0 ? 90 : -90, 8.5f) == null)
                        ModelLib.Prim(PrimitiveType.Cylinder, Root, q + Vector3.up * 4f, new Vector3(1.4f, 4f, 1.4f), bone);
                }
            }

            var door = new GameObject("OssuaryDoor");
            door.transform.SetParent(Root, false);
            // Door stands 3 units in front of the arch, and the gateway trigger 5 units in front.
            door.transform.position = p + new Vector3(0f, 0f, -3f);
            ModelLib.Prim(PrimitiveType.Cube, door.transform, Vector3.up * 4f, new Vector3(6f, 8f, 0.6f),
                Mats.Lit(new Color(0.12f, 0.09f, 0.08f), 0.4f, 0.4f));
            ModelLib.Prim(PrimitiveType.Quad, door.transform, new Vector3(0f, 4.5f, -0.35f), Vector3.one * 4.5f,
                Mats.Glow(new Color(0.75f, 0.6f, 1f), 1.6f, "sigil"), Quaternion.Euler(0, 180, 0), false);
            PointLight(p + new Vector3(0f, 6f, -6f), new Color(0.75f, 0.6f, 1f), 18f, 3f);
            var amb = door.AddComponent<AmbientEmitter>();
            amb.kind = AmbientEmitter.Kind.Hush;
            amb.radius = 30f;
            amb.rate = 16f;

            // The condition lets the player through when there is no game state at all, or when
            // either met_amon or debug_open is set.
            Gateway(p + new Vector3(0, 0, -5f), "Enter the Ossuary Choir", "ossuary", "floor1",
                () => Game.State == null || Game.State.Flag("met_amon") || Game.State.Flag("debug_open"),
                "A hymn-seal bars the door. Someone in Vigil may know its song.");
            AddSpawn("ossuary_gate", p + new Vector3(0f, 0.6f, -14f), 180f);
        }

        private void BuildPier()
        {
            Vector3 p = new Vector3(-104f, Height(-104f, -78f), -78f);
            var planks = Mats.Lit(new Color(0.18f, 0.13f, 0.1f), 0f, 0.35f);
            var bone = Mats.Lit(new Color(0.85f, 0.8f, 0.68f), 0f, 0.45f, "bone", "bone_n");
            for (int i = 0; i < 8; i++)
            {
                // Eight planks stepping 3.2 west and 1.2 south each, rotated 20°. Bone posts go on
                // even planks only, four in all.
                Vector3 at = p + new Vector3(-i * 3.2f, 0.4f, -i * 1.2f);
                ModelLib.Prim(PrimitiveType.Cube, Root, at, new Vector3(3.4f, 0.25f, 3f), planks, Quaternion.Euler(0, 20, 0));
                if (i % 2 == 0) ModelLib.Prim(PrimitiveType.Cylinder, Root, at + new Vector3(0f, 1f, 1.6f), new Vector3(0.3f, 1.2f, 0.3f), bone, null, false);
            }

            // Dock lies past the last plank at (-22.4, -8.4) from the pier start.
            Vector3 dock = p + new Vector3(-24f, 0.6f, -9f);
            var t = new GameObject("LanternFerry").transform;
            t.SetParent(Root, false);
            t.position = dock + new Vector3(-3f, -0.2f, 0f);
            ModelLib.Prim(PrimitiveType.Capsule, t, Vector3.zero, new Vector3(2.2f, 0.6f, 6f), bone, Quaternion.Euler(90, 20, 0), false);
            // Parented to the ferry hull, so the lantern follows it.
            Place("shell_lantern", dock + new Vector3(-3f, 0f, 3f), 20f, 2.6f, t, true);

            // Unlike the Ossuary gateway, this one is given no condition.
            Gateway(dock, "Take the Lantern Ferry to Vigil", "vigil", "ferry");
            AddSpawn("ferry", p + new Vector3(2f, 0.6f, 1f), 60f);
        }

        private void BuildLanterns()
        {
            Vector3[] spots = {
                new Vector3(14, 0, -100), new Vector3(42, 0, -82), new Vector3(-30, 0, -45), new Vector3(-60, 0, -60)
            };
            // Read once. Each lantern's starting light comes from its flag at build time.
            var state = Game.State;
            for (int i = 0; i < spots.Length; i++)
            {
                Vector3 p = spots[i];
                p.y = Height(p.x, p.z);
                // A C# for-loop variable is shared by all iterations, so copying it gives each
                // lantern its own index for the flag name and marker.
                int idx = i;
                var obj = Place("shell_lantern", p, Random.Range(0, 360), 2.6f, null, true);
                if (obj == null) // procedural shell hook
                {
                    obj = ModelLib.Prim(PrimitiveType.Cylinder, Root, p + Vector3.up * 1.3f, new Vector3(0.15f, 1.3f, 0.15f),
                        Mats.Lit(new Color(0.6f, 0.45f, 0.25f), 1f, 0.5f));
                }
                string flag = "lantern_" + idx;
                bool lit = state != null && state.Flag(flag);
                // Intensity 0 leaves an unlit lantern's light in place, so kindling only needs to
                // raise it to 2.5.
                var light = PointLight(p + Vector3.up * 2.6f, new Color(1f, 0.75f, 0.4f), 10f, lit ? 2.5f : 0f, obj.transform);
                lanterns.Add(p);
                // Kindling persists the flag, brightens the light, plays effects, adds 1 to the
                // lanterns counter and raises the flag event.
                var act = Interactable.Add(obj, "Kindle the shell lantern", pl =>
                {
                    Game.State.SetFlag(flag, true);
                    light.intensity = 2.5f;
                    VFX.Burst(p + Vector3.up * 2.6f, new Color(1f, 0.8f, 0.4f), 1f, 20);
                    AudioManager.Play("pickup", p, 0.8f, 0.8f);
                    Game.State.AddCounter("lanterns", 1);
                    Events.RaiseFlag(flag);
                }, 3f, true);
                // Once the flag is set the prompt is disabled, so each lantern adds to the counter
                // only once. It is also disabled with no game state.
                act.canInteract = () => Game.State != null && !Game.State.Flag(flag);
                Markers["lantern" + idx] = p;
            }
        }

        // ------------------------------------------------------------------
        // gameplay
        // ------------------------------------------------------------------

        protected override void BuildGameplay()
        {
            // Requires Game.State to be non-null, unlike the geometry builders. Level is at least
            // 1.
            var s = Game.State;
            int lvl = Mathf.Max(1, s.level);

            // Built only until it is cleared. The completion callback stores the flag, so later
            // rebuilds skip this block.
            if (!s.Flag("gate_cleared"))
            {
                var center = new Vector3(0f, 0, -70f);
                var gate = new GameObject("GateEncounter").AddComponent<Encounter>();
                gate.transform.SetParent(Root, false);
                gate.Setup("gate", center, 18f, new[] { ("hushling", 5) }, lvl, () =>
                {
                    s.SetFlag("gate_cleared", true);
                    Events.RaiseFlag("gate_cleared");
                    Events.RaiseBark("Vesper", "Porcelain and spite. They were people once. Choirchildren. Keep moving.");
                });
            }

            // Groups tagged lvl + 1 spawn one level above the player.
            Group("hushling", 3, new Vector3(-25, 0, -20), lvl);
            Group("hushling", 4, new Vector3(-55, 0, 30), lvl);
            Group("bellwraith", 1, new Vector3(-30, 0, 25), lvl);
            Group("bellwraith", 2, new Vector3(-70, 0, 60), lvl + 1);
            Group("hushling", 3, new Vector3(30, 0, -70), lvl);
            Group("templar", 1, new Vector3(0, 0, 100), lvl + 1);
            Group("hushling", 2, new Vector3(8, 0, 96), lvl);
            Group("bellwraith", 1, new Vector3(-90, 0, 30), lvl);
            Group("templar", 1, new Vector3(95, 0, -45), lvl + 1);
            Group("bellwraith", 2, new Vector3(105, 0, -30), lvl + 1);

            // The wreck chest rests just above the sea surface at y 0. Its last argument names the
            // tidebreaker only while got_tidebreaker is unset, and passes null after.
            Chest(new Vector3(112, 0.1f, -42), 200f, "wreck", lvl, 1, s.Flag("got_tidebreaker") ? null : "tidebreaker");
            Chest(new Vector3(-82f, Height(-82f, 52f), 52f), 120f, "tidefall", lvl);
            Chest(new Vector3(-70f, Height(-70f, -100f), -100f), 30f, "hollow", lvl);
            LoreStone(new Vector3(60f, 0.2f, -78f), "lore_glass_sea");
            LoreStone(new Vector3(18f, Height(18f, 108f), 108f), "lore_tacit");

            // Placed beside the main path between the grave and the gate.
            Npc("pilgrim", "Drowned Pilgrim", "pilgrim", new Vector3(-8f, Height(-8f, -40f), -40f), 150f, "pilgrim");
        }

        protected override void BuildMenuDressing()
        {
        }

        /// <summary>
        /// Scatters n enemies within ±5 of center. Over open sea (x &gt; 55) they stand on the
        /// water plane at 0.2 instead of the seabed. They are lifted by the enemy definition's
        /// hover value if it exists, otherwise 0, plus 0.3 clearance. Example: a bellwraith at x
        /// 105 gets 0.2 + hover + 0.3.
        /// </summary>
        private void Group(string id, int n, Vector3 center, int lvl)
        {
            for (int i = 0; i < n; i++)
            {
                Vector3 p = center + new Vector3(Random.Range(-5f, 5f), 0, Random.Range(-5f, 5f));
                p.y = (p.x > 55f ? 0.2f : Height(p.x, p.z)) + (Defs.Enemies.TryGetValue(id, out var ed) ? ed.hover : 0) + 0.3f;
                EnemyFactory.Spawn(id, p, lvl, Root);
            }
        }

        /// <summary>
        /// Main route from the grave (0,-128) through the gate (0,-62) to the Ossuary (0,128).
        /// Height flattens along it, and scatter keeps off it.
        /// </summary>
        private static readonly Vector3[] Path =
        {
            new Vector3(0, 0, -128), new Vector3(4, 0, -95), new Vector3(0, 0, -62), new Vector3(-12, 0, -30),
            new Vector3(-20, 0, 5), new Vector3(-8, 0, 45), new Vector3(0, 0, 90), new Vector3(0, 0, 128)
        };

        /// <summary>
        /// Branches from the main path's (-12,-30) vertex to the pier.
        /// </summary>
        private static readonly Vector3[] FerryPath =
        {
            new Vector3(-12, 0, -30), new Vector3(-55, 0, -55), new Vector3(-110, 0, -80)
        };

        /// <summary>
        /// Branches at (4,-95) and ends at x 70, where coast reaches 0.5 and path flattening stops.
        /// </summary>
        private static readonly Vector3[] SeaPath =
        {
            new Vector3(4, 0, -95), new Vector3(45, 0, -80), new Vector3(70, 0, -60)
        };
    }
}
