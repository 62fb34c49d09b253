/*
 * Owns the single interface object. Create builds it once, keeps it across scene loads and exposes
 * it as I. Build makes a screen-space overlay canvas with layers under Root, subscribes to game
 * events and hides the HUD. Update shows the HUD only during live play and refreshes it every
 * frame from Game.Player, Game.State and PlayerStats. Bark, title card, save icon and floating
 * text timers run on unscaled time in every state. Menu code elsewhere in the class builds into
 * the menus layer through MakeScreen and HideMenus, and a pending key rebind is polled in
 * LateUpdate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Talsaro
{
    /// <summary>
    /// Builds and runs the entire interface. One canvas, created in code.
    /// </summary>
    public partial class UIRoot : MonoBehaviour
    {
        public static UIRoot I { get; private set; }
        public RectTransform Root => root;
        public RectTransform FloatLayer => floatLayer;

        public static void Create()
        {
            // A second call does nothing, so only one interface object ever exists.
            if (I != null) return;
            // UIKit.Init runs before Build, which makes every widget through UIKit.
            UIKit.Init();
            var go = new GameObject("UI");
            DontDestroyOnLoad(go);
            I = go.AddComponent<UIRoot>();
            I.Build();
        }

        // ------------------------------------------------------------ build

        Canvas canvas;
        RectTransform root, hud, menus, toastArea, floatLayer;
        /// <summary>
        /// Only settings opened during play and OpenModal set this field. ModalOpen and Update read
        /// it.
        /// </summary>
        GameObject modal;      // at most one menu/modal open
        /// <summary>
        /// These flags mark the death and lore screens, which are built with MakeScreen rather than
        /// stored in modal.
        /// </summary>
        bool deathOpen, loreOpen;

        void Build()
        {
            canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 10;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // The reference resolution shrinks as uiScale grows, which makes elements larger. A
            // uiScale of 1.25 gives 1536×864. A match value of 0.5 weighs width and height
            // equally.
            scaler.referenceResolution = new Vector2(1920, 1080) / Mathf.Clamp(GameSettings.Current.uiScale, 0.75f, 1.5f);
            scaler.matchWidthOrHeight = 0.5f;
            gameObject.AddComponent<GraphicRaycaster>();

            // The new Input System UI module, so buttons and keyboards work.
            if (FindAnyObjectByType<UnityEngine.EventSystems.EventSystem>() == null)
            {
                // Created only when the scene has no EventSystem, and kept across scene loads like
                // the canvas.
                var es = new GameObject("EventSystem");
                DontDestroyOnLoad(es);
                es.AddComponent<UnityEngine.EventSystems.EventSystem>();
                es.AddComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>();
            }

            // Later siblings draw on top. Floating text sits under the HUD, region card and save
            // icon; menus sit above those, then toasts, then the fader.
            root = UIKit.Fill(transform, "Root");
            floatLayer = UIKit.Fill(root, "Floats");

            hud = UIKit.Fill(root, "HUD");
            BuildHUD();

            menus = UIKit.Fill(root, "Menus");
            toastArea = UIKit.Box(root, "Toasts", new Vector2(1, .5f), new Vector2(-30, 40), new Vector2(560, 400), new Vector2(1, .5f));
            UIKit.VList(toastArea, 6, 0, TextAnchor.LowerRight).childControlWidth = true;

            // Full-screen fader.
            var fadeRT = UIKit.Fill(root, "Fade");
            fade = fadeRT.gameObject.AddComponent<Image>();
            fade.sprite = UIKit.White;
            fade.color = new Color(0, 0, 0, 0);
            // The fader never blocks clicks, even when fully black.
            fade.raycastTarget = false;

            Events.Toast += Toast;
            Events.Bark += Bark;
            Events.LevelUp += l => { Toast($"<b>LEVEL {l}</b> — +3 attribute points, +1 skill point");
                                     AudioManager.Play2D("levelup", 0.8f); };
            Events.Damaged += OnDamaged;
            // Floating text requested through VFX is drawn by SpawnFloat on the float layer.
            VFX.FloatTextHandler = (w, t, c, s) => SpawnFloat(w, t, c, s);

            // The HUD stays hidden until Update sees live play.
            hud.gameObject.SetActive(false);
        }

        // ---------------------------------------------------------------------- HUD

        static readonly string[] Tips =
        {
            "Starlance brands enemies as <color=#F2C66B>Marked</color>. Any gunshot on a Marked enemy detonates a starburst.",
            "Fire into a <color=#8CFFE6>Stillwater</color> field: your bullets freeze. Recast (or wait) to release them all at your target.",
            "Shotgun hits on enemies caught in <color=#4F9EFF>Undertow</color> deal +60% and launch them.",
            "Enemies glowing gold are in <color=#F2C66B>Crescendo</color>. Melee them for a Coda: health, ammo and Chorus.",
            "Strike the instant an attack lands to <b>parry</b>. Gold notes can be sent back to their singer.",
            "Coral Templars guard their front. Flank them, or lift them with Undertow.",
            "Hymn Bells can be rung with bullets or blades.",
            "The Glide-dash has invulnerability frames. Dash <i>through</i> attacks, not away from them.",
        };

        // HUD widgets
        Image vigorFill, vigorGhost, chorusFill, chorusGhost, xpFill, reloadFill, fade;
        /// <summary>
        /// These sizes match the fixed loops in BuildHUD and Update: four dash pips, three cantrip
        /// sockets and four crosshair ticks.
        /// </summary>
        readonly Image[] dashPips = new Image[4];
        readonly Image[] cantripIcons = new Image[3];
        readonly Image[] cantripCd = new Image[3];
        readonly Text[] cantripKeys = new Text[3];
        readonly Text[] cantripCost = new Text[3];
        readonly Image[] crossTicks = new Image[4];
        Text vigorText, ammoText, weaponText, objectiveText, interactText, levelText, scripText;
        Image bossFill, bossGhost, requiemFill, saveIcon;
        Text bossName, barkText, regionTitle, regionSub, compassText;
        RectTransform crosshair, hitMarker, compass, compassMarker, bossBar, barkBox, interactBox, regionCard;

        void BuildHUD()
        {
            // ---- Vigor & Chorus (bottom left) ----
            var bl = UIKit.Box(hud, "Vitals", new Vector2(0, 0), new Vector2(40, 40), new Vector2(460, 120), new Vector2(0, 0));

            levelText = UIKit.LabelAt(bl, "", 20, UIKit.Gold, new Vector2(0, 1), new Vector2(0, 4), new Vector2(460, 28), TextAnchor.LowerLeft, UIKit.Heading);
            levelText.rectTransform.pivot = new Vector2(0, 0);

            var vigR = UIKit.Box(bl, "Vigor", new Vector2(0, 1), new Vector2(0, -8), new Vector2(420, 22), new Vector2(0, 1));
            vigorFill = UIKit.Bar(vigR, UIKit.Crimson, new Color(.08f, .02f, .04f, .85f), out vigorGhost);
            vigorText = UIKit.Label(vigR, "", 16, Color.white, TextAnchor.MiddleCenter, UIKit.BodyBold);

            var chorR = UIKit.Box(bl, "Chorus", new Vector2(0, 1), new Vector2(0, -36), new Vector2(340, 12), new Vector2(0, 1));
            chorusFill = UIKit.Bar(chorR, UIKit.Cyan, new Color(.02f, .05f, .08f, .85f), out chorusGhost);

            var xpR = UIKit.Box(bl, "XP", new Vector2(0, 1), new Vector2(0, -54), new Vector2(420, 4), new Vector2(0, 1));
            xpFill = UIKit.Bar(xpR, UIKit.Gold, new Color(0, 0, 0, .6f), out _);

            // Glide-dash pips.
            for (int i = 0; i < 4; i++)
            {
                // Pips are placed 22 units apart below the XP bar.
                var pip = UIKit.Box(bl, "Dash" + i, new Vector2(0, 1), new Vector2(i * 22, -70), new Vector2(18, 18), new Vector2(0, 1));
                dashPips[i] = pip.gameObject.AddComponent<Image>();
                dashPips[i].sprite = UIKit.Star;
                dashPips[i].color = UIKit.Cyan;
            }

            scripText = UIKit.LabelAt(bl, "", 18, UIKit.Gold, new Vector2(0, 1), new Vector2(110, -68), new Vector2(300, 24), TextAnchor.MiddleLeft);
            scripText.rectTransform.pivot = new Vector2(0, 1);

            // ---- Weapon + ammo (bottom right) ----
            var br = UIKit.Box(hud, "Weapon", new Vector2(1, 0), new Vector2(-40, 40), new Vector2(520, 150), new Vector2(1, 0));
            ammoText = UIKit.LabelAt(br, "", 46, UIKit.Bone, new Vector2(1, 0), new Vector2(0, 40), new Vector2(360, 60), TextAnchor.LowerRight, UIKit.Heading);
            ammoText.rectTransform.pivot = new Vector2(1, 0);
            weaponText = UIKit.LabelAt(br, "", 18, UIKit.Gold, new Vector2(1, 0), new Vector2(0, 14), new Vector2(460, 26), TextAnchor.LowerRight, UIKit.BodyBold);
            weaponText.rectTransform.pivot = new Vector2(1, 0);

            var reloadR = UIKit.Box(br, "Reload", new Vector2(1, 0), new Vector2(0, 6), new Vector2(240, 5), new Vector2(1, 0));
            reloadFill = UIKit.Bar(reloadR, UIKit.Gold, new Color(0, 0, 0, .5f), out _);

            // Cantrip runes.
            for (int i = 0; i < 3; i++)
            {
                // With the right-edge anchor, the three sockets start at x = -490, -424 and -358.
                var socket = UIKit.Box(br, "Cantrip" + i, new Vector2(1, 1), new Vector2(-370 + i * 66 - 120, 0), new Vector2(58, 58), new Vector2(0, 1));
                UIKit.Panel(socket, new Color(.04f, .05f, .1f, .85f));
                cantripIcons[i] = UIKit.Img(socket, Color.white, UIKit.Sigil, "Icon");
                cantripIcons[i].rectTransform.offsetMin = new Vector2(6, 6);
                cantripIcons[i].rectTransform.offsetMax = new Vector2(-6, -6);
                cantripCd[i] = UIKit.Img(socket, new Color(0, 0, 0, .7f), null, "Cd");
                // The dark radial overlay shows how much of each cantrip's cooldown remains.
                cantripCd[i].type = Image.Type.Filled; cantripCd[i].fillMethod = Image.FillMethod.Radial360;
                cantripCd[i].fillAmount = 0;
                cantripKeys[i] = UIKit.LabelAt(socket, "", 14, UIKit.Bone, new Vector2(0, 1), new Vector2(3, -1), new Vector2(40, 18), TextAnchor.UpperLeft, UIKit.BodyBold);
                cantripKeys[i].rectTransform.pivot = new Vector2(0, 1);
                cantripCost[i] = UIKit.LabelAt(socket, "", 13, UIKit.Cyan, new Vector2(1, 0), new Vector2(-3, 2), new Vector2(40, 16), TextAnchor.LowerRight);
                cantripCost[i].rectTransform.pivot = new Vector2(1, 0);
            }

            // ---- Crosshair ----
            crosshair = UIKit.Box(hud, "Crosshair", new Vector2(.5f, .5f), Vector2.zero, new Vector2(60, 60));
            var dot = UIKit.Box(crosshair, "Dot", new Vector2(.5f, .5f), Vector2.zero, new Vector2(4, 4));
            dot.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, .9f);
            for (int i = 0; i < 4; i++)
            {
                // Even-numbered ticks are vertical (2×10) and odd ones horizontal, matching the
                // up, right, down, left order Update uses to place them.
                var t = UIKit.Box(crosshair, "Tick" + i, new Vector2(.5f, .5f), Vector2.zero, i % 2 == 0 ? new Vector2(2, 10) : new Vector2(10, 2));
                crossTicks[i] = t.gameObject.AddComponent<Image>();
                crossTicks[i].color = new Color(1, 1, 1, .85f);
            }
            hitMarker = UIKit.Box(hud, "Hit", new Vector2(.5f, .5f), Vector2.zero, new Vector2(34, 34));
            var hm = hitMarker.gameObject.AddComponent<Image>();
            // The hit marker starts fully transparent, and Update sets its alpha from hitT and
            // critT.
            hm.sprite = UIKit.Star; hm.color = new Color(1, 1, 1, 0);

            // ---- Interaction prompt ----
            interactBox = UIKit.Box(hud, "Interact", new Vector2(.5f, .5f), new Vector2(0, -120), new Vector2(520, 44));
            UIKit.Panel(interactBox, new Color(.03f, .04f, .08f, .8f));
            interactText = UIKit.Label(interactBox, "", 20, UIKit.Bone, TextAnchor.MiddleCenter, UIKit.BodyBold);

            // ---- Compass ----
            compass = UIKit.Box(hud, "Compass", new Vector2(.5f, 1), new Vector2(0, -24), new Vector2(560, 30), new Vector2(.5f, 1));
            var cImg = compass.gameObject.AddComponent<Image>();
            cImg.sprite = UIKit.White;
            cImg.color = new Color(0, 0, 0, .35f);
            compassText = UIKit.Label(compass, "", 15, UIKit.Muted, TextAnchor.MiddleCenter);
            compassMarker = UIKit.Box(compass, "Marker", new Vector2(.5f, .5f), Vector2.zero, new Vector2(26, 26));
            var cm = compassMarker.gameObject.AddComponent<Image>(); cm.sprite = UIKit.Star; cm.color = UIKit.Gold;

            // ---- Objective tracker ----
            objectiveText = UIKit.LabelAt(hud, "", 19, UIKit.Bone, new Vector2(1, 1), new Vector2(-40, -30), new Vector2(460, 120), TextAnchor.UpperRight);
            objectiveText.rectTransform.pivot = new Vector2(1, 1);

            // ---- Boss bar ----
            bossBar = UIKit.Box(hud, "Boss", new Vector2(.5f, 1), new Vector2(0, -78), new Vector2(900, 64), new Vector2(.5f, 1));
            bossName = UIKit.LabelAt(bossBar, "", 24, UIKit.Gold, new Vector2(.5f, 1), Vector2.zero, new Vector2(900, 30), TextAnchor.UpperCenter, UIKit.Heading);
            bossName.rectTransform.pivot = new Vector2(.5f, 1);
            var bfR = UIKit.Box(bossBar, "Bar", new Vector2(.5f, 1), new Vector2(0, -34), new Vector2(880, 14), new Vector2(.5f, 1));
            bossFill = UIKit.Bar(bfR, new Color(.78f, .6f, 1f), new Color(.05f, .02f, .08f, .85f), out bossGhost);
            var rqR = UIKit.Box(bossBar, "Requiem", new Vector2(.5f, 1), new Vector2(0, -52), new Vector2(600, 6), new Vector2(.5f, 1));
            requiemFill = UIKit.Bar(rqR, UIKit.Crimson, new Color(0, 0, 0, .6f), out _);
            // Shown by Update only while an alerted boss is active.
            bossBar.gameObject.SetActive(false);

            // ---- Barks ----
            barkBox = UIKit.Box(hud, "Bark", new Vector2(.5f, 0), new Vector2(0, 210), new Vector2(1000, 70), new Vector2(.5f, 0));
            barkText = UIKit.Label(barkBox, "", 22, UIKit.Bone, TextAnchor.MiddleCenter);
            barkBox.gameObject.SetActive(false);

            // ---- Region title card ----
            regionCard = UIKit.Box(root, "RegionCard", new Vector2(.5f, .68f), Vector2.zero, new Vector2(1400, 160));
            regionTitle = UIKit.LabelAt(regionCard, "", 64, UIKit.Bone, new Vector2(.5f, .6f), Vector2.zero, new Vector2(1400, 90), TextAnchor.MiddleCenter, UIKit.Heading);
            regionSub = UIKit.LabelAt(regionCard, "", 24, UIKit.Gold, new Vector2(.5f, .15f), Vector2.zero, new Vector2(1400, 40), TextAnchor.MiddleCenter, UIKit.Heading);
            regionCard.gameObject.SetActive(false);

            // ---- Save indicator ----
            var saveR = UIKit.Box(root, "SaveIcon", new Vector2(1, 0), new Vector2(-30, 200), new Vector2(40, 40), new Vector2(1, 0));
            saveIcon = saveR.gameObject.AddComponent<Image>();
            saveIcon.sprite = UIKit.Sigil;
            // Transparent until SaveIndicator starts its timer.
            saveIcon.color = new Color(1, 1, 1, 0);
        }

        // ---------------------------------------------------------------------- frame

        void Update()
        {
            var p = Game.Player;
            // The HUD shows only when a player exists and no menu, pause, modal or dialogue is up.
            bool inGame = p != null && !Game.InMenu && !Game.Paused && modal == null && !Dialogue.Active;
            if (hud.gameObject.activeSelf != inGame) hud.gameObject.SetActive(inGame);

            // Floating text keeps updating outside play so labels already spawned can fade and
            // return to the pool.
            UpdateFloats();

            // Barks.
            if (barkT > 0) { barkT -= Time.unscaledDeltaTime; if (barkT <= 0) barkBox.gameObject.SetActive(false); }

            // Region title card.
            if (regionT > 0)
            {
                regionT -= Time.unscaledDeltaTime;
                // The card fades in over its first 0.8 s and out over its last 0.8 s. At regionT
                // 4.6, min(4.6, 0.4)/0.8 gives alpha 0.5.
                float a = Mathf.Clamp01(Mathf.Min(regionT, 5f - regionT) / 0.8f);
                regionTitle.color = new Color(UIKit.Bone.r, UIKit.Bone.g, UIKit.Bone.b, a);
                regionSub.color = new Color(UIKit.Gold.r, UIKit.Gold.g, UIKit.Gold.b, a);
                if (regionT <= 0) regionCard.gameObject.SetActive(false);
            }
            if (saveT > 0)
            {
                saveT -= Time.unscaledDeltaTime;
                // The icon pulses at full strength until its last second, then fades with saveT
                // while it spins.
                saveIcon.color = new Color(UIKit.Cyan.r, UIKit.Cyan.g, UIKit.Cyan.b, Mathf.Clamp01(saveT) * (0.6f + 0.4f * Mathf.Sin(Time.unscaledTime * 8)));
                saveIcon.rectTransform.Rotate(0, 0, -90 * Time.unscaledDeltaTime);
            }

            // Everything below reads the player and is skipped outside live play.
            if (!inGame) return;

            var s = Game.State;
            var h = p.Health;

            // Vigor.
            float vf = h.Frac;
            vigorFill.fillAmount = vf;
            // The ghost jumps straight up when health rises, then drains toward the real fill at
            // 0.35 per second. A drop from 1.0 to 0.65 trails for one second.
            ghostV = Mathf.MoveTowards(Mathf.Max(ghostV, vf), vf, Time.deltaTime * 0.35f);
            vigorGhost.fillAmount = ghostV;
            // Below 30% vigor the bar pulses between crimson and halfway to white.
            vigorFill.color = vf < 0.3f ? Color.Lerp(UIKit.Crimson, Color.white, Mathf.PingPong(Time.time * 3, .5f)) : UIKit.Crimson;
            vigorText.text = $"{Mathf.CeilToInt(h.health)} / {Mathf.CeilToInt(h.maxHealth)}";

            // Chorus.
            float cf = p.Combat.Chorus / Mathf.Max(1f, p.Combat.MaxChorus);
            chorusFill.fillAmount = cf;
            ghostC = Mathf.MoveTowards(Mathf.Max(ghostC, cf), cf, Time.deltaTime * 0.5f);
            chorusGhost.fillAmount = ghostC;

            xpFill.fillAmount = (float)s.xp / PlayerState.XpForLevel(s.level);
            levelText.text = $"{s.heroName}  <color=#9aa0b8>·</color>  Level {s.level}" +
                             (s.attrPoints + s.skillPoints > 0 ? "  <color=#7fe6ff>◆ points to spend [Tab]</color>" : "");
            scripText.text = $"{s.scrip} scrip";

            // The number of visible pips follows the dashCharges stat (up to four). Only fully
            // recharged charges, counted with FloorToInt, are lit cyan.
            int charges = Mathf.RoundToInt(PlayerStats.Get("dashCharges"));
            for (int i = 0; i < 4; i++)
            {
                dashPips[i].enabled = i < charges;
                dashPips[i].color = i < Mathf.FloorToInt(p.DashCharges) ? UIKit.Cyan : new Color(.3f, .35f, .45f, .6f);
            }

            // Weapon.
            var gun = p.Combat.ActiveGun;
            var wd = gun?.Weapon;
            if (wd != null)
            {
                int mag = PlayerCombat.MagSize(wd, gun);
                // A negative ammoInMag is displayed as a full magazine.
                int inMag = gun.ammoInMag < 0 ? mag : gun.ammoInMag;
                // Weapons whose ammo is "voice" show an infinite reserve.
                string reserve = wd.ammo == "voice" ? "∞" : s.Ammo(wd.ammo).ToString();
                ammoText.text = $"{inMag}<size=26><color=#9aa0b8> / {reserve}</color></size>";
                ammoText.color = inMag == 0 ? UIKit.Crimson : UIKit.Bone;
                weaponText.text = $"<color={UIKit.Hex(Defs.RarityColor(gun.Rarity))}>{gun.DisplayName}</color>  <color=#9aa0b8>[{s.activeGun + 1}]</color>";
            }
            // The reload bar's parent box is visible only while reloading.
            reloadFill.transform.parent.gameObject.SetActive(p.Combat.Reloading);
            reloadFill.fillAmount = p.Combat.ReloadFrac;

            // Cantrips.
            for (int i = 0; i < 3; i++)
            {
                var cd = p.Combat.CantripIn(i);
                // Empty sockets are nearly invisible. A cantrip is drawn at 45% strength while
                // Chorus is below its cost.
                cantripIcons[i].color = cd == null ? new Color(1, 1, 1, .08f) : Defs.KeyColor(cd.KeyEnum) * (p.Combat.Chorus >= cd.cost ? 1 : .45f);
                // The cooldown is floored at 0.01 so the fraction never divides by zero.
                cantripCd[i].fillAmount = cd == null ? 0 : Mathf.Clamp01(p.Combat.CantripCd[i] / Mathf.Max(.01f, cd.cooldown));
                // Key labels use Act.Cantrip1 + i, relying on the three cantrip actions being
                // consecutive in the enum.
                cantripKeys[i].text = InputMap.Pretty(InputMap.Primary[Act.Cantrip1 + i]);
                cantripCost[i].text = cd == null ? "" : cd.cost.ToString("0");
            }

            // Crosshair.
            bool targeted = false;
            var cam = CameraRig.I;
            // A ray of up to 120 units from the camera's aim decides whether the reticle shows an
            // enemy as targeted.
            if (cam && Physics.Raycast(cam.AimRay, out var th, 120f, PlayerCombat.HitMask, QueryTriggerInteraction.Ignore))
            {
                var d = th.collider.GetComponentInParent<Damageable>();
                // Only living enemies count. Dead bodies and allies leave the reticle in its
                // normal colour.
                targeted = d && d.team == Team.Enemy && !d.IsDead;
            }
            // Spread is 8 units, plus 6 when not aiming or firing, 6 when airborne and up to 6
            // from a recent hit. Standing idle gives 14; airborne, not aiming and just after a hit
            // gives 26.
            float spread = 8 + (p.Combat.AimingOrFiring ? 0 : 6) + (p.Grounded ? 0 : 6) + hitT * 6;
            Color tickC = GameSettings.Current.highContrastReticle
                ? (targeted ? new Color(1, .2f, .2f) : new Color(.2f, 1f, .3f))
                : (targeted ? new Color(1, .55f, .5f) : new Color(1, 1, 1, .85f));
            for (int i = 0; i < 4; i++)
            {
                Vector2 dir = i == 0 ? Vector2.up : i == 1 ? Vector2.right : i == 2 ? Vector2.down : Vector2.left;
                crossTicks[i].rectTransform.anchoredPosition = dir * spread;
                crossTicks[i].color = tickC;
            }
            // The hit flash fades in 0.2 s and the crit flash in 0.25 s. A crit tints the marker
            // gold and enlarges it.
            hitT = Mathf.MoveTowards(hitT, 0, Time.deltaTime * 5);
            critT = Mathf.MoveTowards(critT, 0, Time.deltaTime * 4);
            hitMarker.GetComponent<Image>().color = new Color(1, critT > 0 ? .8f : 1f, critT > 0 ? .3f : 1f, Mathf.Max(hitT, critT));
            hitMarker.localScale = Vector3.one * (0.6f + hitT * 0.5f + critT * 0.6f);

            // Interaction prompt.
            var focus = p.Focus;
            interactBox.gameObject.SetActive(focus != null);
            if (focus != null) interactText.text = $"<color=#F2C66B>[{InputMap.Pretty(InputMap.Primary[Act.Interact])}]</color>  {focus.prompt}";

            // Objective + compass.
            objectiveText.text = Quests.TrackedText(out var marker);
            UpdateCompass(marker);

            // Boss.
            var boss = Game.ActiveBoss;
            // The bar is shown only once the boss is alerted, but its values are updated whenever
            // a boss exists.
            bossBar.gameObject.SetActive(boss != null && boss.Alerted);
            if (boss != null)
            {
                bossName.text = boss.Def.name + (boss.Vulnerable ? "  <color=#F2C66B>— EXPOSED</color>" : $"  <size=18><color=#9aa0b8>Movement {ToRoman(boss.Phase)}</color></size>");
                bossFill.fillAmount = boss.Health.Frac;
                // The boss ghost bar drains at 0.2 per second, slower than the player's.
                ghostB = Mathf.MoveTowards(Mathf.Max(ghostB, boss.Health.Frac), boss.Health.Frac, Time.deltaTime * 0.2f);
                bossGhost.fillAmount = ghostB;
                // The requiem strip is hidden while its fraction is zero.
                requiemFill.transform.parent.gameObject.SetActive(boss.RequiemFrac > 0);
                requiemFill.fillAmount = boss.RequiemFrac;
            }
        }

        /// <summary>
        /// Only phases 1 to 3 become Roman numerals; any other number is printed as digits.
        /// </summary>
        static string ToRoman(int n) => n == 1 ? "I" : n == 2 ? "II" : n == 3 ? "III" : n.ToString();

        void UpdateCompass(Vector3? marker)
        {
            var cam = CameraRig.I;
            if (!cam) return;
            float yaw = cam.yaw;
            string[] dirs = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            // The yaw is wrapped into 0 to 360 and rounded to the nearest 45° sector. A yaw of 100
            // gives sector 2 ("E"), so the strip reads N NE E SE S with E highlighted.
            int center = Mathf.RoundToInt(((yaw % 360) + 360) % 360 / 45f) % 8;
            compassText.text = dirs[(center + 6) % 8] + "        " + dirs[(center + 7) % 8] + "        <color=#F2C66B><b>" + dirs[center] + "</b></color>        " + dirs[(center + 1) % 8] + "        " + dirs[(center + 2) % 8];
            if (marker != null && Game.Player)
            {
                var to = marker.Value - Game.Player.transform.position;
                to.y = 0;
                float bearing = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                float rel = Mathf.DeltaAngle(yaw, bearing);
                compassMarker.gameObject.SetActive(true);
                // Each 90° of relative bearing moves the marker 270 units, clamped to ±270. A
                // target 45° to the right sits 135 units right of centre.
                compassMarker.anchoredPosition = new Vector2(Mathf.Clamp(rel / 90f * 270f, -270f, 270f), 0);
                // A target more than 90° away is pinned at the edge and drawn faded.
                compassMarker.GetComponent<Image>().color = Mathf.Abs(rel) > 90 ? new Color(UIKit.Gold.r, UIKit.Gold.g, UIKit.Gold.b, .4f) : UIKit.Gold;
            }
            else compassMarker.gameObject.SetActive(false);
        }

        // ---------------------------------------------------------------------- combat feedback

        void OnDamaged(Damageable target, DamageInfo info, float amount)
        {
            // Only player hits on enemies give hit feedback. Physical damage is shown in white.
            if (info.team == Team.Player && target.team == Team.Enemy)
            {
                // Each player hit on an enemy restarts the hit flash. A crit also restarts the
                // crit flash.
                hitT = 1f;
                if (info.crit) critT = 1f;
                if (GameSettings.Current.damageNumbers)
                    SpawnFloat(info.point + UnityEngine.Random.insideUnitSphere * 0.2f,
                        Mathf.RoundToInt(amount).ToString(),
                        info.crit ? new Color(1f, .8f, .3f) : info.key == Key.Physical ? Color.white : Defs.KeyColor(info.key),
                        info.crit ? 1.25f : 0.85f);
            }
        }

        // Floating combat text pool.
        readonly Queue<Text> floatPool = new Queue<Text>();
        /// <summary>
        /// Entries are value tuples, so UpdateFloats writes each modified entry back into the list.
        /// </summary>
        readonly List<(Text t, Vector3 world, float age, float life, Vector3 vel)> floats = new List<(Text, Vector3, float, float, Vector3)>();

        void SpawnFloat(Vector3 world, string text, Color c, float scale)
        {
            Text t;
            // Hidden labels are reused from the pool before new ones are created.
            if (floatPool.Count > 0) t = floatPool.Dequeue();
            else
            {
                t = UIKit.LabelAt(floatLayer, "", 26, Color.white, Vector2.zero, Vector2.zero, new Vector2(300, 40), TextAnchor.MiddleCenter, UIKit.Heading);
                t.rectTransform.pivot = new Vector2(.5f, .5f);
            }
            t.gameObject.SetActive(true);
            t.text = text;
            t.color = c;
            t.fontSize = Mathf.RoundToInt(26 * scale);
            // Each label lives 0.9 s and starts moving up at 1.8 units per second, with a random
            // sideways drift.
            floats.Add((t, world, 0, 0.9f, new Vector3(UnityEngine.Random.Range(-0.6f, .6f), 1.8f, 0)));
        }

        void UpdateFloats()
        {
            var cam = Camera.main;
            // Iterating backwards lets RemoveAt drop finished entries without skipping any.
            for (int i = floats.Count - 1; i >= 0; i--)
            {
                var f = floats[i];
                f.age += Time.unscaledDeltaTime;
                f.world += f.vel * Time.unscaledDeltaTime;
                // Gravity of 2.5 units per second squared curves each label's rise into a fall.
                f.vel.y -= 2.5f * Time.unscaledDeltaTime;
                floats[i] = f;
                // With no main camera, every label is returned to the pool at once.
                if (f.age >= f.life || cam == null)
                {
                    f.t.gameObject.SetActive(false);
                    floatPool.Enqueue(f.t);
                    floats.RemoveAt(i);
                    continue;
                }
                var sp = cam.WorldToScreenPoint(f.world);
                // Points behind the camera are hidden for that frame rather than mirrored onto the
                // screen.
                if (sp.z < 0) { f.t.enabled = false; continue; }
                f.t.enabled = true;
                // The canvas is screen-space overlay, so no camera is passed.
                UnityEngine.RectTransformUtility.ScreenPointToLocalPointInRectangle(floatLayer, sp, null, out var lp);
                // Labels are anchored at the layer's lower-left corner, so half the layer's size
                // is added to move the local point into that frame.
                f.t.rectTransform.anchoredPosition = lp + floatLayer.rect.size * 0.5f;
                // Alpha falls with the cube of age. It is still 0.875 halfway through and reaches
                // 0 at the end.
                var col = f.t.color; col.a = 1 - Mathf.Pow(f.age / f.life, 3);
                f.t.color = col;
                floats[i] = f;
            }
        }

        // ---------------------------------------------------------------------- toasts & barks

        void Toast(string msg)
        {
            var t = UIKit.Rect(toastArea, "Toast", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            t.gameObject.AddComponent<LayoutElement>().preferredHeight = 38;
            UIKit.Panel(t, new Color(.03f, .04f, .08f, .82f));
            var txt = UIKit.Label(t, msg, 18, UIKit.Bone, TextAnchor.MiddleRight);
            txt.rectTransform.offsetMin = new Vector2(14, 0); txt.rectTransform.offsetMax = new Vector2(-14, 0);
            // Each toast fades out on its own timer. Once more than seven are stacked, the oldest
            // are destroyed immediately; a deferred Destroy would not lower childCount inside the
            // loop.
            StartCoroutine(FadeToast(t.gameObject, 4.5f));
            // Cap the stack.
            while (toastArea.childCount > 7) DestroyImmediate(toastArea.GetChild(0).gameObject);
        }

        IEnumerator FadeToast(GameObject go, float life)
        {
            yield return new WaitForSecondsRealtime(life);
            // The toast may already have been removed by the stack cap, and then nothing is faded
            // or destroyed.
            var cg = go ? go.AddComponent<CanvasGroup>() : null;
            for (float t = 0; t < 0.5f && go; t += Time.unscaledDeltaTime) { cg.alpha = 1 - t / 0.5f; yield return null; }
            if (go) Destroy(go);
        }

        void Bark(string speaker, string line)
        {
            barkBox.gameObject.SetActive(true);
            // Bark text size follows the subtitle size setting.
            barkText.fontSize = Mathf.RoundToInt(22 * GameSettings.Current.subtitleSize);
            barkText.text = $"<color=#7fe6ff><b>{speaker}</b></color>  {line}";
            // Longer lines stay up longer, within 3 to 8 seconds. A 100-character line shows for
            // 6.5 s, and a 20-character line for 3 s.
            barkT = Mathf.Clamp(line.Length * 0.065f, 3.0f, 8.0f);
        }

        public void ShowRegionName(string title, string sub)
        {
            regionCard.gameObject.SetActive(true);
            // 5 seconds matches the fade window in Update.
            regionTitle.text = title; regionSub.text = sub; regionT = 5;
        }

        /// <summary>
        /// Act title cards reuse the region card, with the act shown as the large title.
        /// </summary>
        public void ShowTitleCard(string act, string title) => ShowRegionName(act, title);

        // Additional HUD state
        float hitT, critT, barkT, regionT, saveT;
        float ghostV, ghostC, ghostB;
        GameObject loading;

        /// <summary>
        /// Starts 2.2 s of save-icon animation.
        /// </summary>
        public void SaveIndicator(bool ok) { saveT = 2.2f; }

        public void ShowLoading(bool on)
        {
            // Repeated calls with on true make no second screen, and off with no screen does
            // nothing.
            if (on && loading == null)
            {
                var o = UIKit.Fill(root, "Loading");
                var bg = o.gameObject.AddComponent<Image>();
                bg.sprite = UIKit.White; bg.color = new Color(.02f, .02f, .06f, 1f); bg.raycastTarget = true;
                var t = UIKit.Label(o, "TALSARO", 96, new Color(1f, .85f, .55f), TextAnchor.MiddleCenter, UIKit.Heading, "Title");
                t.rectTransform.anchoredPosition = new Vector2(0, 40);
                var sub = UIKit.Label(o, "Requiem of the Singing Sky", 30, new Color(.75f, .8f, 1f), TextAnchor.MiddleCenter, UIKit.Heading, "Sub");
                sub.rectTransform.anchoredPosition = new Vector2(0, -50);
                var lt = UIKit.Label(o, "the song is waking…", 22, new Color(.6f, .62f, .75f), TextAnchor.LowerCenter, UIKit.Body, "Hint");
                lt.rectTransform.anchoredPosition = new Vector2(0, 60);
                loading = o.gameObject;
                // Moved to last sibling so the loading screen covers every other layer, the fader
                // included. Its raycast target blocks clicks underneath.
                loading.transform.SetAsLastSibling();
            }
            else if (!on && loading != null) { Destroy(loading); loading = null; }
        }

        public void Fade(float to, float dur) => StartCoroutine(FadeRoutine(to, dur));

        IEnumerator FadeRoutine(float to, float dur)
        {
            // The fade starts from the current alpha, so it continues smoothly from any earlier
            // fade.
            float from = fade.color.a;
            for (float t = 0; t < dur; t += Time.unscaledDeltaTime)
            {
                fade.color = new Color(0, 0, 0, Mathf.Lerp(from, to, t / dur));
                yield return null;
            }
            // Sets the exact target, since the loop stops before t reaches dur.
            fade.color = new Color(0, 0, 0, to);
        }

        // Modals / menus (menus are in UIRoot.Menus.cs, codex in UIRoot.Codex.cs)
        RectTransform MakeScreen(string name, bool dim = true)
        {
            // Each screen is a full-screen child of menus, so HideMenus removes it with the rest.
            var t = UIKit.Fill(menus, name);
            if (dim)
            {
                var bg = t.gameObject.AddComponent<Image>();
                bg.sprite = UIKit.White;
                bg.color = new Color(.01f, .01f, .03f, .72f);
            }
            return t;
        }

        /// <summary>
        /// Runs after Update each frame while a key capture is pending.
        /// </summary>
        void LateUpdate() => pendingRebind?.Invoke();

        Action pendingRebind;
        float rebindStart;

        static void Select(Component c)
        {
            // Does nothing when c is null or no EventSystem exists.
            if (c && UnityEngine.EventSystems.EventSystem.current)
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(c.gameObject);
        }

        public void HideMenus()
        {
            UIKit.Clear(menus);
            // Clears every screen reference and flag along with the layer's children.
            mainMenu = pauseMenu = dialogueBox = modal = null;
            deathOpen = loreOpen = false;
            // The cursor is locked only during live play. In a menu or while paused it stays as it
            // was.
            if (!Game.InMenu && !Game.Paused) { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
        }
    }
}
