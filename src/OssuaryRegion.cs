/*
 * Builds one floor of a grid-based crypt dungeon from a seeded layout and then populates it with
 * encounters, loot, puzzles and exits. BuildGeometry picks the floor number from the entry string,
 * generates the layout, and builds every room's floor, walls, doorways and dressing. Each doorway
 * stores a hidden combat barrier in a shared list and, if locked, a gate keyed by the room that
 * owns the lock. BuildGameplay must run after geometry: CombatRoom gathers barriers from that
 * list, HymnPuzzle and BossArena look rooms up by the names BuildRoom gave them, and solving a
 * hymn destroys the matching gate. It ends by checking that every non-secret room can be reached
 * on the navmesh from the start cell.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace Talsaro
{
    /// <summary>
    /// The Ossuary: a generated crypt floor of square rooms on a grid. Floors 1-3 end
    /// in the Cantor's apse; floors past 3 are the endless Deep Choir.
    /// </summary>
    public class OssuaryRegion : RegionBase
    {
        /// <summary>
        /// Every room occupies one square cell of this size, so a room's centre is its grid
        /// coordinate times 26 and its walls sit 13 units either side of that centre.
        /// </summary>
        const float Cell = 26f;      // room cell size
        const float WallH = 9f;      // wall height

        /// <summary>
        /// Holds the layout from the most recent BuildGeometry; every later step reads rooms and
        /// the critical path from it.
        /// </summary>
        DungeonGenerator gen;

        // ---- Materials (cached once in BuildGeometry) ------------------------
        Material floorMat, wallMat, boneMat, goldMat, sapphire, ruby, amber;

        /// <summary>
        /// Floors 1 to 3 are the fixed descent; any floor above 3 counts as the endless part and
        /// raises enemy levels and loot tiers.
        /// </summary>
        public bool Deep => Floor > 3;
        public DungeonGenerator Layout => gen;

        /// <summary>
        /// Deep floors are renumbered from one, so floor 5 is shown as Verse 2.
        /// </summary>
        public override string DisplayName => !Deep
            ? string.Format("The Ossuary Choir — Floor {0}", Floor)
            : string.Format("The Deep Choir — Verse {0}", Floor - 3);
        /// <summary>
        /// Only floor 3 gets the apse subtitle; every other floor, including the deep ones, shares
        /// the first text.
        /// </summary>
        public override string Subtitle => Floor != 3 ? "a cathedral grown inside a dead god's spine" : "the apse of the Ossuary Cantor";
        public override string CalmMusic => "ossuary";
        public override string Ambience => "crypt";
        public override bool SavePosition => false;
        public override string ReturnRegion => "shallows";

        /// <summary>
        /// Reset to 1 at the start of every BuildGeometry and then taken from the entry string, so
        /// a value set from outside does not outlast a rebuild.
        /// </summary>
        public int Floor = 1;

        /// <summary>
        /// Collects the barrier of every doorway built on this floor; CombatRoom later picks out
        /// the ones near its own room.
        /// </summary>
        readonly List<GameObject> barriers = new List<GameObject>();
        /// <summary>
        /// Maps the room holding a locked door to that door's gate, so the hymn puzzle can remove
        /// the gate of its own room once it is solved.
        /// </summary>
        readonly Dictionary<Room, GameObject> hymnGates = new Dictionary<Room, GameObject>();

        public OssuaryRegion()
        {
            Atmosphere = new Atmosphere
            {
                skyTop = new Color(0.04f, 0.02f, 0.08f), skyHorizon = new Color(0.2f, 0.1f, 0.3f), skyGround = new Color(0.01f, 0f, 0.02f),
                seaGlow = new Color(0.6f, 0.4f, 1f),
                fog = new Color(0.08f, 0.05f, 0.14f), fogDensity = 0.022f,
                sun = new Color(0.6f, 0.55f, 0.9f), sunIntensity = 0.35f,
                sunEuler = new Vector3(70f, 30f, 0f),
                ambientSky = new Color(0.25f, 0.18f, 0.38f), ambientEquator = new Color(0.18f, 0.12f, 0.2f), ambientGround = new Color(0.05f, 0.03f, 0.05f),
                exposure = 0.45f, saturation = 18f, contrast = 14f, bloom = 1.25f, vignette = 0.32f,
                seaCeiling = 0.35f, stars = 0.6f
            };
        }

        // ------------------------------------------------------------------
        protected override void BuildGeometry()
        {
            Floor = 1;
            // An entry such as "floor4" gives Floor 4 and "floor0" is raised to 1. Any entry that
            // does not parse leaves the floor at 1, which is how the exit gateways' "floor" +
            // (Floor + 1) entries select the next floor.
            if (Entry != null && Entry.StartsWith("floor") && int.TryParse(Entry.Substring(5), out int entryFloor))
                Floor = Mathf.Max(1, entryFloor);

            floorMat = Mats.Lit(new Color(0.75f, 0.8f, 0.78f), 0.15f, 0.7f, "ossuary_floor", "ossuary_floor_n", 6f);
            wallMat = Mats.Lit(new Color(0.82f, 0.78f, 0.66f), 0f, 0.42f, "bone", "bone_n", 4f);
            boneMat = Mats.Lit(new Color(0.9f, 0.85f, 0.72f), 0f, 0.48f, "bone", "bone_n", 2f);
            goldMat = Mats.Lit(new Color(0.95f, 0.72f, 0.32f), 1f, 0.62f, null, null, 1f);
            sapphire = Mats.Emissive(new Color(0.05f, 0.1f, 0.35f), new Color(0.15f, 0.32f, 1f), 1.5f, 0f, 0.9f);
            ruby = Mats.Emissive(new Color(0.35f, 0.03f, 0.06f), new Color(1f, 0.1f, 0.2f), 1.4f, 0f, 0.9f);
            amber = Mats.Emissive(new Color(0.3f, 0.18f, 0.03f), new Color(1f, 0.55f, 0.15f), 1.3f, 0f, 0.9f);

            // ---- Layout --------------------------------------------------------
            gen = new DungeonGenerator();
            // The save's creation value seeds the layout, so a given save rebuilds the same floor;
            // with no state the literal string is hashed instead.
            object seedSource = Game.State?.created ?? "seed";
            // Multiplication binds tighter than XOR, so this is hash ^ (Floor * 7919) ^ (runs *
            // 104729): each floor and each completed run get a different layout.
            int seed = seedSource.GetHashCode() ^ Floor * 7919 ^ (Game.State?.Counter("ossuary_runs") ?? 0) * 104729;
            bool ok = false;
            // Up to 12 seeds, spaced 31 apart, are tried until the generator accepts one. If none
            // pass, the error is logged and the build carries on with the last attempt's result.
            for (int attempt = 0; attempt < 12 && !ok; attempt++)
                ok = gen.Generate(seed + attempt * 31, Floor, Floor == 3);
            if (!ok) Debug.LogError("[Ossuary] layout generation failed validation");

            foreach (Room room in gen.Rooms.Values)
                BuildRoom(room);

            // ---- Spawns + exit marker -----------------------------------------
            Vector2Int start = gen.CriticalPath[0];
            // The spawn sits 7.8 units south of the start room's centre, inside the room, next to
            // where the start gateway is placed at -10.92.
            AddSpawn("default", CellCenter(start) + new Vector3(0f, 0.6f, -7.8f), 0f);
            // Whatever floor entry was used, it resolves to the same spawn point as "default".
            spawns["floor" + Floor] = spawns["default"];
            // The exit marker is the centre of the last cell on the critical path; the champion on
            // deep floors is spawned in that same room.
            Markers["exit"] = CellCenter(gen.CriticalPath[gen.CriticalPath.Count - 1]);
        }

        Vector3 CellCenter(Vector2Int c) => new Vector3(c.x * Cell, 0f, c.y * Cell);

        void BuildRoom(Room r)
        {
            Vector3 center = CellCenter(r.cell);
            // BuildRoom builds the floor slab, the four sides and the dressing for one cell. This
            // name format is matched again in HymnPuzzle and BossArena through Root.Find, so the
            // three must stay in step.
            Transform room = new GameObject(string.Format("Room_{0}_{1}_{2}", r.cell.x, r.cell.y, r.type)).transform;
            room.SetParent(Root, false);
            room.position = center;
            ModelLib.Prim(PrimitiveType.Cube, room, new Vector3(0f, -0.25f, 0f), new Vector3(Cell, 0.5f, Cell), floorMat, null, true);

            foreach (Vector2Int dir in new[] { Vector2Int.up, Vector2Int.right, Vector2Int.down, Vector2Int.left })
            {
                Vector2Int next = r.cell + dir;
                bool hasNeighbour = gen.Rooms.ContainsKey(next);
                // shared walls are built once, by the room below / to the left
                if (hasNeighbour && dir != Vector2Int.up && dir != Vector2Int.right) continue;

                Vector3 facing = new Vector3(dir.x, 0f, dir.y);
                // Half a cell towards the neighbour puts the wall on the cell boundary, 13 units
                // from the centre.
                Vector3 offset = facing * Cell * 0.5f;
                Quaternion rot = Quaternion.LookRotation(facing);
                bool door = r.doors.Contains(next);
                bool secret = r.secretDoors.Contains(next);
                // A doorway counts as locked if either room names the other as its locked door,
                // because the wall may be built from the room that does not own the lock.
                bool locked = r.lockedDoor == next || (hasNeighbour && gen.Rooms[next].lockedDoor == r.cell);

                if (door)
                    Doorway(room, offset, rot, locked ? (r.lockedDoor == next ? r : gen.Rooms[next]) : null);
                else if (secret)
                    SecretWall(room, offset, rot);
                else
                    Wall(room, offset, rot, true);
            }
            DressRoom(r, room);
        }

        void Wall(Transform room, Vector3 pos, Quaternion rot, bool windows)
        {
            // The wall slab's centre is at half the wall height. SecretWall finds this slab again
            // by that position.
            ModelLib.Prim(PrimitiveType.Cube, room, pos + Vector3.up * WallH * 0.5f, new Vector3(Cell, WallH, 1.2f), wallMat, rot, true);
            for (int i = -1; i <= 1; i++)
            {
                // Three bone pillars stand at -0.33, 0 and +0.33 of the cell width along the wall,
                // pushed 0.6 towards the room's inside face.
                Vector3 side = rot * new Vector3(i * Cell * 0.33f, 0f, 0f);
                ModelLib.Prim(PrimitiveType.Cylinder, room, pos + side + Vector3.up * WallH * 0.5f - rot * Vector3.forward * 0.6f, new Vector3(0.9f, 4.5f, 0.9f), boneMat, null, true);
            }
            if (!windows) return;

            // ---- Stained-glass windows --------------------------------------
            for (int i = 0; i < 2; i++)
            {
                Vector3 side = rot * new Vector3((i == 0 ? -1 : 1) * Cell * 0.165f, 0f, 0f);
                // About half the windows are sapphire. The rest are ruby with chance 0.6 and amber
                // otherwise, so roughly 30% ruby and 20% amber.
                Material glass = Random.value < 0.5f ? sapphire : Random.value < 0.6f ? ruby : amber;
                ModelLib.Prim(PrimitiveType.Cube, room, pos + side + Vector3.up * 5f - rot * Vector3.forward * 0.62f, new Vector3(1.4f, 4.2f, 0.05f), glass, rot, false);
                ModelLib.Prim(PrimitiveType.Sphere, room, pos + side + Vector3.up * 7.3f - rot * Vector3.forward * 0.62f, new Vector3(1.4f, 1.4f, 0.05f), glass, rot, false);
            }
        }

        void Doorway(Transform room, Vector3 pos, Quaternion rot, Room lockOwner)
        {
            float gap = 6.5f;
            // With a 6.5 gap, each side piece is (26 - 6.5) / 2 = 9.75 wide. Its centre at 3.25 +
            // 4.875 = 8.125 from the middle lets the two pieces reach exactly from the gap edge to
            // the cell corner.
            float side = (Cell - gap) * 0.5f;
            foreach (int s in new[] { -1, 1 })
                ModelLib.Prim(PrimitiveType.Cube, room, pos + rot * new Vector3(s * (gap * 0.5f + side * 0.5f), 0f, 0f) + Vector3.up * WallH * 0.5f, new Vector3(side, WallH, 1.2f), wallMat, rot, true);
            // The lintel spans 6.6 to 9.0 in height, so its top lines up with the wall height.
            ModelLib.Prim(PrimitiveType.Cube, room, pos + Vector3.up * 7.8f, new Vector3(gap, 2.4f, 1.3f), wallMat, rot, true);
            ModelLib.Prim(PrimitiveType.Capsule, room, pos + rot * new Vector3(-gap * 0.5f, 0f, 0f) + Vector3.up * 3.6f, new Vector3(0.8f, 3.6f, 0.8f), boneMat, rot, false);
            ModelLib.Prim(PrimitiveType.Capsule, room, pos + rot * new Vector3(gap * 0.5f, 0f, 0f) + Vector3.up * 3.6f, new Vector3(0.8f, 3.6f, 0.8f), boneMat, rot, false);

            // ---- Combat barrier (raised by encounters) ------------------------
            GameObject barrier = ModelLib.Prim(PrimitiveType.Cube, room, pos + Vector3.up * 3.5f, new Vector3(gap, 7f, 0.3f), Mats.Glow(new Color(0.7f, 0.5f, 1f), 0.9f, "noise", new Vector2(0f, 0.4f)), rot, true);
            barrier.name = "Barrier";
            barrier.SetActive(false);
            barriers.Add(barrier);

            if (lockOwner != null)
            {
                GameObject hymnGate = ModelLib.Prim(PrimitiveType.Cube, room, pos + Vector3.up * 3.5f, new Vector3(gap, 7f, 0.5f), Mats.Glow(new Color(1f, 0.75f, 0.4f), 1.2f, "sigil", default(Vector2)), rot, true);
                hymnGate.name = "HymnGate";
                // A locked doorway gets a gate on top of its barrier, so it stays shut until the
                // owning room's hymn is solved.
                hymnGates[lockOwner] = hymnGate;
            }
        }

        protected override void PreBake()
        {
            // Gates are switched off here and back on in PostBake, so whatever the base class runs
            // between the two overrides treats locked doorways as open.
            foreach (GameObject g in hymnGates.Values)
                if (g) g.SetActive(false);
        }

        protected override void PostBake()
        {
            foreach (GameObject g in hymnGates.Values)
                if (g) g.SetActive(true);
        }

        void SecretWall(Transform room, Vector3 pos, Quaternion rot)
        {
            // The secret side is a normal wall without windows. The cracked panel in front of it
            // takes four hits.
            Wall(room, pos, rot, false);
            GameObject cracked = ModelLib.Prim(PrimitiveType.Cube, room, pos + Vector3.up * 3f, new Vector3(5f, 6f, 1.4f), Mats.Lit(new Color(0.65f, 0.6f, 0.5f), 0f, 0.3f, "bone", "bone_n", 1f), rot, true);
            cracked.name = "CrackedWall";
            BreakableWall breakable = cracked.AddComponent<BreakableWall>();
            breakable.hits = 4;
            // This looks for a child named "Cube" at the wall slab's centre and links the first
            // such child as the breakable's solid part. If no child matches, solid is left unset.
            foreach (Transform child in room)
            {
                if (child.name.StartsWith("Cube") && Vector3.Distance(child.localPosition, pos + Vector3.up * WallH * 0.5f) < 0.1f)
                {
                    breakable.solid = child.gameObject;
                    return;
                }
            }
        }

        void DressRoom(Room r, Transform room)
        {
            Vector3 center = room.position;

            // ---- Corner pillars ---------------------------------------------
            foreach (Vector3 corner in new[] { new Vector3(-1f, 0f, -1f), new Vector3(1f, 0f, -1f), new Vector3(-1f, 0f, 1f), new Vector3(1f, 0f, 1f) })
            {
                // The pillars sit 8.32 units along both axes from the centre. Place receives the
                // world position, while the fallback cylinder needs the room-local one, hence p -
                // center.
                Vector3 p = center + corner * 8.32f;
                // A cylinder is built only when Place returns null.
                if (Place("organ_pillar", p, Random.Range(0, 4) * 90, 8f, room, true, 0f) == null)
                    ModelLib.Prim(PrimitiveType.Cylinder, room, p - center + Vector3.up * 4f, new Vector3(1.6f, 4f, 1.6f), boneMat, null, true);
            }

            // ---- Rib vaulting -----------------------------------------------
            for (int i = -1; i <= 1; i++)
                ModelLib.Prim(PrimitiveType.Capsule, room, new Vector3(i * 8, 10.2f, 0f), new Vector3(1.1f, 14.3f, 1.1f), boneMat, Quaternion.Euler(90f, 0f, 0f), false);

            // ---- Candles ----------------------------------------------------
            int candles = Random.Range(3, 7);
            // Random.Range with ints excludes the upper bound, so 3 to 6 candles are rolled.
            // Positions within 4 of the centre are dropped rather than re-rolled, so fewer may
            // appear.
            for (int i = 0; i < candles; i++)
            {
                Vector3 p = new Vector3(Random.Range(-9f, 9f), 0f, Random.Range(-9f, 9f));
                if (p.magnitude < 4f) continue;
                ModelLib.Prim(PrimitiveType.Cylinder, room, p + Vector3.up * 0.35f, new Vector3(0.18f, 0.35f, 0.18f), Mats.Lit(new Color(0.95f, 0.9f, 0.8f), 0f, 0.3f, null, null, 1f), null, false);
                ModelLib.Prim(PrimitiveType.Quad, room, p + Vector3.up * 0.85f, Vector3.one * 0.35f, Mats.GlowShared(new Color(1f, 0.7f, 0.35f), 3f, "soft"), null, false).AddComponent<Billboard>();
            }

            // ---- Lights -----------------------------------------------------
            Color lightColor = r.type == RoomType.Boss ? new Color(0.8f, 0.55f, 1f)
                : Random.value < 0.5f ? new Color(1f, 0.68f, 0.38f) : new Color(0.55f, 0.5f, 1f);
            PointLight(center + Vector3.up * 5.5f, lightColor, 22f, 2.6f, room, r.type == RoomType.Boss);
            // The integer range gives offsets from -7 to 6 on each axis for the second, warmer
            // light.
            PointLight(center + new Vector3(Random.Range(-7, 7), 2f, Random.Range(-7, 7)), new Color(1f, 0.65f, 0.35f), 9f, 1.4f, room, false);

            // ---- Raised dais with two 15° ramps -----------------------------
            if (r.raised)
            {
                ModelLib.Prim(PrimitiveType.Cube, room, new Vector3(0f, 0.9f, 0f), new Vector3(9f, 1.8f, 9f), floorMat, null, true);
                float slope = 15f * Mathf.Deg2Rad;
                // The ramp must climb the 1.8 dais height at 15°: 1.8 / sin 15° ≈ 6.95, plus 0.6
                // of overlap gives about 7.55.
                float rampLen = 1.8f / Mathf.Sin(slope) + 0.6f;
                float run = (rampLen - 0.6f) * Mathf.Cos(slope);
                // The horizontal run is 6.95 × cos 15° ≈ 6.72, so each ramp centre sits at 4.5 +
                // 3.36 - 0.3 ≈ 7.56 from the middle, just overlapping the dais edge.
                ModelLib.Prim(PrimitiveType.Cube, room, new Vector3(0f, 0.7f, -(4.5f + run * 0.5f - 0.3f)), new Vector3(4f, 0.4f, rampLen), floorMat, Quaternion.Euler(-15f, 0f, 0f), true);
                ModelLib.Prim(PrimitiveType.Cube, room, new Vector3(0f, 0.7f, 4.5f + run * 0.5f - 0.3f), new Vector3(4f, 0.4f, rampLen), floorMat, Quaternion.Euler(15f, 0f, 0f), true);
                // Raised rooms return here, so they never get cover slabs.
                return;
            }

            // ---- Cover slabs ------------------------------------------------
            if (r.type == RoomType.Combat && Random.value < 0.6f)
            {
                for (int i = 0; i < 3; i++)
                    ModelLib.Prim(PrimitiveType.Cube, room, new Vector3(Random.Range(-7f, 7f), 0.6f, Random.Range(-7f, 7f)), new Vector3(2.4f, 1.2f, 1.1f), boneMat, Quaternion.Euler(0f, Random.Range(0, 180), 0f), true);
            }
        }

        // ------------------------------------------------------------------
        protected override void BuildGameplay()
        {
            PlayerState state = Game.State;
            // Enemy level climbs by one per floor and, on deep floors, by one more per verse. For
            // example, player level 5 on floor 5 gives 5 + 4 + 2 = 11.
            int lvl = Mathf.Max(1, state.level) + Floor - 1 + (Deep ? Floor - 3 : 0);
            // The entry flag and its event fire only on the first visit to floor 1.
            if (Floor == 1 && !state.Flag("ossuary_entered"))
            {
                state.SetFlag("ossuary_entered", true);
                Events.RaiseFlag("ossuary_entered");
            }
            state.deepestFloor = Mathf.Max(state.deepestFloor, Floor);
            Events.RaiseLocation("ossuary_floor_" + Floor);

            int loreIndex = 0;
            foreach (Room room in gen.Rooms.Values)
            {
                // On a raised room the dais top is 1.8 high, so chests, lore stones and orbs are
                // placed on it rather than inside it.
                Vector3 top = CellCenter(room.cell) + Vector3.up * (room.raised ? 1.8f : 0f);
                switch (room.type)
                {
                    case RoomType.Start:
                        Gateway(CellCenter(room.cell) + new Vector3(0f, 0f, -10.92f), Floor == 1 ? "Leave the Ossuary (to the Shallows)" : "Climb back to the surface", "shallows", "ossuary_gate", null, null);
                        if (Floor == 1)
                            LoreStone(CellCenter(room.cell) + new Vector3(6f, 0f, 4f), "lore_ossuary");
                        break;
                    case RoomType.Combat:
                    case RoomType.Hall:
                        CombatRoom(room, lvl, 1f);
                        break;
                    case RoomType.Treasure:
                        // The chest id includes floor, cell and the run counter, so each run's
                        // chests are new ids rather than the ones opened before.
                        Chest(top + new Vector3(0f, 0f, 3f), 180f, string.Format("f{0}_{1}_{2}_{3}", Floor, room.cell.x, room.cell.y, state.Counter("ossuary_runs")), lvl, Deep ? 2 : 0, null);
                        if (Random.value < 0.6f)
                            CombatRoom(room, lvl, 0.6f);
                        break;
                    case RoomType.Secret:
                        // Secret rooms always give a chest one level higher with the highest tier
                        // used here, plus an orb, and never an encounter.
                        Chest(top, 180f, string.Format("secret_f{0}_{1}_{2}_{3}", Floor, room.cell.x, room.cell.y, state.Counter("ossuary_runs")), lvl + 1, 2, null);
                        LootPickup.SpawnOrb(top + Vector3.up, "vigor", 30);
                        break;
                    case RoomType.Lore:
                        string[] lore = { "lore_choir_1", "lore_choir_2", "lore_choir_3", "lore_unsung" };
                        // The lore text rotates through four entries, offset by floor. On floor 2
                        // the first lore room shows "lore_choir_2" and the second "lore_choir_3".
                        LoreStone(top + new Vector3(0f, 0f, 2f), lore[(Floor - 1 + loreIndex++) % lore.Length]);
                        CombatRoom(room, lvl, 0.5f);
                        break;
                    case RoomType.Shrine:
                        Shrine(CellCenter(room.cell) + new Vector3(0f, 0f, 4f), "f" + Floor);
                        break;
                    case RoomType.HymnLock:
                        HymnPuzzle(room, lvl);
                        break;
                    case RoomType.Exit:
                        Vector3 exitPos = CellCenter(room.cell);
                        // The label is just "Descend" only on floor 3. The entry "floor" + (Floor
                        // + 1) is parsed back by BuildGeometry when the next floor loads.
                        Gateway(exitPos, Floor < 3 || Deep ? "Descend deeper into the Choir" : "Descend", "ossuary", "floor" + (Floor + 1), null, null);
                        PointLight(exitPos + Vector3.up * 2f, new Color(0.7f, 0.5f, 1f), 12f, 3f, null, false);
                        CombatRoom(room, lvl + 1, 1.2f);
                        break;
                    case RoomType.Boss:
                        BossArena(room, lvl);
                        break;
                }
            }

            // ---- Deep Choir champion every third verse ----------------------
            if (Deep && Floor % 3 == 0)
            {
                Room last = gen.Rooms[gen.CriticalPath[gen.CriticalPath.Count - 1]];
                EnemyBase champion = EnemyFactory.Spawn("templar", CellCenter(last.cell) + Vector3.up, lvl + 3, Root, null);
                if (champion)
                {
                    // The champion's health is reset to three times its own maximum under a new
                    // name.
                    champion.Health.Init(champion.Health.maxHealth * 3f, Team.Enemy, "Choir Champion");
                    champion.transform.localScale *= 1.25f;
                }
            }
            // The count of unreachable rooms is only logged here; the return value is not used.
            VerifyNavigation();
        }

        void CombatRoom(Room r, int lvl, float scale = 1f)
        {
            Vector3 center = CellCenter(r.cell);
            // The base count is 3 + Floor, plus one for combat rooms and minus one for halls, then
            // scaled. A combat room on floor 1 gives 5, so 4 hushlings. A hall on floor 2 gives 4,
            // so 2 hushlings.
            int count = Mathf.RoundToInt((3 + Floor + (r.type == RoomType.Hall ? -1 : 1)) * scale);
            var waves = new List<(string, int)>();
            waves.Add(("hushling", Mathf.Max(1, count - (Floor >= 2 ? 2 : 1))));
            // From floor 2 on a bell wraith is always added; on floor 1 it is added 60% of the
            // time.
            if (Random.value < 0.6f || Floor >= 2)
                waves.Add(("bellwraith", Floor >= 3 ? 2 : 1));
            if (Floor >= 2 && Random.value < 0.4f)
                waves.Add(("templar", 1));

            Encounter encounter = new GameObject("Encounter").AddComponent<Encounter>();
            encounter.transform.SetParent(Root, false);
            // Doorway barriers sit about 13.5 units from their room's centre, while barriers of
            // other rooms are at least about 29 away. The 15.6 radius therefore picks exactly this
            // room's own doorways, shared ones included. This relies on BuildGeometry having
            // filled the list first.
            List<GameObject> myBarriers = barriers.Where(b => b && Vector3.Distance(b.transform.position, center) < 15.6f).ToList();
            // The closure passed to Setup switches this room's barriers off again, and OnStart
            // switches them on, so the doorways are sealed only while the encounter runs.
            encounter.Setup(string.Format("room_{0}", r.cell), center, 9f, waves.ToArray(), lvl, () =>
            {
                foreach (GameObject b in myBarriers)
                    if (b) b.SetActive(false);
            });
            encounter.OnStart = () =>
            {
                foreach (GameObject b in myBarriers)
                    if (b) b.SetActive(true);
            };
        }

        void HymnPuzzle(Room r, int lvl)
        {
            Vector3 center = CellCenter(r.cell);
            // Sorting by random keys shuffles the three bell indices into the hidden order the
            // player must ring.
            List<int> order = new List<int> { 0, 1, 2 }.OrderBy(_ => Random.value).ToList();
            float[] pitches = { 0.75f, 1f, 1.33f };
            string[] names = { "low", "middle", "high" };
            var bells = new List<HymnBell>();
            // This counter lives in the closure shared by all three bells, so each correct ring
            // moves the same count forward.
            int progress = 0;
            Transform room = Root.Find(string.Format("Room_{0}_{1}_{2}", r.cell.x, r.cell.y, r.type));

            for (int i = 0; i < 3; i++)
            {
                // Bells stand at x = -7, 0 and 7. The bell's index also selects its pitch, so
                // index 0 is always the low bell.
                HymnBell bell = HymnBell.Create(room, new Vector3((i - 1) * 7, 0f, 6f), i, "lock", pitches[i]);
                bells.Add(bell);
                bell.OnRung = rung =>
                {
                    if (rung.index == order[progress])
                    {
                        progress++;
                        if (progress >= 3)
                        {
                            // The gate is looked up under this room. It opens only if this room is
                            // the one recorded as owning the locked door.
                            if (hymnGates.TryGetValue(r, out GameObject gate) && gate)
                                Object.Destroy(gate);
                            AudioManager.Play("door", center, 1f, 1f);
                            AudioManager.Play("quest", center, 0.6f, 1f);
                            Events.RaiseToast("The hymn-lock opens.");
                            Game.State.AddCounter("hymnlocks", 1);
                            Events.RaiseFlag("hymnlock_solved");
                        }
                    }
                    else
                    {
                        // A wrong bell sends progress back to zero, clears every bell's rung state
                        // and spawns two alerted hushlings within 6 units of the centre.
                        progress = 0;
                        foreach (HymnBell b in bells)
                            b.rung = false;
                        Events.RaiseToast("Discord. The choir stirs...");
                        for (int n = 0; n < 2; n++)
                            EnemyFactory.Spawn("hushling", center + new Vector3(Random.Range(-6, 6), 0.4f, Random.Range(-6, 6)), lvl, Root, null)?.Alert();
                    }
                };
            }

            // ---- Hymn score lectern -----------------------------------------
            GameObject lectern = ModelLib.Prim(PrimitiveType.Cube, room, new Vector3(0f, 0.6f, -3f), new Vector3(1.2f, 1.2f, 0.8f), boneMat, null, true);
            // For example, order [2, 0, 1] reads "high, then low, then middle". The bark then
            // capitalises only its first letter.
            string orderText = string.Join(", then ", order.Select(o => names[o]).ToArray());
            Interactable.Add(lectern, "Read the hymn score", p =>
            {
                UIRoot.I.ShowLore(new LoreDef
                {
                    title = "A Hymn Score",
                    text = "Three bells, three voices. The score is marked in faded gold:\n\n<b>" + orderText.ToUpper() + "</b>.\n\n(Ring the bells by shooting or striking them, in order. A wrong note resets the hymn and wakes the choir.)"
                });
                Events.RaiseBark("Vesper", string.Format("{0}{1}. Low is the big one, high is the little one. I'd hum it for you, but I'm a gun.", char.ToUpper(orderText[0]), orderText.Substring(1)));
            }, 3f, false);
            // The puzzle room also gets a reduced encounter, so its doorways are sealed while that
            // fight runs.
            CombatRoom(r, lvl, 0.7f);
        }

        void BossArena(Room r, int lvl)
        {
            Vector3 center = CellCenter(r.cell);
            Transform room = Root.Find(string.Format("Room_{0}_{1}_{2}", r.cell.x, r.cell.y, r.type));

            // ---- Organ-pipe arc ---------------------------------------------
            for (int i = 0; i < 11; i++)
            {
                // Eleven pipes span -75° to 75° in 15° steps, on a circle of radius 11.
                float yaw = (i / 10f - 0.5f) * 150f;
                Vector3 p = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * 11f;
                // The middle term peaks at i = 5, so the centre pipe is about 10 + 0.65 + 6 ≈ 16.6
                // tall and the end pipes are 10. The scale uses half the height because the
                // cylinder primitive's height is twice its y scale.
                float height = 10f + Mathf.Sin(i * 1.3f) * 3f + (5 - Mathf.Abs(i - 5)) * 1.2f;
                // Pipes 1, 4, 7 and 10 are gold.
                ModelLib.Prim(PrimitiveType.Cylinder, room, p + Vector3.up * height * 0.5f, new Vector3(1.1f, height * 0.5f, 1.1f), i % 3 == 1 ? goldMat : boneMat, null, true);
            }

            // The boss and its three bells appear while the boss flag is unset, and on every deep
            // floor regardless of the flag. Otherwise a lore stone takes the boss's place.
            if (!Game.State.Flag("boss_ossuary_cantor") || Deep)
            {
                EnemyFactory.Spawn("ossuary_cantor", center + new Vector3(0f, 0.3f, 6f), lvl + 1, Root, "boss");
                HymnBell.Create(room, new Vector3(-9f, 0f, -4f), 0, "boss", 0.8f);
                HymnBell.Create(room, new Vector3(9f, 0f, -4f), 1, "boss", 1f);
                HymnBell.Create(room, new Vector3(0f, 0f, -10f), 2, "boss", 1.26f);
                Events.RaiseBark("Vesper", "Big room. Bigger silence. Whatever's in here has been waiting for a voice like yours.");
            }
            else
            {
                LoreStone(center + new Vector3(0f, 0f, 4f), "lore_after_cantor");
            }

            // Both exits from the arena check the boss flag when used and show the refusal text
            // while it is still unset.
            Gateway(center + new Vector3(-5f, 0f, -9f), "Return to the surface", "shallows", "ossuary_gate", () => Game.State.Flag("boss_ossuary_cantor"), "The Cantor's song still holds the doors.");
            Gateway(center + new Vector3(5f, 0f, -9f), "Descend into the Deep Choir (endless)", "ossuary", "floor4", () => Game.State.Flag("boss_ossuary_cantor"), "The Cantor's song still holds the doors.");
        }

        public int VerifyNavigation()
        {
            int unreachable = 0;
            Vector3 start = CellCenter(gen.CriticalPath[0]);
            var path = new NavMeshPath();
            foreach (Room room in gen.Rooms.Values)
            {
                // Secret rooms are skipped because they are reached through breakable walls.
                if (room.type == RoomType.Secret) continue;
                Vector3 target = CellCenter(room.cell) + Vector3.up * (room.raised ? 1.8f : 0f);
                // The start point is snapped to the navmesh within 6 units and each target within
                // 8; the raised offset puts the target on top of the dais.
                bool startOk = NavMesh.SamplePosition(start, out NavMeshHit startHit, 6f, NavMesh.AllAreas);
                bool targetOk = NavMesh.SamplePosition(target, out NavMeshHit targetHit, 8f, NavMesh.AllAreas);
                // A room counts as unreachable if either sample fails, no path is found, or the
                // path is only partial.
                if (!(startOk & targetOk && NavMesh.CalculatePath(startHit.position, targetHit.position, NavMesh.AllAreas, path)) || path.status != NavMeshPathStatus.PathComplete)
                {
                    unreachable++;
                    Vector3 end = path.corners.Length == 0 ? Vector3.zero : path.corners[path.corners.Length - 1];
                    Debug.LogWarning(string.Format("[Ossuary] room {0} ({1}) unreachable: sampleStart={2} {3} sampleTarget={4} {5} status={6} end={7} doors=[{8}]",
                        room.cell, room.type, startOk, startHit.position, targetOk, targetHit.position, path.status, end, string.Join(",", room.doors)));
                }
            }
            if (unreachable == 0)
                Debug.Log(string.Format("[Ossuary] floor {0}: {1} rooms, all reachable", Floor, gen.Rooms.Count));
            // Returns how many non-secret rooms could not be reached; zero also logs a summary
            // line.
            return unreachable;
        }
    }
}
