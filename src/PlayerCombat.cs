/*
 * Runs the player's combat each frame: Update ticks every timer, reads input, then hands off to
 * weapon switching, Fire, StartReload, Melee and Cast. Each gun pellet is a raycast in ShootRay,
 * where an active stillwater field can capture it first; otherwise the hit gets falloff, crit,
 * status effects and Chorus gain. A reload is a timer set by StartReload and finished by
 * FinishReload from Update, which takes rounds from the shared ammo pool in Game.State. Melee
 * picks a target, advances a combo, opens the parry window that TryParry reads, and lands damage
 * later in a coroutine; a nearby target with Crescendo gets a Coda finisher instead. Chorus is
 * earned by hits, parries and Codas and spent by cantrips. HitStop and Coda lower Time.timeScale
 * and set it back to 1 unless the game is paused.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

namespace Talsaro
{
    /// <summary>Hitscan weapons, melee combos, parries and the Chorus economy. The active gun is
    /// whichever of the three the player has equipped — swapping changes feel and ammo type.</summary>
    public class PlayerCombat : MonoBehaviour
    {
        /// <summary>
        /// Cached components filled on first use by the properties below; Unity's null test on a
        /// destroyed component makes them fetch again.
        /// </summary>
        PlayerController _pc;
        Damageable _hp;
        PlayerController pc => _pc ? _pc : _pc = GetComponent<PlayerController>();
        Damageable hp => _hp ? _hp : _hp = GetComponent<Damageable>();
        /// <summary>
        /// Can be null; Update returns early then, and the public accessors use null-conditionals.
        /// </summary>
        PlayerState S => Game.State;

        /// <summary>
        /// AddChorus keeps this within 0 to MaxChorus, but Cast subtracts cantrip costs from it
        /// directly.
        /// </summary>
        public float Chorus;
        /// <summary>
        /// Counts down without limit; a slot is on cooldown only while its value is above zero.
        /// </summary>
        public readonly float[] CantripCd = new float[3];

        /// <summary>
        /// These timers go negative once expired, so every check compares against zero. reloadDur
        /// keeps the full reload length for ReloadFrac.
        /// </summary>
        float fireCd, reloadT, reloadDur, meleeCd, comboTimer, parryT;
        int comboIdx;
        float bloom;
        int shotCount;
        /// <summary>
        /// Start at -9 so AimingOrFiring and RecentlyAttacked are false when play begins.
        /// </summary>
        float lastFire = -9, lastAttack = -9;
        bool aimHeld;

        public float MaxChorus => PlayerStats.Get("maxChorus");
        public bool Reloading => reloadT > 0;
        /// <summary>
        /// With a 2 s reload and 0.5 s left this gives 0.75. It is 1 when no reload has been
        /// recorded.
        /// </summary>
        public float ReloadFrac => reloadDur > 0 ? 1f - reloadT / reloadDur : 1f;
        public bool AimingOrFiring => aimHeld || Time.time - lastFire < 0.7f;
        public bool RecentlyAttacked => Time.time - lastAttack < 0.6f;
        public bool Parrying => parryT > 0;
        public int ComboIndex => comboIdx;
        /// <summary>
        /// The slot index is clamped to 0..2, so an out-of-range activeGun still reads a valid
        /// slot.
        /// </summary>
        public ItemInstance ActiveGun => S?.Find(S.guns[Mathf.Clamp(S.activeGun, 0, 2)]);
        public ItemInstance MeleeItem => S?.Find(S.melee);

        void Start() { EquipVisual(); }

        /// <summary>Dress the hands and the blade in whatever is currently equipped.</summary>
        public void EquipVisual()
        {
            var gun = ActiveGun?.Weapon;
            pc.Avatar?.SetGun(gun);
            pc.Avatar?.SetMelee(MeleeItem?.Melee);
        }

        /// <summary>
        /// The magazine is scaled by 1 plus the item affix plus the player stat, rounded, and never
        /// less than 1. For example, 12 rounds with a 0.25 affix gives 15.
        /// </summary>
        public static int MagSize(WeaponDef w, ItemInstance it) =>
            Mathf.Max(1, Mathf.RoundToInt(w.magazine * (1f + (it?.Affix("magSize") ?? 0) + PlayerStats.Get("magSize"))));

        void Update()
        {
            // Nothing runs while dead or without state, timers included.
            if (hp.IsDead || S == null) return;
            float dt = Time.deltaTime;
            // Cooldowns and the reload below tick before the input-blocked return, so they keep
            // running while menus block input.
            fireCd -= dt; meleeCd -= dt; comboTimer -= dt; parryT -= dt;
            // Bloom drains at 6 degrees per second back to zero.
            bloom = Mathf.MoveTowards(bloom, 0, dt * 6f);
            for (int i = 0; i < 3; i++) CantripCd[i] -= dt;
            var blocked = Game.InputBlocked;
            aimHeld = !blocked && InputMap.Held(Act.Aim);
            if (CameraRig.I) CameraRig.I.Aiming = aimHeld;
            if (reloadT > 0)
            {
                reloadT -= dt;
                if (reloadT <= 0) FinishReload();
            }
            // Input is ignored past this point when blocked, but timers and reloads have already
            // advanced.
            if (blocked) return;

            // Weapon select
            for (int i = 0; i < 3; i++)
                if (InputMap.Down(Act.Weapon1 + i)) Switch(i);
            // Scrolling down or NextWeapon moves forward through the slots and scrolling up moves
            // back. The ±0.1 threshold ignores tiny scroll values.
            float sc = InputMap.Scroll();
            if (InputMap.Down(Act.NextWeapon) || sc < -0.1f) Cycle(1);
            else if (sc > 0.1f) Cycle(-1);

            var gun = ActiveGun;
            var gw = gun?.Weapon;
            if (gw != null)
            {
                bool trigger = gw.auto ? InputMap.Held(Act.Fire) : InputMap.Down(Act.Fire);
                // A shot needs the gun cooldown expired, no reload running, and melee cooldown
                // within 0.05 s of finishing.
                if (trigger && fireCd <= 0 && reloadT <= 0 && meleeCd <= 0.05f) Fire(gun, gw);
                if (InputMap.Down(Act.Reload)) StartReload(gun, gw);
            }
            if (InputMap.Down(Act.Melee)) Melee();
            for (int i = 0; i < 3; i++)
                if (InputMap.Down(Act.Cantrip1 + i)) Cast(i);
        }

        void Switch(int i)
        {
            // Selecting the current slot or an empty slot does nothing.
            if (i == S.activeGun || S.Find(S.guns[i]) == null) return;
            S.activeGun = i;
            // Switching drops any reload in progress without moving ammo, and blocks firing for
            // 0.25 s.
            reloadT = 0; fireCd = 0.25f;
            EquipVisual();
            AudioManager.Play("reload", transform.position, 0.3f, 1.6f);
        }
        void Cycle(int d)
        {
            // Up to three offsets are tried. The third lands on the current slot, which Switch
            // ignores.
            for (int k = 1; k <= 3; k++)
            {
                // The +3 fixes C#'s negative remainder: slot 0 with d = -1 gives (-1 % 3 + 3) % 3
                // = 2.
                int idx = ((S.activeGun + d * k) % 3 + 3) % 3;
                if (S.Find(S.guns[idx]) != null) { Switch(idx); return; }
            }
        }

        public void Fire(ItemInstance it, WeaponDef w)
        {
            int mag = MagSize(w, it);
            // Normalises the stored count if it is negative or larger than the current magazine
            // size, for example after a magazine bonus is lost.
            if (it.ammoInMag < 0 || it.ammoInMag > mag) it.ammoInMag = mag;
            // An empty trigger pull plays a dry click, adds a short lockout and tries to reload.
            if (it.ammoInMag <= 0) { AudioManager.Play("dry", transform.position, 0.6f, 1f); fireCd = 0.25f; StartReload(it, w); return; }
            it.ammoInMag--; shotCount++;
            float rate = w.fireRate * (1f + it.Affix("fireRate"));
            // fireRate 8 with a 0.25 affix gives 10 shots per second, so fireCd is 0.1 s.
            fireCd = 1f / rate; lastFire = lastAttack = Time.time;

            var rig = CameraRig.I;
            Vector3 muzzle = pc.Avatar ? pc.Avatar.MuzzlePos : transform.position + Vector3.up * 1.4f + transform.forward * 0.6f;
            Vector3 aim = rig.AimPoint(w.range, HitMask, out _, out _);
            // Spread is in degrees. A spread of 2 while aiming on the ground, with bloom 0.5,
            // gives 2 × 0.45 + 0.5 = 1.4.
            float spread = w.spread * (aimHeld ? 0.45f : 1f) * (pc.Grounded ? 1f : 1.4f) + bloom;
            float power = it.PowerMult * (1f + PlayerStats.Get("gunDmg") + it.Affix("gunDmg"));
            int pellets = w.pellets;
            // The echo proc value works as a period of at least 2. A value of 3 doubles the
            // pellets on every third shot, and 0.5 truncates to 0 so every second shot is doubled.
            bool echo = it.HasProc("echo", out float echoChance) && echoChance > 0 && (shotCount % Mathf.Max(2, (int)echoChance)) == 0;
            for (int p = 0; p < pellets * (echo ? 2 : 1); p++)
            {
                Vector3 dir = (aim - muzzle).normalized;
                // Tilts the direction by a random angle up to spread, then rolls it randomly
                // around the original direction, giving a cone. The small up offset keeps the tilt
                // axis nonzero when aiming straight up or down.
                dir = Quaternion.AngleAxis(Random.Range(0f, 360f), dir) * Quaternion.AngleAxis(Random.Range(0f, spread), Vector3.Cross(dir, Vector3.up).normalized + Vector3.up * 0.001f) * dir;
                ShootRay(muzzle, dir, w, it, power);
            }
            // Each shot adds a quarter of the recoil to bloom, capped at twice the base spread
            // plus 1.
            bloom = Mathf.Min(bloom + w.recoil * 0.25f, w.spread * 2f + 1f);
            rig.Recoil(w.recoil * (aimHeld ? 0.6f : 1f), Random.Range(-1f, 1f) * w.recoil * 0.25f);
            CameraRig.Shake(0.04f + w.recoil * 0.025f);
            AudioManager.Play(w.sound, muzzle, 1f, Random.Range(0.96f, 1.04f));
            VFX.Muzzle(muzzle, (aim - muzzle).normalized, w.TracerColor, w.family == "shotgun" ? 1.6f : 1f);
            pc.Avatar?.OnFire(w);
            // A shotgun fired in midair pushes the player away from the aim point.
            if (w.family == "shotgun" && !pc.Grounded) pc.AddImpulse(-(aim - muzzle).normalized * 4f);
            // When this shot emptied the magazine, a reload is queued automatically.
            if (it.ammoInMag == 0) StartCoroutine(AutoReload(it, w));
        }

        IEnumerator AutoReload(ItemInstance it, WeaponDef w)
        {
            yield return new WaitForSeconds(0.25f);
            // The reload starts only if the same gun is still out and still empty after the delay.
            if (ActiveGun == it && it.ammoInMag == 0) StartReload(it, w);
        }

        void ShootRay(Vector3 origin, Vector3 dir, WeaponDef w, ItemInstance it, float dmgMult)
        {
            float range = w.range;
            bool hit = Physics.Raycast(origin, dir, out var h, range, HitMask, QueryTriggerInteraction.Ignore);
            // Limits stillwater interception to the stretch before whatever the ray hit.
            float endDist = hit ? h.distance : range;
            var fields = StillwaterField.Active;
            // The first field in list order that intercepts takes the shot. The shot never reaches
            // the collider and gets no falloff, crit or procs.
            for (int f = 0; f < fields.Count; f++)
            {
                var field = fields[f];
                if (field == null) continue;
                if (field.Intercept(origin, dir, endDist, out Vector3 fp))
                {
                    var d = DamageInfo.Make(w.damage * dmgMult, w.KeyEnum, w.family, gameObject, Team.Player, fp, dir);
                    d.stagger = w.stagger; d.knockback = w.knockback;
                    d.weapon = it;
                    field.Capture(fp, d, w.TracerColor);
                    VFX.Tracer(origin, fp, w.TracerColor, w.family == "shotgun" ? 0.03f : 0.05f, 0.07f);
                    return;
                }
            }
            Vector3 end = hit ? h.point : origin + dir * range;
            VFX.Tracer(origin, end, w.TracerColor, w.family == "shotgun" ? 0.035f : w.family == "rifle" ? 0.04f : 0.06f, 0.06f);
            if (!hit) return;
            var target = h.collider.GetComponentInParent<Damageable>();
            // Only damageables outside the player team take the damage path. Everything else,
            // player-team objects included, gets an impact effect.
            if (target != null && target.team != Team.Player)
            {
                // With falloffStart 10, range 40 and a hit at 25 m: t = 15/30 = 0.5, so damage ×
                // 0.675. The Max(1, ...) avoids dividing by zero when falloffStart reaches range.
                float falloff = h.distance <= w.falloffStart ? 1f :
                    Mathf.Lerp(1f, 0.35f, (h.distance - w.falloffStart) / Mathf.Max(1f, range - w.falloffStart));
                var d = DamageInfo.Make(w.damage * dmgMult * falloff, w.KeyEnum, w.family, gameObject, Team.Player, h.point, dir);
                // A hit counts as a headshot, and so a guaranteed crit, if it strikes a collider
                // named Weakpoint or lands above 1.35 × aimHeight over the target's pivot.
                bool headshot = h.collider.name == "Weakpoint" || h.point.y > target.transform.position.y + target.aimHeight * 1.35f;
                d.crit = headshot || Random.value < PlayerStats.Get("critChance") + it.Affix("critChance");
                if (d.crit) d.amount *= w.critMult;
                d.stagger = w.stagger * (1f + PlayerStats.Get("stagger"));
                d.knockback = w.knockback;
                d.weapon = it;
                // Each status line overwrites the last, so a successful undertow roll replaces a
                // starbrand Mark. The Lumen revolver's 12% Mark is skipped on targets already
                // marked.
                if (it.HasProc("starbrand", out _) && d.crit) { d.applyStatus = "Marked"; d.statusTime = 6; }
                if (it.HasProc("undertow", out float und) && Random.value < und) { d.applyStatus = "Undertow"; d.statusTime = 2.5f; }
                if (w.KeyEnum == Key.Lumen && w.family == "revolver" && Random.value < 0.12f && !target.Has("Marked")) { d.applyStatus = "Marked"; d.statusTime = 6; }
                float dealt = target.Apply(d);
                // Chorus is earned per pellet that hits. A shotgun pellet earns 0.8, or 1.0 with a
                // 0.25 chorusGain bonus.
                AddChorus(1.6f * (w.family == "shotgun" ? 0.5f : 1f) * (1f + PlayerStats.Get("chorusGain")));
                if (it.HasProc("lifesteal", out float ls)) hp.Heal(dealt * ls);
                VFX.Blood(h.point, -dir, Defs.Hex(target.GetComponent<EnemyBase>()?.Def.color ?? "#b28cff"));
                AudioManager.Play(d.crit ? "crit" : "hit", h.point, d.crit ? 0.5f : 0.35f, Random.Range(0.95f, 1.1f));
                // A kill with resonantReload refills the magazine at once.
                if (target.IsDead && it.HasProc("resonantReload", out _)) it.ammoInMag = MagSize(w, it);
            }
            else
            {
                VFX.Impact(h.point, h.normal, w.TracerColor, w.family == "shotgun" ? 3 : 7, 9);
                var shootable = h.collider.GetComponentInParent<IShootable>();
                // Shootable objects get the weapon's base damage, without power, falloff or crit.
                shootable?.OnShot(DamageInfo.Make(w.damage, w.KeyEnum, w.family, gameObject, Team.Player, h.point, dir));
            }
        }

        /// <summary>Layers the player's shots can hit: the default layer and the enemy layer.</summary>
        public static int HitMask;
        /// <summary>
        /// Fire and Cast read HitMask, so it must be set here before any shot.
        /// </summary>
        void Awake() { HitMask = LayerMask.GetMask("Default", "Enemy"); }

        public void StartReload(ItemInstance it, WeaponDef w)
        {
            // A reload already running, or a missing gun, is ignored. A full magazine returns
            // below.
            if (reloadT > 0 || it == null || w == null) return;
            int mag = MagSize(w, it);
            if (it.ammoInMag >= mag) return;
            // Voice weapons never need reserve ammo; other weapons show a toast when the reserve
            // is empty.
            if (w.ammo != "voice" && S.Ammo(w.ammo) <= 0) { Events.RaiseToast("Out of " + AmmoName(w.ammo)); return; }
            // A 2 s reload with 0.25 from stats and 0.25 from the affix takes 2 / 1.5 ≈ 1.33 s.
            // The sound pitch rises as the reload gets shorter.
            reloadDur = reloadT = w.reloadTime / (1f + PlayerStats.Get("reload") + it.Affix("reload"));
            AudioManager.Play("reload", transform.position, 0.6f, 1.25f / reloadDur);
            pc.Avatar?.OnReload();
        }

        void FinishReload()
        {
            // Reads whichever gun is active when the timer ends.
            var it = ActiveGun;
            var w = it?.Weapon;
            if (w == null) return;
            int mag = MagSize(w, it);
            // With a 12-round magazine holding 3 and 5 in reserve: need 9, take 5, reserve 0,
            // magazine 8.
            int need = mag - Mathf.Max(0, it.ammoInMag);
            // Voice weapons refill completely without touching any reserve.
            if (w.ammo == "voice") { it.ammoInMag = mag; return; }
            int have = S.Ammo(w.ammo);
            int take = Mathf.Min(need, have);
            S.SetAmmo(w.ammo, have - take);
            it.ammoInMag = Mathf.Max(0, it.ammoInMag) + take;
        }

        /// <summary>
        /// Any ammo key not listed falls to the last name.
        /// </summary>
        public static string AmmoName(string a) => a switch
        {
            "shells" => "Tideshells", "chords" => "Chord rounds", "voice" => "Vesper's voice", _ => "Struck Notes"
        };

        void Melee()
        {
            if (meleeCd > 0) return;
            // With no melee item equipped, the first melee definition in Defs is used.
            var m = MeleeItem?.Melee ?? Defs.Melee.Values.FirstOrDefault();
            if (m == null) return;
            // Swinging cancels any gun reload without moving ammo.
            lastAttack = Time.time; reloadT = 0;
            var target = FindMeleeTarget(5.5f, 75f);
            // The target search reaches 5.5 m, but a Crescendo target must be within 4.5 m to
            // trigger a Coda instead of a normal swing.
            if (target != null && target.Health.Has("Crescendo") && Vector3.Distance(target.transform.position, transform.position) < 4.5f)
            { StartCoroutine(Coda(target, m)); return; }
            // Within the combo timer the index steps forward and wraps; otherwise it restarts.
            // With 3 hits it runs 0, 1, 2, 0.
            comboIdx = comboTimer > 0 ? (comboIdx + 1) % m.comboHits : 0;
            comboTimer = m.comboWindow + m.swingTime;
            // The last hit of the combo has a 35% longer cooldown.
            meleeCd = m.swingTime * (comboIdx == m.comboHits - 1 ? 1.35f : 1f);
            // Every swing opens a parry window, which TryParry consumes.
            parryT = m.parryWindow + PlayerStats.Get("parryWindow");
            if (target != null)
            {
                Vector3 to = target.transform.position - transform.position; to.y = 0;
                // A target farther than 1.6 m pulls the player in with an impulse of min(lunge ×
                // 4, distance × 5).
                if (to.magnitude > 1.6f) pc.AddImpulse(to.normalized * Mathf.Min(m.lunge * 4, to.magnitude * 5));
                // Eases the camera 15% of the way toward the target's bearing.
                CameraRig.I.yaw = Mathf.LerpAngle(CameraRig.I.yaw, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 0.15f);
            }
            pc.Avatar?.OnMelee(comboIdx);
            AudioManager.Play("swing", transform.position, 0.7f, 0.9f + comboIdx * 0.12f);
            // The combo index is passed in so later swings cannot change this hit.
            StartCoroutine(MeleeHit(m, comboIdx));
        }

        IEnumerator MeleeHit(MeleeDef m, int idx)
        {
            // Damage lands 40% of the way through the swing.
            yield return new WaitForSeconds(m.swingTime * 0.4f);
            bool finisher = idx == m.comboHits - 1;
            Vector3 origin = transform.position + Vector3.up * 1.1f;
            int hits = 0;
            float power = (MeleeItem?.PowerMult ?? 1f) * (1f + PlayerStats.Get("meleeDmg") + (MeleeItem?.Affix("meleeDmg") ?? 0)) * (finisher ? 1.8f : 1f);
            // Iterates a copy, so changes to EnemyBase.All during damage cannot disturb the loop.
            foreach (var e in EnemyBase.All.ToArray())
            {
                if (e == null || e.Health.IsDead) continue;
                Vector3 to = e.Health.AimPoint - origin;
                // Reach adds the enemy's scaled radius. Distance is checked in 3D, then the arc
                // check uses the flattened direction.
                float reach = m.range + e.Def.radius * e.Def.scale;
                if (to.magnitude > reach) continue;
                to.y = 0;
                if (Vector3.Angle(transform.forward, to) > m.arc * 0.5f) continue;
                var d = DamageInfo.Make(m.damage * power, m.KeyEnum, "melee", gameObject, Team.Player, e.Health.AimPoint, to);
                d.stagger = m.stagger * (finisher ? 2 : 1) * (1f + PlayerStats.Get("stagger"));
                d.knockback = finisher ? 9 : 3;
                e.Health.Apply(d);
                VFX.Impact(e.Health.AimPoint, -to.normalized, new Color(1, 0.85f, 0.5f), 10, 7f);
                hits++;
            }
            // World shootables in a 1.4 m sphere ahead are struck with base damage, triggers
            // included. They do not count as hits.
            foreach (var o in UnityEngine.Physics.OverlapSphere(origin + transform.forward * 1.2f, 1.4f, CameraRig.WorldMask, QueryTriggerInteraction.Collide))
                o.GetComponentInParent<IShootable>()?.OnShot(DamageInfo.Make(m.damage, m.KeyEnum, "melee", gameObject, Team.Player, o.transform.position, transform.forward));
            if (hits > 0)
            {
                AudioManager.Play("slash", origin, 0.8f, Random.Range(0.95f, 1.1f));
                // Each enemy struck gives 7 Chorus, before the gain bonus.
                AddChorus(7 * hits * (1f + PlayerStats.Get("chorusGain")));
                CameraRig.Shake(finisher ? 0.25f : 0.12f);
                StartCoroutine(HitStop(finisher ? 0.07f : 0.035f));
            }
        }

        IEnumerator HitStop(float t)
        {
            // Skips the freeze when time is already slowed, so it does not undo a parry or Coda
            // slow-down.
            if (Time.timeScale < 0.99f) yield break;      // don't fight the parry slow motion
            Time.timeScale = 0.05f;
            yield return new WaitForSecondsRealtime(t);
            // Time is not restored while paused.
            if (!Game.Paused) Time.timeScale = 1f;
        }

        EnemyBase FindMeleeTarget(float range, float angle)
        {
            EnemyBase best = null; float bestScore = 999;
            // Aims along the camera's yaw when a camera rig exists; otherwise uses the player's
            // facing.
            var aimDir = CameraRig.I ? Quaternion.Euler(0, CameraRig.I.yaw, 0) * Vector3.forward : transform.forward;
            foreach (var e in EnemyBase.All)
            {
                if (e == null || e.Health.IsDead) continue;
                Vector3 to = e.transform.position - transform.position; to.y = 0;
                float d = to.magnitude;
                if (d > range) continue;
                float ang = Vector3.Angle(aimDir, to);
                if (ang > angle) continue;
                // Distance plus 0.05 per degree of angle. An enemy 3 m away at 40° scores 5, so
                // one 4 m away dead ahead (score 4) wins.
                float score = d + ang * 0.05f;
                if (score < bestScore) { bestScore = score; best = e; }
            }
            return best;
        }

        /// <summary>An enemy's attack landed. Returns true if a perfect parry negated it.</summary>
        public bool TryParry(GameObject attacker, Vector3 from)
        {
            // Parrying zeroes the window, so one swing can parry at most one attack.
            if (parryT <= 0) return false;
            parryT = 0;
            AudioManager.Play("parry", transform.position + Vector3.up, 1f, 1f);
            VFX.Burst(transform.position + Vector3.up * 1.2f + transform.forward * 0.6f, new Color(1, 0.9f, 0.55f), 1.2f, 30);
            Rendering.Flash(0.6f);
            AddChorus(30);
            Events.RaiseToast("PARRY — Chorus surges");
            var e = attacker ? attacker.GetComponentInParent<EnemyBase>() : null;
            if (e != null) e.ForceStagger(1.6f);
            StartCoroutine(HitStop(0.12f));
            return true;
        }

        IEnumerator Coda(EnemyBase target, MeleeDef m)
        {
            // Melee is locked for 0.8 s and the player is invulnerable until the coroutine ends.
            // The waits use real time because timeScale is lowered to 0.25.
            meleeCd = 0.8f;
            hp.invulnerable = true;
            Vector3 to = target.transform.position - transform.position; to.y = 0;
            // Places the player 1.4 m short of the target, facing it.
            pc.Teleport(target.transform.position - to.normalized * 1.4f, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg);
            pc.Avatar?.OnMelee(2);
            Time.timeScale = 0.25f;
            AudioManager.Play("parry", target.Health.AimPoint, 0.8f, 0.7f);
            yield return new WaitForSecondsRealtime(0.18f);
            if (target != null && !target.Health.IsDead)
            {
                // Damage is the target's current health plus one, flagged harmonic.
                var d = DamageInfo.Make(target.Health.health + 1, Key.Lumen, "melee", gameObject, Team.Player, target.Health.AimPoint, to);
                d.harmonic = true;
                target.Health.Apply(d);
                VFX.Burst(target.Health.AimPoint, new Color(1, 0.8f, 0.35f), 2.5f, 60);
                AudioManager.Play("harmonic", target.Health.AimPoint, 1f, 1.2f);
                CameraRig.Shake(0.45f);
                // Heals 12% of max health plus the codaHeal stat.
                hp.Heal(hp.maxHealth * (0.12f + PlayerStats.Get("codaHeal")));
                AddChorus(25);
                var wgun = ActiveGun?.Weapon;
                // Adds half a magazine to the reserve, at least 2. A 12-round gun gives 6; a
                // 3-round gun gives 2, since 3/2 truncates to 1.
                if (wgun != null && wgun.ammo != "voice") S.SetAmmo(wgun.ammo, S.Ammo(wgun.ammo) + Mathf.Max(2, wgun.magazine / 2));
                VFX.FloatText(transform.position + Vector3.up * 2.2f, "CODA", new Color(1, 0.82f, 0.4f), 1.6f);
            }
            yield return new WaitForSecondsRealtime(0.12f);
            if (!Game.Paused) Time.timeScale = 1f;
            // Invulnerability ends even if the target died before the strike.
            hp.invulnerable = false;
        }

        public void AddChorus(float v) => Chorus = Mathf.Clamp(Chorus + v, 0, MaxChorus);

        /// <summary>
        /// Returns null with no state, a slot past the array, an empty entry or an unknown cantrip
        /// key.
        /// </summary>
        public CantripDef CantripIn(int slot) => S?.cantrips != null && slot < S.cantrips.Length &&
            !string.IsNullOrEmpty(S.cantrips[slot]) && Defs.Cantrips.TryGetValue(S.cantrips[slot], out var c) ? c : null;

        void Cast(int slot)
        {
            var c = CantripIn(slot);
            if (c == null) return;
            if (c.kind == "stillwater" && StillwaterField.Active.Count > 0)
            { StillwaterField.ReleaseAll(); return; }   // recasting ends the held stillness
            if (CantripCd[slot] > 0) return;
            if (Chorus < c.cost) { Events.RaiseToast("Not enough Chorus"); AudioManager.Play2D("dry", 0.5f, 0.6f); return; }
            Chorus -= c.cost;
            // Cooldown reduction is capped at 50%: a 10 s cooldown with 0.7 reduction becomes 5 s.
            CantripCd[slot] = c.cooldown * (1f - Mathf.Clamp(PlayerStats.Get("cooldown"), 0f, 0.5f));
            lastAttack = Time.time;
            float power = 1f + PlayerStats.Get("spellDmg");
            var rig = CameraRig.I;
            Vector3 src = pc.Avatar ? pc.Avatar.LeftHandPos : transform.position + Vector3.up * 1.4f;
            Vector3 aim = rig.AimPoint(80f, HitMask, out _, out _);
            pc.Avatar?.OnCast(c);
            switch (c.kind)
            {
                case "starlance":
                {
                    Vector3 fire = (aim - src).normalized;
                    var info = DamageInfo.Make(c.damage * power, c.KeyEnum, "spell", gameObject, Team.Player, src, fire);
                    info.applyStatus = "Marked"; info.statusTime = c.duration; info.stagger = 25;
                    Projectile.Spawn(src, fire * c.speed, info, 0.35f, Defs.KeyColor(c.KeyEnum), 2, 0f, 3f, 0.55f, "star", 0f);
                    AudioManager.Play("lumen", src, 0.9f, 1f);
                    break;
                }
                case "undertow":
                {
                    Vector3 pos = aim;
                    // The well is pulled back to at most 28 m from the player along the aim line.
                    if (Vector3.Distance(pos, transform.position) > 28) pos = transform.position + (aim - transform.position).normalized * 28;
                    UndertowWell.Spawn(pos, c, power);
                    AudioManager.Play("tide", pos, 1f, 1f);
                    break;
                }
                case "stillwater":
                {
                    Vector3 origin = transform.position + Vector3.up * 1.3f;
                    Vector3 raw = aim - origin;
                    // The field is placed 55% of the way to the aim point, clamped to 5–8 m. Aim
                    // 20 m away gives 11, so 8; aim 6 m away gives 3.3, so 5.
                    float dist = Mathf.Clamp(raw.magnitude * 0.55f, 5f, 8f);
                    Vector3 pos = origin + raw.normalized * dist;
                    StillwaterField.Spawn(pos, c, power);
                    AudioManager.Play("tense", pos, 1f, 1f);
                    break;
                }
            }
        }

        public void RefillAll()
        {
            // Only fills magazines; reserve ammo is left unchanged.
            foreach (var g in S.guns)
            {
                var it = S.Find(g); var w = it?.Weapon;
                if (w != null) it.ammoInMag = MagSize(w, it);
            }
        }
    }
}
