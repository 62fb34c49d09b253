/*
 * Builds the Vigil hub region. The constructor fixes its sky, fog, light and grading values, and
 * BuildGeometry lays out the ground, a ring of spires, a glowing moon hung on six chains, two
 * rings of houses, obelisks, lanterns, the NPC stations, a shrine, two gateways, lore stones and
 * drifting motes. Randomness is seeded with a constant first, so spire heights, house sizes and
 * lit windows come out the same on every build. Spawn points and markers are registered under
 * string keys, and the "shrine_plaza" key written beside the shrine is the one RespawnEntry
 * returns. Wren's statue at the centre carries an interaction whose outcome depends on the
 * act1_complete flag.
 */
using UnityEngine;

namespace Talsaro
{
    /// <summary>
    /// Act I: The Vigil, the bell tower and ossuary city on the moon-tether. Home base.
    /// Home of Brother Amon Thrice, Ilse Marrow, Pell, Sister Odile, and Wick.
    /// </summary>
    public class VigilRegion : RegionBase
    {
        public override string DisplayName => "Vigil";
        public override string Subtitle => "the Moon-Tethered City";
        public override string CalmMusic => "vigil";
        public override string Ambience => "vigil";
        public override Vector3 MenuCameraFocus => Vector3.zero;
        /// <summary>
        /// Must match the key written into spawns next to the plaza shrine, which places the
        /// respawn at (-10, 0.6, -25).
        /// </summary>
        public override string RespawnEntry => "shrine_plaza";

        public VigilRegion()
        {
            Atmosphere = new Atmosphere
            {
                skyTop = new Color(0.06f, 0.05f, 0.18f), skyHorizon = new Color(0.40f, 0.30f, 0.55f), skyGround = new Color(0.02f, 0.02f, 0.04f),
                seaGlow = new Color(0.65f, 0.6f, 1.0f),
                fog = new Color(0.16f, 0.13f, 0.26f), fogDensity = 0.011f,
                sun = new Color(0.85f, 0.85f, 1.0f), sunIntensity = 1.05f, sunEuler = new Vector3(62f, 20f, 0f),
                ambientSky = new Color(0.55f, 0.50f, 0.78f), ambientEquator = new Color(0.44f, 0.34f, 0.40f), ambientGround = new Color(0.14f, 0.11f, 0.12f),
                exposure = 0.60f, saturation = 16f, contrast = 10f, bloom = 1.1f, vignette = 0.24f, seaCeiling = 0.6f,
            };
        }

