/*
 * Holds the persisted player settings and the controller that boots and runs the game.
 * GameSettings keeps one static Current instance, read from PlayerPrefs as JSON by Load and
 * written back by Save, and Apply pushes its values into input, audio, screen mode and the render
 * pipeline. Game creates itself after the first scene loads and starts its subsystems in a fixed
 * order in Awake. It then drives the main menu, pause, saving and loading, region travel, and
 * player spawn, death and respawn. Its static state (State, Player, CurrentRegion, InMenu, Paused)
 * is public, and InputBlocked combines several of these flags.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Talsaro
{
    /// <summary>
    /// Serializable so JsonUtility can round-trip the public fields in Load and Save.
    /// </summary>
    [System.Serializable]
    public class GameSettings
    {
        /// <summary>
        /// Load replaces this instance outright, so callers should read Current each time instead
        /// of caching it.
        /// </summary>
        public static GameSettings Current { get; private set; } = new GameSettings();

        public int preset = 1;                 // 0 Low, 1 Medium, 2 High, 3 Ultra
        /// <summary>
        /// -1 asks Apply to pick a resolution; Apply writes the chosen index back here, so after a
        /// Save the choice stays fixed.
        /// </summary>
        public int resIndex = -1;
        public bool fullscreen = true;
        public bool vsync = true;
        /// <summary>
        /// Used only when vsync is off; with vsync on, Apply sets the frame rate target to -1.
        /// </summary>
        public int fpsCap = 60;
        public float renderScale = -1f;         // -1 = preset
        public float fov = 70f;
        public float sensitivity = 1f;
        public float padSensitivity = 1f;
        public bool invertY;
        public float master = 0.85f;
        public float music = 0.6f;
        public float sfx = 0.9f;
        public float voice = 1f;
        public float uiScale = 1f;
        public float subtitleSize = 1f;
        public float screenShake = 1f;
        public bool toggleAim;
        public bool reduceFlashes;
        public bool highContrastReticle;
        public bool aimAssist = true;
        public bool damageNumbers = true;
        public bool showHints = true;
        /// <summary>
        /// Both difficulty multipliers treat any value other than 0, 2 or 3 as 1x.
        /// </summary>
        public int difficulty = 1;
        /// <summary>
        /// Filled from InputMap.Serialize in Save and handed to InputMap.Deserialize in Load.
        /// </summary>
        public string bindings = "";

        /// <summary>
        /// For example, difficulty 3 makes incoming damage 1.8x, and difficulty 0 makes it 0.55x.
        /// </summary>
        public static float DifficultyDamageTaken => Current.difficulty switch
        {
            0 => 0.55f,
            2 => 1.35f,
            3 => 1.8f,
            _ => 1f
        };
        public static float DifficultyEnemyHealth => Current.difficulty switch
        {
            0 => 0.8f,
            2 => 1.25f,
            3 => 1.6f,
            _ => 1f
        };

        /// <summary>
        /// Kept in ascending order, because the auto-pick in Apply keeps the last entry that fits
        /// the monitor.
        /// </summary>
        public static readonly Vector2Int[] Resolutions =
        {
            new Vector2Int(1280, 720), new Vector2Int(1600, 900), new Vector2Int(1920, 1080), new Vector2Int(2560, 1440)
        };

        public static void Load()
        {
            // With no stored JSON, Current keeps its existing value. Unreadable JSON falls back to
            // defaults instead of throwing.
            string json = PlayerPrefs.GetString("talsaro.settings", "");
            if (!string.IsNullOrEmpty(json)) { try { Current = JsonUtility.FromJson<GameSettings>(json) ?? new GameSettings(); } catch { Current = new GameSettings(); } }
            // Runs even when nothing was stored, so InputMap always receives Current.bindings (an
            // empty string by default).
            InputMap.Deserialize(Current.bindings);
        }
        public static void Save()
        {
            // The bindings are copied in before serializing, so key changes made since Load are
            // kept.
            Current.bindings = InputMap.Serialize();
            PlayerPrefs.SetString("talsaro.settings", JsonUtility.ToJson(Current));
            PlayerPrefs.Save();
        }
        public static void Apply()
        {
            var s = Current;
            InputMap.Sensitivity = s.sensitivity; InputMap.PadSensitivity = s.padSensitivity; InputMap.InvertY = s.invertY;
            AudioListener.volume = s.master;
            if (!Application.isEditor)
            {
                // -1 = "auto": largest mode that fits the monitor, so the very first launch
                // isn't a letterboxed 720p window on a 4K display.
                if (s.resIndex < 0)
                {
                    // Example: on a 1920x1080 monitor, 1280, 1600 and 1920 fit and 2560 does not,
                    // so resIndex ends at 2. If no mode fits, it stays 0.
                    s.resIndex = 0;
                    for (int r = 0; r < Resolutions.Length; r++)
                        if (Resolutions[r].x <= Screen.currentResolution.width && Resolutions[r].y <= Screen.currentResolution.height)
                            s.resIndex = r;
                }
                // The clamp guards against a stored index out of range; for example, 7 becomes 3,
                // which is 2560x1440.
                var res = Resolutions[Mathf.Clamp(s.resIndex, 0, Resolutions.Length - 1)];
                // An -autotest launch always gets a 1280x720 window, whatever the saved resolution
                // and fullscreen settings are.
                if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-autotest") >= 0)
                    Screen.SetResolution(1280, 720, FullScreenMode.Windowed);
                else
                    Screen.SetResolution(res.x, res.y, s.fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
            }
            QualitySettings.vSyncCount = s.vsync ? 1 : 0;
            Application.targetFrameRate = s.vsync ? -1 : s.fpsCap;
            // An out-of-range preset is clamped, so 5 acts as Ultra and -2 acts as Low.
            var preset = (GfxPreset)Mathf.Clamp(s.preset, 0, 3);
            if (UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline is UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset ra)
            {
                // Any non-positive renderScale means the preset's value is used: Medium gives
                // 0.85, while High and Ultra give 1.
                ra.renderScale = s.renderScale > 0 ? s.renderScale : preset switch
                { GfxPreset.Low => 0.67f, GfxPreset.Medium => 0.85f, _ => 1f };
                ra.shadowDistance = preset switch { GfxPreset.Low => 40f, GfxPreset.Medium => 60f, GfxPreset.High => 90f, _ => 120f };
                // High and Ultra both get four cascades. Only Ultra turns on 4x MSAA on the next
                // line.
                ra.shadowCascadeCount = preset switch { GfxPreset.Low => 1, GfxPreset.Medium => 2, _ => 4 };
                ra.msaaSampleCount = preset == GfxPreset.Ultra ? 4 : 1;
            }
            QualitySettings.lodBias = preset switch { GfxPreset.Low => 0.7f, GfxPreset.Medium => 1f, GfxPreset.High => 1.5f, _ => 2f };
            QualitySettings.shadows = preset == GfxPreset.Low ? ShadowQuality.HardOnly : ShadowQuality.All;
            Rendering.ApplyPreset(preset);
        }
        /// <summary>
        /// Unlike Apply, this does not clamp the preset, so any value outside 0 to 2 gets the 1.25
        /// default arm. ParticleDensity gives 1 for those values.
        /// </summary>
        public static float DecorDensity => (GfxPreset)Current.preset switch
        { GfxPreset.Low => 0.45f, GfxPreset.Medium => 0.75f, GfxPreset.High => 1f, _ => 1.25f };
        public static float ParticleDensity => (GfxPreset)Current.preset switch
        { GfxPreset.Low => 0.4f, GfxPreset.Medium => 0.7f, _ => 1f };
    }

    /// Entry point & central game controller. One instance persists across regions.
    public class Game : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. Boot checks it to avoid creating a second controller.
        /// </summary>
        public static Game I { get; private set; }
        public static PlayerState State { get; private set; }
        public static PlayerController Player { get; private set; }
        public static RegionBase CurrentRegion { get; private set; }
        public static string Region { get; private set; } = "";
        public static bool Paused { get; private set; }
        public static bool InMenu { get; private set; } = true;
        /// <summary>
        /// True whenever a menu, pause or modal is up, or while no player exists, such as during
        /// the main-menu backdrop.
        /// </summary>
        public static bool InputBlocked => Paused || InMenu || UIRoot.ModalOpen || Player == null;
        public static bool AutoTest { get; private set; }
        /// <summary>
        /// The save slot used by quick save, autosave and quick load. NewGame and LoadGame set it.
        /// </summary>
        public static int Slot = 0;

        /// <summary>
        /// Parent of every object the current region builds; LoadRegionInternal destroys it on each
        /// region change.
        /// </summary>
        Transform regionRoot;
        Camera cam;

        /// <summary>
        /// Runs after the first scene loads and makes the persistent controller object, so no scene
        /// needs to contain Game.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (I != null) return;
            var go = new GameObject("TALSARO");
            DontDestroyOnLoad(go);
            go.AddComponent<Game>();
        }

        /// <summary>
        /// The order matters: definitions and settings load before Apply uses them, and
        /// Rendering.Init runs before GameSettings.Apply, which ends in Rendering.ApplyPreset. The
        /// camera gets its settings and CameraRig before Rendering.ApplyCamera and before any
        /// region load touches CameraRig.I.
        /// </summary>
        void Awake()
        {
            I = this;
            AutoTest = System.Linq.Enumerable.Any(System.Environment.GetCommandLineArgs(), a => a == "-autotest");
            Application.runInBackground = true;
            Defs.Load();
            GameSettings.Load();
            cam = Camera.main;
            // Without a tagged main camera in the scene, one is made, along with the AudioListener
            // that AudioListener.volume in Apply acts on.
            if (cam == null)
            {
                cam = new GameObject("Main Camera").AddComponent<Camera>();
                cam.tag = "MainCamera";
                cam.gameObject.AddComponent<AudioListener>();
            }
            DontDestroyOnLoad(cam.gameObject);
            cam.nearClipPlane = 0.08f;
            cam.farClipPlane = 900f;
            cam.gameObject.AddComponent<CameraRig>();
            // Regions own their lighting; a stray scene Directional Light must not leak.
            foreach (var l in FindObjectsByType<Light>())
                if (l.type == LightType.Directional && l != Rendering.Sun) l.gameObject.SetActive(false);
            Rendering.Init(); GameSettings.Apply(); Rendering.ApplyCamera(cam);
            AudioManager.Create();
            VFX.Init();
            UIRoot.Create();
            Quests.Init();
            gameObject.AddComponent<VesperVoice>();
            Coach.Create(gameObject);
            // In autotest runs Start returns at once, so the main menu is not shown by Start in
            // those runs.
            if (AutoTest) gameObject.AddComponent<AutoTester>();
        }

        IEnumerator Start()
        {
            if (AutoTest) yield break;
            UIRoot.I.ShowLoading(true);
            // The waits give the loading overlay frames to appear before the heavy menu-region
            // build in ShowMainMenu.
            yield return null; yield return null;
            yield return new WaitForEndOfFrame();
            // The timing covers only ShowMainMenu. The second value in the log is the time since
            // launch.
            float t0 = Time.realtimeSinceStartup;
            ShowMainMenu();
            Debug.Log($"[Boot] main menu ready in {Time.realtimeSinceStartup - t0:0.0}s (since launch {Time.realtimeSinceStartup:0.0}s)");
            yield return null;
            UIRoot.I.ShowLoading(false);
        }

        public void ShowMainMenu()
        {
            // timeScale is reset because a pause may have left it at 0.
            InMenu = true; Paused = false; Time.timeScale = 1f;
            DestroyPlayer();
            // The menu backdrop is the shallows region with entry "menu" and no player; CameraRig
            // is then put in cinematic mode for the orbit in Update.
            LoadRegionInternal("shallows", "menu", withPlayer:false);
            CameraRig.I.cinematic = true;
            UIRoot.I.ShowMainMenu();
        }

        void Update()
        {
            // Given no player, the renderer receives a full-health fraction of 1.
            Rendering.Tick(Time.unscaledDeltaTime, Player ? Player.Health.Frac : 1f);
            if (InMenu)
            {
                if (CameraRig.I && CameraRig.I.cinematic && CurrentRegion != null)
                {
                    var focus = CurrentRegion.MenuCameraFocus;
                    float t = Time.unscaledTime * 0.035f;
                    // The camera orbits the focus at a radius of 26 and a height of 7±2. t grows
                    // by 0.035 rad per second, so one lap takes about 180 seconds. The Lerp and
                    // Slerp at 0.8 per second make it trail smoothly.
                    var want = focus + new Vector3(Mathf.Sin(t) * 26f, 7f + Mathf.Sin(t * 0.7f) * 2f, Mathf.Cos(t) * 26f);
                    cam.transform.position = Vector3.Lerp(cam.transform.position, want, Time.unscaledDeltaTime * 0.8f);
                    cam.transform.rotation = Quaternion.Slerp(cam.transform.rotation,
                        Quaternion.LookRotation(focus + Vector3.up * 5f - cam.transform.position), Time.unscaledDeltaTime * 0.8f);
                }
                // In the menu, none of the play timer, hotkeys, music blend or autosave run.
                return;
            }
            if (State == null) return;
            // Unscaled time is used, so play time keeps counting while paused.
            State.playSeconds += Time.unscaledDeltaTime;
            // Pause is checked before the other hotkeys and still runs while paused, so the same
            // key both opens and closes the pause menu.
            if (!UIRoot.ModalOpen && Player != null)
            {
                if (InputMap.Down(Act.Pause)) TogglePause();
                if (!Paused)
                {
                    if (InputMap.Down(Act.QuickSave)) SaveGame(true);
                    if (InputMap.Down(Act.QuickLoad)) LoadGame(Slot);
                    if (InputMap.Down(Act.Codex)) UIRoot.I.OpenCodex(0);
                    if (InputMap.Down(Act.Journal)) UIRoot.I.OpenCodex(3);
                    if (InputMap.Down(Act.Map)) UIRoot.I.OpenCodex(4);
                }
            }
            else if (UIRoot.ModalOpen)
            {
                // With a modal open, the Pause and Codex keys close it instead of acting as usual.
                if (InputMap.Down(Act.Pause) || InputMap.Down(Act.Codex)) UIRoot.I.CloseModal();
            }
            // Danger music blend: how many *hostile* enemies are alerted within range.
            int threats = System.Linq.Enumerable.Count(EnemyBase.All, e => e != null && e.Alerted && Player && (e.transform.position - Player.transform.position).sqrMagnitude < 40f*40f);
            // The target is threats/4 clamped to 1, so 2 alerted enemies give 0.5. The value rises
            // at 1.5 per second and falls at 0.25 per second. It uses scaled deltaTime, so it
            // freezes while paused.
            intensity = Mathf.MoveTowards(intensity, Mathf.Clamp01(threats / 4f), Time.deltaTime * (threats > 0 ? 1.5f : 0.25f));
            if (AudioManager.I) AudioManager.I.Intensity = intensity;
            autosaveT += Time.unscaledDeltaTime;
            // The timer keeps running past 150 seconds while enemies are near or the player is
            // dead, so the autosave fires at the first calm moment after that.
            if (autosaveT > 150f && threats == 0 && Player && !Player.Health.IsDead) { autosaveT = 0; SaveGame(false); }
        }
        float autosaveT, intensity;

        public void TogglePause()
        {
            Paused = !Paused;
            Time.timeScale = Paused ? 0 : 1;
            if (Paused) UIRoot.I.ShowPause(); else UIRoot.I.HidePause();
            // The cursor is unlocked and shown only while paused; LoadRegionInternal locks it
            // again on arrival.
            Cursor.lockState = Paused ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = Paused;
        }

        public void Resume()
        {
            if (Paused) TogglePause();
        }
        /// <summary>
        /// State must be set before Travel, because the travel coroutine reads it. The region loads
        /// 0.4 seconds later, while Quests.Start runs at once, before the region exists.
        /// </summary>
        public void NewGame(PlayerState s, int slot)
        {
            State = s; Slot = slot;
            NewGameSetup.Apply(s);
            PlayerStats.Invalidate();
            InMenu = false; UIRoot.I.HideMenus();
            Travel("shallows", "grave");
            Quests.Start("main_act1");
            StartCoroutine(Prologue());
        }
        IEnumerator Prologue()
        {
            // These are scaled waits, so pausing also delays the prologue. The title appears at
            // 1.2 s, and the lines at about 4.7, 9.2 and 13.7 s.
            yield return new WaitForSeconds(1.2f);
            UIRoot.I.ShowTitleCard("ACT I", "The Grave That Sang");
            yield return new WaitForSeconds(3.5f);
            Events.RaiseBark("Vesper", "Breathe. There you go. You were dead, and now you're...less so. Hello.");
            yield return new WaitForSeconds(4.5f);
            Events.RaiseBark("Vesper", "I'm Vesper. I'm the revolver in your hand. Don't drop me; I bruise.");
            yield return new WaitForSeconds(4.5f);
            Events.RaiseBark("Vesper", "See the light on the bone gate? Walk toward it. Something hungry walks toward us.");
        }

        public bool SaveGame(bool announce)
        {
            if (State == null) return false;
            // The position, facing, health and chorus are captured only when a player exists;
            // otherwise the earlier values in State are saved.
            if (Player) { var p = Player.transform.position; State.px = p.x; State.py = p.y; State.pz = p.z; State.pyaw = Player.FaceYaw;
                State.hasPosition = CurrentRegion != null && CurrentRegion.SavePosition; State.vigor = Player.Health.health; State.chorus = Player.Combat.Chorus; }
            // If the player is standing in a transient or instanced region (a duel
            // arena, dungeon, set-piece), remember where the *save point* is instead,
            // so the next visit starts at the latest beat.
            State.region = (CurrentRegion == null || !CurrentRegion.SavePosition) ? (CurrentRegion?.ReturnRegion ?? "vigil") : Region;
            bool ok = SaveSystem.Save(State, Slot);
            // A silent autosave still shows a toast when it fails.
            if (announce || !ok) Events.RaiseToast(ok ? "Your song is remembered. (Saved)" : "Save failed: " + SaveSystem.LastError);
            UIRoot.I?.SaveIndicator(ok);
            return ok;
        }

        public void LoadGame(int slot)
        {
            var s = SaveSystem.Load(slot);
            // With an empty slot, the current State and Slot are left untouched.
            if (s == null) { Events.RaiseToast("No save in that slot."); return; }
            State = s; Slot = slot;
            // The live hero goes, so the travel spawns one from the loaded state.
            DestroyPlayer();
            NewGameSetup.EnsureValid(s);
            PlayerStats.Invalidate();
            InMenu = false; Paused = false; Time.timeScale = 1f; UIRoot.I.HideMenus();
            // The entry "saved" places the player at the stored coordinates. Otherwise the
            // region's default spawn is used.
            Travel(s.region, s.hasPosition ? "saved" : "default");
            Events.RaiseQuests();
            Events.RaiseToast("Welcome back, " + s.heroName + ".");
        }

        // --- Region travel & loading ---
        public void Travel(string region, string entry) => StartCoroutine(TravelRoutine(region, entry));
        /// <summary>
        /// Realtime waits let travel finish even when timeScale is 0. The 0.4 s wait covers the
        /// 0.35 s fade to black.
        /// </summary>
        IEnumerator TravelRoutine(string region, string entry)
        {
            UIRoot.I?.Fade(1f, 0.35f);
            yield return new WaitForSecondsRealtime(0.4f);
            // Copies live vigor and chorus into State so a later SpawnPlayer or save reflects
            // them.
            if (State != null && Player) { State.vigor = Player.Health.health; State.chorus = Player.Combat.Chorus; }
            LoadRegionInternal(region, entry, withPlayer:true);
            yield return null;
            UIRoot.I?.Fade(0f, 0.6f);
            if (CurrentRegion != null && !string.IsNullOrEmpty(CurrentRegion.DisplayName))
                UIRoot.I?.ShowRegionName(CurrentRegion.DisplayName, CurrentRegion.Subtitle);
            Events.RaiseLocation("region:" + region);
            // Each arrival in gameplay ends with an autosave.
            if (State != null && !InMenu) SaveGame(false);
        }

        /// <summary>
        /// Region teardown: registries are cleared after the root is destroyed, and
        /// DestroyImmediate removes the old objects within this call, before the new region builds
        /// and fills the registries again. The region name is recorded as unlocked on first visit.
        /// </summary>
        void LoadRegionInternal(string region, string entry, bool withPlayer)
        {
            ActiveBoss = null;
            if (AudioManager.I) AudioManager.I.BossActive = false;
            // Clean up cross-region gameplay singletons.
            foreach (var p in Projectile.Live.ToArray()) p.gameObject.SetActive(false);
            Projectile.Live.Clear();
            StillwaterField.Active.Clear();
            if (regionRoot) UnityEngine.Object.DestroyImmediate(regionRoot.gameObject);
            EnemyBase.All.Clear(); Interactable.All.Clear(); HymnBell.All.Clear();
            regionRoot = new GameObject("Region_" + region).transform;
            Region = region;
            CurrentRegion = RegionBase.Create(region, entry);
            CurrentRegion.Build(regionRoot, withPlayer && entry != "menu");
            Rendering.SetAtmosphere(CurrentRegion.Atmosphere);
            AudioManager.SetRegionAudio(CurrentRegion.CalmMusic, CurrentRegion.Ambience);
            if (State != null && !State.unlockedRegions.Contains(region)) State.unlockedRegions.Add(region);

            if (withPlayer)
            {
                if (Player == null) SpawnPlayer();
                Vector3 pos; float yaw;
                // Saved coordinates are used only when the save's region matches this one. The 0.2
                // lift keeps the controller from starting inside the ground.
                if (entry == "saved" && State.hasPosition && State.region == region)
                { pos = new Vector3(State.px, State.py + 0.2f, State.pz); yaw = State.pyaw; }
                else pos = CurrentRegion.SpawnPoint(entry, out yaw);
                Player.Teleport(pos, yaw);
                CameraRig.I.cinematic = false;
                CameraRig.I.target = Player.transform;
                Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
            }
            // Forces a collection right after the old region is torn down.
            System.GC.Collect();
        }

        /// <summary>
        /// Reads State for name, vigor and chorus, so State must be set first. Stats are
        /// invalidated before being read, so max vigor and armor reflect the current State.
        /// </summary>
        void SpawnPlayer()
        {
            var go = new GameObject("Reprise");
            go.layer = LayerMask.NameToLayer("Player");
            var cc = go.AddComponent<CharacterController>();
            cc.height = 1.8f; cc.radius = 0.35f; cc.center = Vector3.up * 0.9f; cc.stepOffset = 0.45f; cc.slopeLimit = 50; cc.skinWidth = 0.04f;
            var hp = go.AddComponent<Damageable>();
            PlayerStats.Invalidate();
            hp.Init(PlayerStats.Get("maxVigor"), Team.Player, State.heroName);
            hp.aimHeight = 1.3f;
            hp.armor = PlayerStats.Get("armor");
            // A stored vigor of 0 leaves health at the Init maximum; otherwise it is capped, so
            // 250 against a max of 200 gives 200.
            if (State.vigor > 0) hp.health = Mathf.Min(State.vigor, hp.maxHealth);
            go.AddComponent<PlayerAvatar>();
            var combat = go.AddComponent<PlayerCombat>();
            Player = go.AddComponent<PlayerController>();
            combat.Chorus = State.chorus;
            // Feedback scales with the damage share: a hit for 10% of max health gives a hurt
            // level of 0.3 and a shake of 0.2.
            hp.OnDamaged += (info, amt) => { Rendering.Hurt(Mathf.Clamp01(amt / hp.maxHealth * 3f)); CameraRig.Shake(Mathf.Clamp01(amt / hp.maxHealth * 2f));
                AudioManager.Play("hurt", go.transform.position, 0.8f, Random.Range(0.9f, 1.1f)); };
            hp.OnDeath += (_) => StartCoroutine(PlayerDied());
            // The player lives outside regionRoot and persists, so region teardown never destroys
            // it.
            DontDestroyOnLoad(go);
        }

        void DestroyPlayer() { if (Player) UnityEngine.Object.Destroy(Player.gameObject); Player = null; }

        IEnumerator PlayerDied()
        {
            // The death screen appears after 1.6 scaled seconds; Respawn continues from there.
            State.deaths++;
            AudioManager.Play2D("death");
            Player.Avatar?.OnDeath();
            yield return new WaitForSeconds(1.6f);
            UIRoot.I.ShowDeath();
        }

        public void Respawn()
        {
            // The player loses 10% of scrip, rounded, or nothing on difficulty 0. For example, 137
            // scrip loses 14.
            int loss = Mathf.RoundToInt(State.scrip * (GameSettings.Current.difficulty == 0 ? 0f : 0.1f));
            State.scrip -= loss;
            Player.Health.Revive(1f);
            Player.Combat.RefillAll();
            UIRoot.I.HideMenus();
            var entry = CurrentRegion?.RespawnEntry ?? "default";
            // Deaths in the ossuary send the player back to the shallows at "ossuary_gate". Other
            // deaths reload the current region at its respawn entry, or "default".
            if (CurrentRegion is OssuaryRegion) Travel("shallows", "ossuary_gate"); else Travel(Region, entry);
            if (loss > 0) Events.RaiseToast($"You lost {loss} scrip to the Hush.");
        }

        public void QuitToMenu()
        {
            // Saves only for a living player, so quitting from the death screen does not store the
            // death state.
            if (State != null && Player && !Player.Health.IsDead) SaveGame(false);
            // State is cleared before the menu loads, which stops Update's gameplay branch.
            State = null;
            ShowMainMenu();
        }

        /// <summary>
        /// Settings are always saved on quit; the game itself is saved only during live play.
        /// </summary>
        void OnApplicationQuit() { if (State != null && !InMenu && Player && !Player.Health.IsDead) SaveGame(false); GameSettings.Save(); }

        // ------------------------------------------------------ Boss registry
        public static OssuaryCantorBrain ActiveBoss;
    }
}
