/*
 * Builds a game zone under a given root transform. Create picks a concrete region by id, then
 * Build runs a fixed pipeline: geometry, a pre-bake hook, a runtime NavMesh bake over colliders
 * under Root, a post-bake hook, and then either gameplay or menu dressing. Subclasses fill the
 * hooks with the protected helpers, which parent new objects to Root when no parent is given and
 * record named spawn points and markers. The gameplay helpers attach interactables whose callbacks
 * read and write the shared Game.State, so persistent progress such as opened chests and heard
 * lore shapes what later builds create.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace Talsaro
{
    /// <summary>Base for a hand-built zone.  Subclasses describe their geometry, props and enemies;
    /// the base class handles NavMesh baking, prop placement, and common spawn helpers.</summary>
    public abstract class RegionBase
    {
        /// <summary>
        /// Assigned at the start of Build; every helper falls back to it as parent, so helpers
        /// belong inside Build's hooks, after it is set.
        /// </summary>
        public Transform Root { get; protected set; }
        public Atmosphere Atmosphere = new Atmosphere();
        public string Entry;                     // set by Create()
        /// <summary>
        /// Entry id mapped to position and yaw, written by AddSpawn and Shrine and read by
        /// SpawnPoint; writing an existing id replaces it.
        /// </summary>
        protected readonly Dictionary<string, (Vector3 pos, float yaw)> spawns = new Dictionary<string, (Vector3, float)>();
        /// <summary>
        /// Named world positions for other code to look up; Npc stores each NPC here under "npc:"
        /// plus its id.
        /// </summary>
        public readonly Dictionary<string, Vector3> Markers = new Dictionary<string, Vector3>();

        /// <summary>
        /// Handle returned when the baked data is added; the next Build removes all NavMesh data
        /// globally rather than through this handle.
        /// </summary>
        private NavMeshDataInstance navInstance;
        /// <summary>
        /// Mirrors Build's withGameplay flag so subclass hooks can skip enemies in the menu scene.
        /// </summary>
        protected bool spawnEnemies;

        public virtual string DisplayName => "";
        public virtual string Subtitle => "";
        public virtual string CalmMusic => "explore";
        public virtual string Ambience => "shore";
        public virtual bool SavePosition => true;
        public virtual string ReturnRegion => "vigil";
        public virtual string RespawnEntry => "default";
        public virtual Vector3 MenuCameraFocus => Vector3.zero;

        /// <summary>
        /// Only "vigil" and "ossuary" are matched; any other id, including an unknown or null one,
        /// yields a ShallowsRegion.
        /// </summary>
        public static RegionBase Create(string id, string entry)
        {
            RegionBase r;
            switch (id)
            {
                case "vigil":   r = new VigilRegion(); break;
                case "ossuary": r = new OssuaryRegion(); break;
                default:        r = new ShallowsRegion(); break;
            }
            r.Entry = entry;
            return r;
        }

        public void Build(Transform root, bool withGameplay)
        {
            Root = root; spawnEnemies = withGameplay;
            // Clears every NavMesh in the scene, including a previous region's, so agents path
            // only on the mesh baked below.
            NavMesh.RemoveAllNavMeshData();
            BuildGeometry();
            // PreBake runs before the bake, so colliders it adds on the collected layers become
            // walkable; anything added in PostBake or later is not part of the NavMesh.
            PreBake();
            BakeNavMesh();
            PostBake();
            if (withGameplay) BuildGameplay(); else BuildMenuDressing();
        }

        protected abstract void BuildGeometry();
        protected virtual void PreBake() { }
        protected virtual void PostBake() { }
        protected virtual void BuildGameplay() { }
        protected virtual void BuildMenuDressing() { }

        // ----------------------------------------------------------------- spawns

        public virtual Vector3 SpawnPoint(string entry, out float yaw)
        {
            // An unknown entry falls back to the "default" spawn. For example, SpawnPoint("gate")
            // with only "default" registered returns default's position and yaw.
            if (spawns.TryGetValue(entry, out var s) || spawns.TryGetValue("default", out s)) { yaw = s.yaw; return s.pos; }
            // With neither key present, the player is placed two units above the origin, facing
            // yaw 0.
            yaw = 0; return Vector3.up * 2f;
        }

        protected void AddSpawn(string id, Vector3 pos, float yaw) { spawns[id] = (pos, yaw); }

        protected void BakeNavMesh()
        {
            var sources = new List<NavMeshBuildSource>();
            var markups = new List<NavMeshBuildMarkup>();
            // Gathers physics colliders under Root on the world layers; a mask of 0 would collect
            // nothing, so it falls back to 1, the Default layer. Sources are tagged with area 0.
            NavMeshBuilder.CollectSources(Root, CameraRig.WorldMask == 0 ? 1 : CameraRig.WorldMask,
                                          NavMeshCollectGeometry.PhysicsColliders, 0, markups, sources);
            // Starts from agent type 0's settings and overrides its size, slope and step height
            // for this bake only.
            var settings = NavMesh.GetSettingsByID(0);
            settings.agentRadius = 0.45f; settings.agentHeight = 1.8f; settings.agentSlope = 48f; settings.agentClimb = 0.5f;
            // Only geometry within 400 units horizontally and 100 vertically of the origin is
            // baked.
            var bounds = new Bounds(Vector3.zero, new Vector3(800, 200, 800));
            var data = NavMeshBuilder.BuildNavMeshData(settings, sources, bounds, Vector3.zero, Quaternion.identity);
            // If the build yields no data, nothing is added and agents have no NavMesh in this
            // region.
            if (data != null) navInstance = NavMesh.AddNavMeshData(data);
        }

        // ----------------------------------------------------------------- builders

        /// <summary>Place a prop from the library with auto-fitted height and mesh colliders.</summary>
        protected GameObject Place(string model, Vector3 pos, float yaw, float height, Transform parent = null, bool collider = true, float scaleJitter = 0f)
        {
            var go = new GameObject(model);
            go.transform.SetParent(parent ? parent : Root, false);
            go.transform.position = pos; go.transform.rotation = Quaternion.Euler(0, yaw, 0);
            // The height is scaled by a uniform random factor. With height 2 and scaleJitter 0.1,
            // h falls between 1.8 and 2.2; with jitter 0, it is exactly height.
            var h = height * (1f + UnityEngine.Random.Range(-scaleJitter, scaleJitter));
            var visual = ModelLib.Spawn(model, go.transform, h, true);
            // A model that fails to spawn leaves nothing behind and returns null, so callers must
            // check the result, as Chest does.
            if (visual == null) { UnityEngine.Object.Destroy(go); return null; }
            // Each child mesh gets a MeshCollider using that same mesh; these colliders are what
            // BakeNavMesh collects.
            if (collider) foreach (var mf in visual.GetComponentsInChildren<MeshFilter>()) mf.gameObject.AddComponent<MeshCollider>().sharedMesh = mf.sharedMesh;
            return go;
        }

        /// <summary>
        /// Builds a square grid with res cells per side and (res+1)² vertices, centred on the
        /// origin and spanning size units. Height and colour come from the callbacks per vertex.
        /// </summary>
        protected static Mesh Heightfield(int res, float size, Func<float, float, float> height, Func<float, float, float, Color> paint)
        {
            var verts = new Vector3[(res + 1) * (res + 1)];
            var cols = new Color[verts.Length];
            var uvs = new Vector2[verts.Length];
            for (int z = 0, i = 0; z <= res; z++)
                for (int x = 0; x <= res; x++, i++)
                {
                    // Maps the grid index to a centred coordinate. For res 4 and size 100, x = 0
                    // gives -50, x = 4 gives 50, and the step is 25.
                    float fx = ((float)x / res - 0.5f) * size;
                    float fz = ((float)z / res - 0.5f) * size;
                    float fy = height(fx, fz);
                    verts[i] = new Vector3(fx, fy, fz);
                    cols[i] = paint(fx, fy, fz);
                    // UVs follow world x and z scaled by 0.1, so a texture repeats every 10 units
                    // regardless of res.
                    uvs[i] = new Vector2(fx, fz) * 0.1f;
                }
            // Each cell contributes two triangles, six indices in all.
            var tris = new int[res * res * 6];
            for (int z = 0, t = 0; z < res; z++)
                for (int x = 0; x < res; x++)
                {
                    // i is the cell's corner at (x, z); i + res + 1 is the vertex one row up in z,
                    // and i + res + 2 is diagonally across. Both triangles wind clockwise seen
                    // from above, so they face up.
                    int i = z * (res + 1) + x;
                    tris[t++] = i; tris[t++] = i + res + 1; tris[t++] = i + 1;
                    tris[t++] = i + 1; tris[t++] = i + res + 1; tris[t++] = i + res + 2;
                }
            // A 32-bit index buffer allows more than 65535 vertices; for example, res 256 gives
            // 66049.
            var m = new Mesh { indexFormat = IndexFormat.UInt32, vertices = verts, colors = cols, uv = uvs, triangles = tris };
            // Normals are averaged over shared vertices, so the terrain shades smoothly across
            // cells.
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// The same mesh instance feeds both the renderer and the collider, so physics and NavMesh
        /// baking match what is drawn.
        /// </summary>
        protected GameObject MeshObject(string name, Mesh mesh, Material mat, bool collider = true, Transform parent = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent ? parent : Root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            if (collider) go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }

        protected Light PointLight(Vector3 pos, Color c, float range, float intensity, Transform parent = null, bool shadows = false)
        {
            var go = new GameObject("Light");
            go.transform.SetParent(parent ? parent : Root, false);
            go.transform.position = pos;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point; l.color = c; l.range = range; l.intensity = intensity;
            // Shadows are only cast when requested and the quality preset is High or higher.
            l.shadows = shadows && GameSettings.Current.preset >= (int)GfxPreset.High ? LightShadows.Soft : LightShadows.None;
            return l;
        }

        // ----------------------------------------------------------------- gameplay helpers

        protected GameObject Gateway(Vector3 pos, string label, string toRegion, string toEntry, Func<bool> canUse = null, string lockedText = null)
        {
            var go = new GameObject("Gate_" + toRegion);
            go.transform.SetParent(Root, false);
            go.transform.position = pos;
            var sigil = ModelLib.Prim(PrimitiveType.Quad, go.transform, Vector3.up * 1.6f, Vector3.one * 3.2f,
                                      Mats.Glow(new Color(0.4f, 0.8f, 1f), 1.6f, "sigil"), null, false);
            sigil.AddComponent<Billboard>().yOnly = true;
            PointLight(pos + Vector3.up * 1.6f, new Color(0.4f, 0.8f, 1f), 7f, 2.5f, go.transform);
            // canUse is checked when the player interacts, not at build time, so a gate can unlock
            // later. A null check always allows travel, and a null lockedText shows a default
            // message.
            Interactable.Add(go, label, _ =>
            {
                if (canUse != null && !canUse()) { Events.RaiseToast(lockedText ?? "The way is sealed."); return; }
                Game.I.Travel(toRegion, toEntry);
            }, 3.2f, false);
            return go;
        }

        protected GameObject Shrine(Vector3 pos, string id)
        {
            var go = new GameObject("Shrine_" + id);
            go.transform.SetParent(Root, false);
            go.transform.position = pos;
            var m = Mats.Lit(new Color(0.85f, 0.82f, 0.72f), smooth: 0.5f, tex: "bone", normal: "bone_n");
            ModelLib.Prim(PrimitiveType.Cylinder, go.transform, new Vector3(0, 0.15f, 0), new Vector3(2.2f, 0.15f, 2.2f), m, null, true);
            ModelLib.Prim(PrimitiveType.Cube, go.transform, new Vector3(0, 1.3f, 0), new Vector3(0.45f, 2.3f, 0.45f), m, Quaternion.Euler(0, 45, 0), true);
            var orb = ModelLib.Prim(PrimitiveType.Quad, go.transform, new Vector3(0, 2.8f, 0), Vector3.one * 1.1f,
                                    Mats.Glow(new Color(0.5f, 0.9f, 1f), 2.5f, "star"), null, false);
            orb.AddComponent<Billboard>();
            PointLight(pos + Vector3.up * 2.8f, new Color(0.5f, 0.85f, 1f), 9f, 2.2f, go.transform);
            // Registers a respawn point 2.5 units toward -z and 0.4 up from the shrine, under
            // "shrine_" plus the id, for SpawnPoint to resolve.
            spawns["shrine_" + id] = (pos + new Vector3(0, 0.4f, -2.5f), 0);
            Interactable.Add(go, "Rest at the Waystone", p =>
            {
                // Ammo is only raised to a floor. For example, 40 notes becomes 60, while 80 stays
                // 80.
                p.Health.Heal(9999); p.Combat.RefillAll();
                Game.State.SetAmmo("notes", Mathf.Max(Game.State.Ammo("notes"), 60));
                Game.State.SetAmmo("shells", Mathf.Max(Game.State.Ammo("shells"), 16));
                // The flag key uses whatever Game.Region holds when the player rests.
                Game.State.SetFlag("shrine_" + Game.Region + "_" + id, true);
                // Saving comes after the heal, refill and flag, so the save includes them.
                Game.I.SaveGame(announce: true);
                VFX.Burst(pos + Vector3.up * 2.8f, new Color(0.5f, 0.9f, 1f), 2f, 30);
                AudioManager.Play("levelup", pos, 0.5f, 1.2f);
            }, 3f, false);
            return go;
        }

        protected GameObject Chest(Vector3 pos, float yaw, string id, int level, int boost = 0, string guaranteedItem = null)
        {
            // The key combines Game.Region at build time with the chest id, so ids need only be
            // unique within a region.
            string key = Game.Region + ":" + id;
            // An already opened chest is rebuilt as a bare prop with no light or interaction; a
            // null Game.State counts as unopened.
            if (Game.State != null && Game.State.openedChests.Contains(key))
                return Place("reliquary", pos, yaw, 0.9f);  // opened
            var go = Place("reliquary", pos, yaw, 0.9f);
            if (go == null)
            {
                // fallback chest
                go = new GameObject("Chest_" + id);
                go.transform.SetParent(Root, false);
                go.transform.position = pos; go.transform.rotation = Quaternion.Euler(0, yaw, 0);
                ModelLib.Prim(PrimitiveType.Cube, go.transform, Vector3.up * 0.4f, new Vector3(1.1f, 0.7f, 0.7f), Mats.Lit(new Color(0.3f, 0.15f, 0.08f), 0f, 0.4f), null, true);
                ModelLib.Prim(PrimitiveType.Cube, go.transform, Vector3.up * 0.82f, new Vector3(1.15f, 0.2f, 0.75f), Mats.Lit(new Color(0.9f, 0.7f, 0.3f), 1f, 0.6f), null, false);
            }
            // The light is kept in a variable so the open callback can remove it as the visible
            // sign that the chest is spent.
            var glowLight = PointLight(pos + Vector3.up * 1.2f, new Color(1f, 0.75f, 0.4f), 4f, 1.5f, go.transform);
            Interactable.Add(go, "Open Reliquary", _ =>
            {
                // The key is recorded before rewards spawn; from the next Build onward, the chest
                // appears opened.
                Game.State.openedChests.Add(key);
                AudioManager.Play("open", pos);
                VFX.Burst(pos + Vector3.up, new Color(1f, 0.8f, 0.4f), 1.5f, 40);
                // Integer Random.Range excludes its upper bound, so scrip is 20 to 44 times level;
                // at level 3, that is 60 to 132.
                LootPickup.SpawnScrip(pos + Vector3.up, UnityEngine.Random.Range(20, 45) * level);
                if (!string.IsNullOrEmpty(guaranteedItem))
                {
                    Defs.Items.TryGetValue(guaranteedItem, out var gd);
                    // A defined non-stacking item (stack at most 1) is rolled as an instance at
                    // the chest's level with its own rarity. Stackable or undefined ids go through
                    // AddItemPreview.
                    var inst = gd != null && gd.stack <= 1 ? Loot.MakeInstance(guaranteedItem, gd.RarityEnum, level)
                                                           : Game.State.AddItemPreview(guaranteedItem, 1);
                    LootPickup.SpawnItem(pos + Vector3.up, inst);
                }
                // Every opening also rolls one piece of equipment, with 1 + boost passed as the
                // second argument.
                LootPickup.SpawnItem(pos + Vector3.up, Loot.RollEquipment(level, 1 + boost));
                LootPickup.SpawnOrb(pos + Vector3.up, "shells", 0);
                UnityEngine.Object.Destroy(glowLight.gameObject);
            }, 2.6f, true);
            return go;
        }

        protected void LoreStone(Vector3 pos, string loreId)
        {
            // An unknown lore id places nothing at all.
            if (!Defs.Lore.ContainsKey(loreId)) return;
            var go = new GameObject("Echo_" + loreId);
            go.transform.SetParent(Root, false);
            go.transform.position = pos;
            // Read state is fixed at build time: read stones glow dimmer and emit no motes until
            // the region is rebuilt.
            bool read = Game.State != null && Game.State.lore.Contains(loreId);
            var c = read ? new Color(0.5f, 0.5f, 0.6f) : new Color(0.75f, 0.9f, 1f);
            ModelLib.Prim(PrimitiveType.Cube, go.transform, Vector3.up * 0.5f, new Vector3(0.35f, 1f, 0.35f),
                          Mats.Emissive(new Color(0.1f, 0.12f, 0.18f), c, read ? 0.3f : 1.5f, 0.2f, 0.9f),
                          Quaternion.Euler(0, 45, 12), true);
            if (!read) VFX.Motes(pos + Vector3.up, c, 0.6f, 6, 0.5f);
            Interactable.Add(go, "Listen to the Echo Stone", _ =>
            {
                var s = Game.State;
                // Only the first listen records the lore, bumps the counter, and raises the toast
                // and flag; later listens just reopen the text.
                if (!s.lore.Contains(loreId)) { s.lore.Add(loreId); s.AddCounter("lore_heard", 1); Events.RaiseToast("Lore discovered: " + Defs.Lore[loreId].title); Events.RaiseFlag("lore:" + loreId); }
                UIRoot.I.ShowLore(Defs.Lore[loreId]);
                AudioManager.Play("hymnlock", pos, 0.6f, 1.5f);
            }, 2.4f, false);
        }

        protected void Npc(string id, string displayName, string model, Vector3 pos, float yaw, string dialogue, float height = 1.85f, string idleAnim = "idle")
        {
            var go = new GameObject("NPC_" + id);
            go.transform.SetParent(Root, false);
            go.transform.position = pos; go.transform.rotation = Quaternion.Euler(0, yaw, 0);
            var npc = go.AddComponent<Npc>();
            npc.Setup(id, displayName, model, height, dialogue, idleAnim);
            // The light sits above the head and 1.4 units along the facing set above, and is
            // parented to Root rather than to the NPC object.
            PointLight(pos + Vector3.up * (height + 0.9f) + go.transform.forward * 1.4f, new Color(1f, 0.82f, 0.62f), 6.5f, 1.6f);
            // Records the NPC's spawn position, not where it later moves.
            Markers["npc:" + id] = pos;
        }
    }
}