        protected override void BuildGeometry()
        {
            // Every later Random call draws from this fixed sequence, so adding, removing or
            // reordering any random draw below shifts the heights, widths and window choices of
            // everything built after it.
            UnityEngine.Random.InitState(77);
            var wall = Mats.Lit(new Color(0.45f, 0.42f, 0.46f), 0f, 0.35f, "stone_wall", "stone_wall_n", 4);
            var floor = Mats.Lit(new Color(0.8f, 0.85f, 0.82f), 0.1f, 0.65f, "ossuary_floor", "ossuary_floor_n", 10);
            var bone = Mats.Lit(new Color(0.88f, 0.84f, 0.72f), 0f, 0.45f, "bone", "bone_n", 2);
            var gold = Mats.Lit(new Color(0.95f, 0.72f, 0.32f), 1f, 0.6f);
            var glowW = Mats.Emissive(new Color(0.15f, 0.1f, 0.05f), new Color(1f, 0.7f, 0.35f), 2.5f, 0, 0.5f);

            // ground: a vast floor under the moon that hangs overhead.
            ModelLib.Prim(PrimitiveType.Cylinder, Root, new Vector3(0, -1, 0), new Vector3(150, 1, 150), wall).name = "VigilGround";
            ModelLib.Prim(PrimitiveType.Cylinder, Root, new Vector3(0, 0.02f, 0), new Vector3(34, 0.03f, 34), floor); // inner tiled plaza

            // teeth spires ringing the horizon (the clergy's "sacred jaw")
            for (int i = 0; i < 26; i++)
            {
                // Spires are spaced 360/26, about 13.85 degrees, apart; the gap test drops i = 12,
                // 13 and 14 (about 166, 180 and 194 degrees), leaving 23 spires.
                float ang = i / 26f * 360f;
                if (ang > 165 && ang < 195) continue; // gap for the ferry-landing side
                var dir = Quaternion.Euler(0, ang, 0) * Vector3.forward;
                // Integer overload with an exclusive maximum, so heights are whole numbers from 18
                // to 29; the centre is lifted by 0.35h and the capsule scaled to 0.5h tall.
                int h = Random.Range(18, 30);
                // The -12 degree pitch on top of facing outward leans each spire's top about 12
                // degrees back toward the city centre.
                var sp = ModelLib.Prim(PrimitiveType.Capsule, Root, dir * 72 + Vector3.up * (h * 0.35f), new Vector3(7, h * 0.5f, 6), bone,
                    Quaternion.LookRotation(dir) * Quaternion.Euler(-12, 0, 0));
                sp.name = "Tooth";
            }

            // the tethered moon: a small sun of bone hanging over the city center
            var moon = new Vector3(0, 78, 0);
            // A Unity sphere primitive has diameter 1, so a scale of 22 gives the moon a radius of
            // 11, centred 78 units up.
            var mm = ModelLib.Prim(PrimitiveType.Sphere, Root, moon, Vector3.one * 22, Mats.Emissive(new Color(0.85f, 0.85f, 0.9f),
                     new Color(0.75f, 0.78f, 1f), 1.6f, 0f, 0.3f), null, false);
            mm.name = "TetheredMoon";
            mm.AddComponent<Drifter>().amplitude = 1.2f;
            ModelLib.Prim(PrimitiveType.Quad, Root, moon, Vector3.one * 70, Mats.Glow(new Color(0.6f, 0.62f, 1f), 0.6f, "soft"), null, false).AddComponent<Billboard>();
            PointLight(moon + Vector3.down * 14, new Color(0.75f, 0.78f, 1f), 120, 2.2f);
            // the moon hangs from six chains to the surrounding ring of posts, best seen from below.
            var chain = Mats.GlowShared(new Color(0.65f, 0.75f, 1f), 1.4f, "soft");
            // Posts sit 46 units out at 30, 90, 150, 210, 270 and 330 degrees, so no chain lands
            // on the south axis of the ferry approach.
            for (int i = 0; i < 6; i++)
            {
                var a = Quaternion.Euler(0f, i * 60f + 30f, 0f) * Vector3.forward * 46f;
                // A cylinder primitive is 2 units tall, so a y-scale of 4 makes each post 8 tall
                // with its top at 8; the gold knob sits at 8.5 and the chain starts at 9.
                ModelLib.Prim(PrimitiveType.Cylinder, Root, a + Vector3.up * 4f, new Vector3(2.4f, 4f, 2.4f), wall);
                ModelLib.Prim(PrimitiveType.Sphere, Root, a + Vector3.up * 8.5f, Vector3.one * 2f, gold, null, false);
                var line = new GameObject("MoonChain").AddComponent<LineRenderer>();
                line.transform.SetParent(Root, false);
                line.positionCount = 16;
                for (int j = 0; j < 16; j++)
                {
                    // Sixteen points with t = j / 15 run exactly from 0 to 1, so both ends lie on
                    // the straight line and the sine sag is zero there, dipping about 6 units near
                    // the middle.
                    float t = j / 15f;
                    // The far end stops 10 units from the moon's centre toward the post, just
                    // inside its 11-unit radius, so the chain appears to enter the sphere.
                    var pt = Vector3.Lerp(a + Vector3.up * 9f, moon + (a - moon).normalized * 10f, t);
                    pt.y -= Mathf.Sin(t * Mathf.PI) * 6f; // slight sag
                    line.SetPosition(j, pt);
                }
                line.widthMultiplier = 0.4f;
                line.sharedMaterial = chain;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            // houses: stacked stories with lit windows, in two rings around the plaza
            var windowDark = Mats.Lit(new Color(0.12f, 0.16f, 0.24f), 0.6f, 0.5f);
            // Ring 0 has 14 houses at radius 30 and ring 1 has 20 at radius 52; ring 1 is offset
            // half a step, putting its houses at 9 + 18i degrees.
            for (int ring = 0; ring < 2; ring++)
                for (int i = 0; i < (ring == 0 ? 14 : 20); i++)
                {
                    float ang = (i + ring * 0.5f) / (ring == 0 ? 14f : 20f) * 360f;
                    if (ang > 160 && ang < 200) continue;
                    // keep the four approach roads and the central plaza clear
                    if (ring == 0 && (Mathf.Abs(Mathf.DeltaAngle(ang, 0)) < 14 || Mathf.Abs(Mathf.DeltaAngle(ang, 90)) < 14 || Mathf.Abs(Mathf.DeltaAngle(ang, 270)) < 14)) continue;
                    var dir = Quaternion.Euler(0, ang, 0) * Vector3.forward;
                    var pos = dir * (ring == 0 ? 30f : 52f);
                    // Integer overloads again: heights are 8 to 14 and widths 5 or 6, stored as
                    // floats.
                    float h = Random.Range(8, 15), w = Random.Range(5, 7);
                    var house = new GameObject("House").transform; house.SetParent(Root, false);
                    // LookRotation(-dir) points each house's local forward, its window side at z =
                    // +3, at the plaza.
                    house.position = pos; house.rotation = Quaternion.LookRotation(-dir);
                    ModelLib.Prim(PrimitiveType.Cube, house, Vector3.up * h * 0.5f, new Vector3(w, h, 6), wall);
                    // A cube of side 0.72w turned 45 degrees has a half-diagonal of about 0.51w;
                    // centred at h + 0.3w, its lower corner sinks about 0.21w into the body,
                    // leaving a gable roof above.
                    ModelLib.Prim(PrimitiveType.Cube, house, Vector3.up * (h + w * 0.3f), new Vector3(w * 0.72f, w * 0.72f, 6.2f), windowDark, Quaternion.Euler(0, 0, 45), false);
                    // Heights 8 to 14 give 2 to 4 stories; the top window centre at 2.2 + 3.4s
                    // stays below the roof line, for example 12.4 when h = 14.
                    int stories = Mathf.FloorToInt(h / 3.5f);
                    for (int s = 0; s < stories; s++)
                        for (int side = -1; side <= 1; side += 2)
                        {
                            // Each story has a slot on either side at x = ±0.22w, and each is lit
                            // with 75% odds; the 3.02 depth puts the pane just in front of the
                            // body's face at 3.
                            if (Random.value < 0.75f)
                                ModelLib.Prim(PrimitiveType.Cube, house, new Vector3(side * w * 0.22f, 2.2f + s * 3.4f, 3.02f), new Vector3(0.9f, 1.6f, 0.05f), glowW, null, false);
                        }
                }

            // the clergy obelisks at the cardinal points
            foreach (float ang in new float[] { 0f, 90f, 180f, 270f })
            {
                // Each obelisk stands 40 units out, with its two pillars 5 units to either side
                // across the approach direction.
                var dir = Quaternion.Euler(0, ang, 0) * Vector3.forward; var p = dir * 40f;
                var side = Vector3.Cross(Vector3.up, dir);
                ModelLib.Prim(PrimitiveType.Cylinder, Root, p + side * 5f + Vector3.up * 5f, new Vector3(1.2f, 5f, 1.2f), bone);
                ModelLib.Prim(PrimitiveType.Cylinder, Root, p - side * 5f + Vector3.up * 5f, new Vector3(1.2f, 5f, 1.2f), bone);
                // The pillars are 10 tall with tops at 10; this capsule, 12 long and of radius
                // 0.7, is laid sideways across them at 10.5, so it rests on both tops as a lintel.
                ModelLib.Prim(PrimitiveType.Capsule, Root, p + Vector3.up * 10.5f, new Vector3(1.4f, 6, 1.4f), bone,
                    Quaternion.LookRotation(dir) * Quaternion.Euler(0, 0, 90), false);
                PointLight(p + Vector3.up * 8, new Color(1f, 0.75f, 0.4f), 14, 1.6f, null, false);
            }

            // lanterns lining the main plaza
            for (int i = 0; i < 10; i++)
            {
                var p = Quaternion.Euler(0, i * 36f + 18, 0) * Vector3.forward * 19f;
                // If Place returns null, a gold pole 2.8 units tall is built so the light placed
                // at that height still has something beneath it.
                if (Place("shell_lantern", p, i * 36, 2.8f) == null)
                    ModelLib.Prim(PrimitiveType.Cylinder, Root, p + Vector3.up * 1.4f, new Vector3(0.15f, 1.4f, 0.15f), gold, null, false);
                PointLight(p + Vector3.up * 2.8f, new Color(1f, 0.72f, 0.4f), 9, 1.6f);
            }

            // ------------------- Wren, at the center of the plaza.
            BuildWren();

            // ------------------- Amon's station.
            var amon = new Vector3(0, 0, 32);
            ModelLib.Prim(PrimitiveType.Cube, Root, amon + new Vector3(0, 5, 6), new Vector3(10, 10, 8), wall);
            ModelLib.Prim(PrimitiveType.Quad, Root, amon + new Vector3(0, 6, 1.95f), Vector3.one * 4, Mats.Glow(new Color(0.9f, 0.5f, 0.35f), 1.6f, "sigil"), Quaternion.Euler(0, 180, 0), false);
            PointLight(amon + new Vector3(0, 3, 0), new Color(1f, 0.6f, 0.4f), 10, 2f);
            // Amon stands at z = 31 facing 180 degrees, south toward Wren; the same station
            // position is published below as the "npc:amon" marker.
            Npc("amon", "Brother Amon Thrice", "amon", amon + new Vector3(0, 0, -1), 180, "amon", 1.95f, "idle");

            // ------------------- Ilse Marrow's forge.
            var forgeSpot = new Vector3(30, 0, 0);
            ModelLib.Prim(PrimitiveType.Cube, Root, forgeSpot + new Vector3(5, 3.5f, 0), new Vector3(6, 7, 10), wall);
            var forgeGo = ModelLib.Prim(PrimitiveType.Cube, Root, forgeSpot + new Vector3(1.5f, 0.6f, 2.5f), new Vector3(1.4f, 1.2f, 0.8f),
                Mats.Lit(new Color(0.1f, 0.1f, 0.12f), 0.9f, 0.6f));
            ModelLib.Prim(PrimitiveType.Cube, Root, forgeSpot + new Vector3(2f, 1.5f, -3), new Vector3(2f, 3f, 2f),
                Mats.Emissive(new Color(0.2f, 0.08f, 0.04f), new Color(1f, 0.45f, 0.15f), 3, 0, 0.5f));
            PointLight(forgeSpot + new Vector3(1f, 2f, -2f), new Color(1f, 0.5f, 0.2f), 12, 3);
            Npc("ilse", "Ilse Marrow, Orrery Gunsmith", "ilse", forgeSpot + new Vector3(-0.5f, 0, 0), -90, "ilse", 1.75f, "idle");
            // The interaction is attached to the dark anvil block, not to Ilse, and it opens the
            // crafting screen.
            Interactable.Add(forgeGo, "Use the Orrery Forge", p => UIRoot.I.OpenCrafting(), 3f, false);

            // ------------------- Pell's roost.
            var roost = new Vector3(-30, 0, 0);
            ModelLib.Prim(PrimitiveType.Cube, Root, roost + new Vector3(-1, 1, 0), new Vector3(2, 1.2f, 6), Mats.Lit(new Color(0.3f, 0.2f, 0.12f), 0f, 0.35f));
            ModelLib.Prim(PrimitiveType.Cube, Root, roost + new Vector3(-1, 3.4f, 0), new Vector3(3.5f, 0.1f, 7),
                Mats.Lit(new Color(0.45f, 0.1f, 0.15f), 0f, 0.3f), Quaternion.Euler(0, 0, 10), false);
            PointLight(roost + new Vector3(0, 3, 0), new Color(1f, 0.75f, 0.45f), 9, 1.8f);
            Npc("pell", "Pell of the Driftfolk", "pell", roost + new Vector3(-2.5f, 0, 0), 90, "pell", 1.7f, "idle");

            // ------------------- Sister Odile on her column, facing the plaza.
            var choir = Quaternion.Euler(0, 45, 0) * Vector3.forward * 24;
            ModelLib.Prim(PrimitiveType.Cylinder, Root, choir + Vector3.up * 3, new Vector3(1.2f, 3, 1.2f), bone);
            ModelLib.Prim(PrimitiveType.Sphere, Root, choir + Vector3.up * 6.6f, Vector3.one * 1.5f, gold, null, false);
            // Odile's column is at 45 degrees, 24 out; she stands 2 units nearer the centre and
            // faces 225 degrees, straight back toward the plaza.
            Npc("odile", "Sister Odile of the Choir Perpetual", "odile", choir + Quaternion.Euler(0, 45, 0) * Vector3.back * 2, 225, "odile", 1.75f, "idle");

            // ------------------- Wick the wanderer: spawns at the Vigil and roams the city.
            var wSpawn = new GameObject("WickSpawn"); wSpawn.transform.SetParent(Root, false);
            // Wick's route is attached after creation by searching every Npc under Root for the id
            // "wick", so this Npc call has to come first.
            Npc("wick", "Wick", "wick", new Vector3(-8, 0, -8), 0, "wick", 1.25f, "idle");
            // The first route point equals the spawn position, so the walk starts where Wick
            // already stands.
            foreach (var n in Root.GetComponentsInChildren<Npc>()) if (n.id == "wick")
                n.SetRoute(new[] { new Vector3(-8, 0, -8), new Vector3(10, 0, -12), new Vector3(14, 0, 8), new Vector3(-12, 0, 10) });

            // ------------------- the first shrine, in the plaza.
            Shrine(new Vector3(-10, 0, -22), "plaza");
            // Written straight into spawns under the key RespawnEntry returns, three units south
            // of the shrine and raised 0.6 like the other spawn points.
            spawns["shrine_plaza"] = (new Vector3(-10, 0.6f, -25), 0);

            // ------------------- the ferry to the Shallows (south end of the plaza).
            Gateway(new Vector3(0, 0, -64), "Take the Lantern Ferry to the Gilded Shallows", "shallows", "ferry");
            // the orchard gate (locked until Act II content exists)
            Gateway(new Vector3(0, 0, 60), "The Verdigris Orchard (Act II)", "orchard", "default",
                canUse: () => false, lockedText: "The Orchard Road is drowned in Hush. Brother Amon says it will clear once the Ossuary's song is broken. (Act II, still being written.)");

            LoreStone(new Vector3(18, 0, -18), "lore_vigil");
            LoreStone(new Vector3(-36, 0, 22), "lore_cantor");
            Markers["npc:amon"] = amon;

            AmbientEmitter amb = new GameObject("CityMotes").AddComponent<AmbientEmitter>();
            amb.transform.SetParent(Root, false); amb.transform.position = Vector3.up * 3;
            amb.kind = AmbientEmitter.Kind.Motes; amb.color = new Color(0.75f, 0.78f, 1f); amb.radius = 40; amb.rate = 10;

            // "default" and "menu" share one point 50 units south of the centre; "ferry" is 6
            // units north of the ferry marker at -64.
            AddSpawn("default", new Vector3(0, 0.6f, -50), 0);
            AddSpawn("ferry", new Vector3(0, 0.6f, -58), 0);
            AddSpawn("menu", new Vector3(0, 0.6f, -50), 0);
            Markers["ferry"] = new Vector3(0, 0, -64);
            Markers["wren"] = Vector3.zero;
        }

        /// <summary>Wren: the player's sibling, held in grey glass on a plinth at the plaza's center.
        /// Looking at her shows her story; once Act I is complete she answers with light and sound.</summary>
        void BuildWren()
        {
            var wren = new Vector3(0, 0, 0);
            // The plinth is 1.2 tall, a cylinder scaled 0.6 in height, which is why the statue
            // root is placed at y = 1.2.
            var plinth = Mats.Lit(new Color(0.3f, 0.28f, 0.3f), 0, 0.4f, "stone_wall", "stone_wall_n");
            ModelLib.Prim(PrimitiveType.Cylinder, Root, wren + new Vector3(0, 0.6f, 0), new Vector3(4.5f, 0.6f, 4.5f), plinth);
            // the statue stands on the plinth.
            var statue = new GameObject("Wren").transform; statue.SetParent(Root, false);
            statue.position = wren + new Vector3(0, 1.2f, 0);
            statue.rotation = Quaternion.Euler(0, 180, 0); // face south, toward the player approach
            var stone = Mats.Lit(new Color(0.55f, 0.56f, 0.62f), 0.3f, 0.95f);
            // Spawn can return null, so both a model path and a primitive fallback are kept.
            var body = ModelLib.Spawn("reprise", statue, 1.35f); // reuse a figure model, turned to stone
            if (body != null)
            {
                foreach (var r in body.GetComponentsInChildren<Renderer>())
                {
                    // sharedMaterials hands back an array, so every slot is replaced in it and the
                    // array is assigned back; that keeps the slot count while turning each part to
                    // stone.
                    var m = r.sharedMaterials; for (int i = 0; i < m.Length; i++) m[i] = stone; r.sharedMaterials = m;
                }
                // Disabling the animators freezes the model in whatever pose it loads in, keeping
                // it still as a statue.
                foreach (var a in body.GetComponentsInChildren<Animator>()) a.enabled = false;
            }
            else
            {
                // Fallback figure: a capsule body with a sphere head above it, both in the same
                // stone material.
                ModelLib.Prim(PrimitiveType.Capsule, statue, Vector3.up * 0.65f, new Vector3(0.35f, 0.55f, 0.3f), stone, null, false);
                ModelLib.Prim(PrimitiveType.Sphere, statue, Vector3.up * 1.25f, Vector3.one * 0.28f, stone, null, false);
            }
            // the held note: a faint glass breath around it
            var hush = statue.gameObject.AddComponent<AmbientEmitter>(); hush.kind = AmbientEmitter.Kind.Hush; hush.radius = 3f; hush.rate = 3f;
            // The light sits 4 up and 2 toward the south, in front of the statue's face.
            PointLight(wren + new Vector3(0, 4, -2), new Color(0.8f, 0.82f, 1f), 8, 1.8f);
            // The handler has no guard against repeats, so every look reruns its branch, including
            // the sound and the burst after Act I.
            Interactable.Add(statue.gameObject, "Look at Wren", p =>
            {
                var st = Game.State;
                // Once act1_complete is set, only wren_heard is set and raised here; saw_wren is
                // not touched on this path.
                if (st.Flag("act1_complete"))
                {
                    // after Act I the statue answers.
                    st.SetFlag("wren_heard", true);
                    Events.RaiseFlag("wren_heard");
                    AudioManager.Play("hymnlock", statue.position + Vector3.up, 1f, 0.8f);
                    VFX.Burst(statue.position + Vector3.up, new Color(0.45f, 0.88f, 1f), 1.5f, 40);
                    UIRoot.I.ShowLore(new LoreDef
                    {
                        title = "Wren",
                        text = "You press your palm to the glass and, for the first time, the statue is warm.\n\n" +
                               "Inside it, very faintly, three notes: the three Wick hummed, the three in your chest. " +
                               "A hairline of light runs from Wren's reaching fingers toward the north-east, toward the " +
                               "Verdigris Orchard.\n\n" +
                               "Vesper, very quietly: \"She's not gone. She's <i>held</i>. Like a note in Stillwater. " +
                               "Somebody is waiting to let her go.\"\n\n<i>(To be continued in Act II: Kingdoms of Unequal Silence.)</i>"
                    });
                }
                else
                {
                    st.SetFlag("saw_wren", true);
                    Events.RaiseFlag("saw_wren");
                    Events.RaiseLocation("wren");
                    UIRoot.I.ShowLore(new LoreDef
                    {
                        title = "Wren",
                        text = "Your little sibling, caught mid-step in grey glass the night the Hush took you both. " +
                               "One hand still reaches toward the place you were standing.\n\n" +
                               "If you press your palm to the glass you can almost hear a single held breath, waiting to be let out."
                    });
                }
            }, 4f, false);
        }
    }
}
