/*
 * Builds and drives the player's visible figure. Awake spawns a rigged model under a child
 * "Avatar" root, or a blocky primitive figure if none is found, looks up its arm, hand, spine and
 * head bones, dyes the coat and adds a glow light. Combat code calls SetGun and SetMelee to swap
 * the held models, and the On* hooks to start one-shot clips and timers. Update counts those
 * timers down, picks the looping locomotion clip and scales the light by chorus. LateUpdate runs
 * after animation, bending the spine and right arm toward the camera aim point and placing the gun
 * and the swinging blade from those timers.
 */
using UnityEngine;

namespace Talsaro
{
    /// <summary>
    /// The playable figure. Loads the "reprise" humanoid with its animation clips
    /// and parents gun and blade models to it. Falls back to a primitive figure
    /// if the model is missing.
    /// </summary>
    public class PlayerAvatar : MonoBehaviour
    {
        /// <summary>
        /// Indexed by the saved glow choice modulo 4, in the same order as GlowNames.
        /// </summary>
        public static readonly Color[] GlowColors =
        {
            new Color(0.30f, 0.85f, 1.00f),
            new Color(1.00f, 0.75f, 0.35f),
            new Color(0.80f, 0.45f, 1.00f),
            new Color(0.45f, 1.00f, 0.60f)
        };
        /// <summary>
        /// Multiplied onto each material's _BaseColor; entry 0 is white and changes nothing, and
        /// values above 1 brighten a channel (Ember raises red by 10%).
        /// </summary>
        public static readonly Color[] CoatDyes =
        {
            Color.white, new Color(1.1f, 0.8f, 0.75f),
            new Color(0.75f, 1.05f, 1.0f), new Color(0.85f, 0.85f, 0.88f)
        };
        /// <summary>
        /// Parallel to GlowColors and CoatDyes by index.
        /// </summary>
        public static readonly string[] GlowNames = { "Overtide Cyan", "Celestial Gold", "Rift Violet", "Verdant Green" };
        public static readonly string[] DyeNames = { "Midnight", "Ember", "Verdigris", "Ash" };

        PlayerController _pc;
        /// <summary>
        /// Fetches the PlayerController once and caches it, fetching again if the cached reference
        /// reads as null.
        /// </summary>
        PlayerController pc => _pc ? _pc : (_pc = GetComponent<PlayerController>());

        Transform root, model, spine, head;
        ClipAnimator anim;          // null when using the fallback puppet
        /// <summary>
        /// Any bone may stay null (the primitive figure never sets rFore), so every use below
        /// checks first.
        /// </summary>
        Transform rUpper, rFore, rHand, lHand;

        GameObject gunObj;
        float gunLength = 0.5f;
        /// <summary>
        /// Muzzle in the gun holder's local space; SetGun replaces it for each weapon.
        /// </summary>
        Vector3 gunMuzzleLocal = new Vector3(0, 0, 0.5f);
        GameObject bladeObj;
        /// <summary>
        /// meleeShowT counts down from 0.55 and castT from 0.45, both going negative when idle;
        /// recoilT eases from 1 to 0 in 0.125 s; aimW blends aiming from 0 to 1.
        /// </summary>
        float aimW, meleeShowT, castT, recoilT;
        Light collar;

        /// <summary>World point for muzzle flashes / tracers — follows the current gun.</summary>
        public Vector3 MuzzlePos
        {
            get
            {
                // Taken from the gun holder so recoil and aim motion carry the flash; without a
                // gun it uses the hand, or a point 1.4 m up, pushed half a metre forward.
                if (gunObj) return gunObj.transform.TransformPoint(gunMuzzleLocal);
                return (rHand ? rHand.position : transform.position + Vector3.up * 1.4f) + transform.forward * 0.5f;
            }
        }

        /// <summary>Spell cast point at the off-hand.</summary>
        public Vector3 LeftHandPos =>
            lHand ? lHand.position + transform.forward * 0.2f
                  : transform.position + Vector3.up * 1.3f + transform.right * -0.35f + transform.forward * 0.4f;

        /// <summary>
        /// The model must exist before the coat dye and the light's parenting, which both read it.
        /// </summary>
        void Awake()
        {
            root = new GameObject("Avatar").transform; root.SetParent(transform, false);
            // A null result sends Awake to BuildFallback instead.
            var fig = ModelLib.Spawn("reprise", root, 1.8f, true);
            if (fig != null)
            {
                model = fig.transform;
                var clips = ModelLib.Clips("reprise");
                var animator = fig.GetComponentInChildren<Animator>() ?? fig.AddComponent<Animator>();
                // With no clips anim stays null, so the On* hooks do nothing and Update bobs the
                // model procedurally instead.
                if (clips.Length > 0)
                {
                    anim = animator.gameObject.AddComponent<ClipAnimator>();
                    anim.Init(clips);
                }
                // Each lookup tries several bone naming schemes; a miss leaves the field null.
                rUpper = ModelLib.FindBone(model, "RightArm", "upperarm_r", "r_upperarm", "rightupperarm");
                rFore  = ModelLib.FindBone(model, "RightForeArm", "lowerarm_r", "r_forearm", "rightlowerarm");
                rHand  = ModelLib.FindBone(model, "RightHand", "hand_r", "r_hand");
                lHand  = ModelLib.FindBone(model, "LeftHand", "hand_l", "l_hand");
                spine  = ModelLib.FindBone(model, "Spine1", "Spine", "spine_01", "chest");
                head   = ModelLib.FindBone(model, "Head", "head");
            }
            else
            {
                BuildFallback();
            }

            // Coat recolour for both the reprise and the fallback figure.
            var st = Game.State;
            // Dye 0 is skipped; larger values wrap, so coatColor 5 picks index 1 (Ember).
            // Renderer.materials yields per-renderer material instances.
            if (st != null && model != null && st.coatColor > 0)
            {
                foreach (var rd in model.GetComponentsInChildren<Renderer>())
                    foreach (var m in rd.materials)
                        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", m.GetColor("_BaseColor") * CoatDyes[st.coatColor % 4]);
            }

            // Sits on the head bone's origin when found, otherwise 1.55 m up on the root; a null
            // game state picks glow 0.
            collar = new GameObject("CollarGlow").AddComponent<Light>();
            collar.transform.SetParent(head ? head : root, false);
            collar.transform.localPosition = head ? Vector3.zero : Vector3.up * 1.55f;
            collar.type = LightType.Point; collar.range = 2.2f; collar.intensity = 1.2f;
            collar.shadows = LightShadows.None;
            collar.color = GlowColors[(st?.glowColor ?? 0) % 4];
        }

        /// <summary>
        /// Sets model, rUpper, rHand and lHand but not rFore, spine or head, so LateUpdate skips
        /// the spine bend and forearm step and the light goes on the root.
        /// </summary>
        void BuildFallback()
        {
            // Blocky figure used when the model is missing.
            // Undyed: the coat recolour after the build dyes it once.
            var cloth = Mats.Lit(new Color(0.08f, 0.11f, 0.28f), 0f, 0.35f);
            var ornate = Mats.Lit(new Color(0.9f, 0.7f, 0.3f), 1f, 0.6f);
            var skin = Mats.Lit(new Color(0.95f, 0.93f, 0.88f), 0f, 0.8f);
            var hairMat = Mats.Lit(new Color(0.85f, 0.85f, 0.9f), 0f, 0.5f);
            var boot = Mats.Lit(new Color(0.08f, 0.08f, 0.09f), 0.2f, 0.4f);
            var fig = new GameObject("Figure").transform; fig.SetParent(root, false); model = fig;
            ModelLib.Prim(PrimitiveType.Capsule,  fig, new Vector3(0, 1.15f, 0), new Vector3(0.48f, 0.42f, 0.32f), cloth, null, false);
            ModelLib.Prim(PrimitiveType.Cylinder, fig, new Vector3(0, 0.75f, 0), new Vector3(0.50f, 0.28f, 0.36f), cloth, null, false);
            ModelLib.Prim(PrimitiveType.Capsule,  fig, new Vector3(-0.12f, 0.4f, 0), new Vector3(0.14f, 0.42f, 0.14f), boot, null, false);
            ModelLib.Prim(PrimitiveType.Capsule,  fig, new Vector3(0.12f, 0.4f, 0), new Vector3(0.14f, 0.42f, 0.14f), boot, null, false);
            ModelLib.Prim(PrimitiveType.Sphere,   fig, new Vector3(0, 1.62f, 0), new Vector3(0.24f, 0.27f, 0.25f), skin, null, false);
            ModelLib.Prim(PrimitiveType.Sphere,   fig, new Vector3(0, 1.72f, -0.03f), new Vector3(0.27f, 0.17f, 0.28f), hairMat, null, false);
            ModelLib.Prim(PrimitiveType.Cube,     fig, new Vector3(0, 1.32f, 0.17f), new Vector3(0.36f, 0.04f, 0.02f), ornate, null, false);
            // Emissive strip tinted with the chosen glow colour, built here because Awake's dye
            // only touches _BaseColor.
            ModelLib.Prim(PrimitiveType.Cube, fig, new Vector3(0, 1.50f, 0.12f), new Vector3(0.20f, 0.05f, 0.05f),
                Mats.Emissive(Color.black, GlowColors[(Game.State?.glowColor ?? 0) % 4], 3f, 0f, 0.5f));
            var ra = new GameObject("RightArm").transform; ra.SetParent(fig, false); ra.localPosition = new Vector3(0.30f, 1.38f, 0);
            ModelLib.Prim(PrimitiveType.Capsule, ra, new Vector3(0, -0.25f, 0), new Vector3(0.12f, 0.28f, 0.12f), cloth, null, false);
            // Hands hang 0.55 m below each shoulder pivot, so rotating the arm pivot swings the
            // hand; LateUpdate aims from rUpper to rHand here.
            var rh = new GameObject("RightHand").transform; rh.SetParent(ra, false); rh.localPosition = new Vector3(0, -0.55f, 0);
            rUpper = ra; rHand = rh;
            var la = new GameObject("LeftArm").transform; la.SetParent(fig, false); la.localPosition = new Vector3(-0.30f, 1.38f, 0);
            ModelLib.Prim(PrimitiveType.Capsule, la, new Vector3(0, -0.25f, 0), new Vector3(0.12f, 0.28f, 0.12f), cloth, null, false);
            lHand = new GameObject("LeftHand").transform; lHand.SetParent(la, false); lHand.localPosition = new Vector3(0, -0.55f, 0);
            foreach (var r in fig.GetComponentsInChildren<Renderer>())
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        }

        /// <summary>Parent the current gun's model to the hand bone (replaces previous).</summary>
        public void SetGun(WeaponDef w)
        {
            // The old holder is always removed; a null weapon leaves no gun, and MuzzlePos falls
            // back to the hand.
            if (gunObj) Destroy(gunObj);
            gunObj = null;
            if (w == null) return;
            // reach depends on the weapon family
            float reach;
            // Families not listed get the short 0.42 m reach.
            switch (w.family)
            {
                case "shotgun": reach = 0.85f; break;
                case "rifle":   reach = 0.95f; break;
                case "heavy":   reach = 1.10f; break;
                default:        reach = 0.42f; break;
            }
            gunLength = reach;

            var holder = new GameObject("Gun_" + w.id);
            holder.transform.SetParent(root, false);
            var m = ModelLib.Spawn(w.model, holder.transform, 0f, true);
            if (m != null)
            {
                // OrientWeapon returns the muzzle point; it is given 82% of reach, e.g. 0.779 for
                // a rifle.
                gunMuzzleLocal = ModelLib.OrientWeapon(m, holder.transform, reach * 0.82f);
            }
            else
            {
                // Primitive fallback if a weapon model is ever missing.
                var gun = Mats.Lit(new Color(0.08f, 0.08f, 0.10f), 0.9f, 0.7f);
                var brass = Mats.Lit(new Color(0.85f, 0.65f, 0.3f), 1f, 0.6f);
                // A shotgun's barrel is 1.6 times as thick, not longer.
                float bore = w.family == "shotgun" ? 0.08f : 0.05f;
                // A Unity cylinder is 2 units tall, so y scale reach*0.5 gives length reach;
                // centred at reach*0.5 and turned onto z, a heavy barrel spans z 0 to 1.10 with
                // its muzzle at 1.12.
                ModelLib.Prim(PrimitiveType.Cylinder, holder.transform, new Vector3(0, 0.03f, reach * 0.5f), new Vector3(bore, reach * 0.5f, bore), gun, Quaternion.Euler(90, 0, 0));
                ModelLib.Prim(PrimitiveType.Cube, holder.transform, new Vector3(0, 0, 0.05f), new Vector3(0.07f, 0.12f, 0.20f), brass);
                ModelLib.Prim(PrimitiveType.Cube, holder.transform, new Vector3(0, -0.09f, -0.03f), new Vector3(0.05f, 0.14f, 0.07f), Mats.Lit(new Color(0.5f, 0.35f, 0.25f), 0f, 0.4f), Quaternion.Euler(-15, 0, 0));
                ModelLib.Prim(PrimitiveType.Cube, holder.transform, new Vector3(0, .07f, reach * 0.4f), new Vector3(0.015f, 0.015f, reach * 0.6f), Mats.Emissive(Color.black, w.TracerColor, 3f, 0f, 0.5f));
                gunMuzzleLocal = new Vector3(0, 0.03f, reach + 0.02f);
            }
            // The holder hangs from root, not the hand; LateUpdate repositions it at the hand
            // every frame.
            gunObj = holder;
        }

        public void SetMelee(MeleeDef m)
        {
            if (bladeObj) Destroy(bladeObj);
            // A holder is built even for a null MeleeDef, so the primitive blade below is used
            // then too.
            bladeObj = new GameObject("Blade"); bladeObj.transform.SetParent(root, false);
            var blade = m != null ? ModelLib.Spawn(m.model, bladeObj.transform, 0f, true) : null;
            if (blade != null)
            {
                ModelLib.OrientWeapon(blade, bladeObj.transform, 1.0f);
            }
            else
            {
                ModelLib.Prim(PrimitiveType.Cube, bladeObj.transform, new Vector3(0, 0, 0.55f), new Vector3(0.05f, 0.012f, 0.95f),
                    Mats.Emissive(new Color(0.75f, 0.8f, 0.9f), new Color(0.6f, 0.75f, 1f), 0.6f, 1f, 0.9f));
                ModelLib.Prim(PrimitiveType.Cube, bladeObj.transform, new Vector3(0, 0, 0.05f), new Vector3(0.22f, 0.04f, 0.12f), Mats.Lit(new Color(0.45f, 0.08f, 0.1f), 0f, 0.4f));
                ModelLib.Prim(PrimitiveType.Cube, bladeObj.transform, new Vector3(0, 0, -0.07f), new Vector3(0.035f, 0.035f, 0.18f), Mats.Lit(new Color(0.15f, 0.1f, 0.08f), 0f, 0.3f));
            }
            // Hidden until OnMelee sets meleeShowT; LateUpdate toggles it from then on.
            bladeObj.SetActive(false);
        }

        /// <summary>
        /// recoilT of 1 pitches the gun up to 14 degrees and pulls it 5 cm back in LateUpdate,
        /// decaying in Update.
        /// </summary>
        public void OnFire(WeaponDef w) => recoilT = 1f;
        public void OnReload()
        {
            // The locomotion clip is chosen at call time as the clip to return to.
            anim?.PlayOnce("reload", Locomotion(), 0.1f);
        }

        public void OnMelee(int combo)
        {
            meleeShowT = 0.55f;
            // Combo step 2 plays attack2 and every other step plays attack.
            anim?.PlayOnce(combo == 2 ? "attack2" : "attack", Locomotion(), 0.05f, 1.5f);
        }

        public void OnCast(CantripDef c)
        {
            castT = 0.45f;
            anim?.PlayOnce("cast", Locomotion(), 0.08f, 1.4f);
            // Burst at the off-hand cast point, coloured by the cantrip's key.
            VFX.Burst(LeftHandPos, Defs.KeyColor(c.KeyEnum), 0.5f, 14);
        }

        public void OnDash() => anim?.PlayOnce("dash", Locomotion(), 0.05f);

        /// <summary>
        /// Neither clip is in Update's busy list, so while alive Update keeps calling Play with the
        /// locomotion clip; death holds because Update returns once IsDead.
        /// </summary>
        public void OnJump() => anim?.Play("jump", 0.1f);
        public void OnDeath() => anim?.Play("death", 0.1f);

        // ------------------------------------------------------------------
        string Locomotion()
        {
            // Airborne always means fall; otherwise speed picks the clip, e.g. Speed01 0.6 gives
            // run and 0.08 or less gives idle.
            if (!pc.Grounded) return "fall";
            float s = pc.Speed01;
            if (s > 0.85f) return "sprint";
            if (s > 0.55f) return "run";
            if (s > 0.08f) return "walk";
            return "idle";
        }

        void Update()
        {
            // Dead or unwired players stop here, freezing the timers and the light.
            if (pc == null || pc.Health == null) return;
            if (pc.Health.IsDead) return;
            meleeShowT -= Time.deltaTime;
            castT -= Time.deltaTime;
            recoilT = Mathf.MoveTowards(recoilT, 0f, Time.deltaTime * 8f);

            if (anim != null)
            {
                // while attacking/casting/reloading the abilities manage the animation —
                // otherwise the locomotion loop would steal it back the next frame
                string cur = anim.Current;
                bool busy = cur == "attack" || cur == "attack2" || cur == "cast" || cur == "dash" || cur == "reload";
                // Locomotion resumes when no ability clip plays, or when an attack or cast clip's
                // timers have both run out; reload and dash are never cut short here. Playback
                // speed follows Speed01, e.g. 0.5 gives 1.075.
                if (!busy || (busy && meleeShowT <= 0f && castT <= 0f && cur != "reload" && cur != "dash"))
                    anim.Play(Locomotion(), 0.18f, Mathf.Lerp(0.9f, 1.25f, pc.Speed01));
            }
            else if (model != null)
            {
                float s = pc.Speed01;
                // Without clips, the model hops up to 6 cm about 3.5 times a second, leans forward
                // up to 8 degrees, tips 10 degrees back during melee and sways 3 degrees, all
                // scaled by speed.
                model.localPosition = Vector3.up * Mathf.Abs(Mathf.Sin(Time.time * 11f)) * 0.06f * s;
                model.localRotation = Quaternion.Euler(s * 8f + (meleeShowT > 0 ? -10 : 0), 0f, Mathf.Sin(Time.time * 11f) * 3f * s);
            }

            // Full chorus lifts intensity from 1 to 3.5; MaxChorus is floored at 1 so a zero
            // maximum cannot divide by zero.
            collar.intensity = 1f + (pc.Combat ? pc.Combat.Chorus / Mathf.Max(1f, pc.Combat.MaxChorus) * 2.5f : 0f);
        }

        /// <summary>
        /// Gun arms: bend the spine and right arm toward the camera aim point, blended
        /// in by the aim weight, then place the gun and the swinging blade.
        /// </summary>
        void LateUpdate()
        {
            if (pc == null || pc.Combat == null || CameraRig.I == null) return;
            // Melee, dashing or death drop the aim blend even while the combat code reports
            // aiming.
            bool aiming = pc.Combat.AimingOrFiring && meleeShowT <= 0f && !pc.Dashing && !pc.Health.IsDead;
            aimW = Mathf.MoveTowards(aimW, aiming ? 1f : 0f, Time.deltaTime * 8f);

            // Aim point from the camera, up to 80 units, against the combat hit mask.
            Vector3 aimP = CameraRig.I.AimPoint(80f, PlayerCombat.HitMask, out _, out _);

            // aim pitch through the spine
            if (spine && aimW > 0)
            {
                float p = CameraRig.I.pitch;
                // Adds 45% of camera pitch about the body's right axis on top of the current pose,
                // e.g. 20 degrees of pitch at full aim tilts the spine 9 degrees.
                spine.rotation = Quaternion.AngleAxis(p * 0.45f * aimW, transform.right) * spine.rotation;
            }
            // right arm toward aim point
            if (rUpper && rHand && aimW > 0.01f)
            {
                // The upper arm turns by the rotation from its current direction (to the forearm
                // joint, or the hand without one) to the aim point, blended from none by aimW; the
                // forearm is measured after that turn has moved it.
                Vector3 curDir = ((rFore ? rFore : rHand).position - rUpper.position).normalized;
                Vector3 reqDir = (aimP - rUpper.position).normalized;
                rUpper.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(curDir, reqDir), aimW) * rUpper.rotation;
                if (rFore)
                {
                    Vector3 curF = (rHand.position - rFore.position).normalized;
                    Vector3 reqF = (aimP - rFore.position).normalized;
                    rFore.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(curF, reqF), aimW) * rFore.rotation;
                }
            }

            Vector3 handPos = rHand ? rHand.position : transform.position + Vector3.up * 1.3f + transform.right * 0.3f;
            Vector3 aimDir = (aimP - handPos).normalized;
            // Rest direction: body forward tipped 55 degrees downward.
            Vector3 idleDir = Quaternion.AngleAxis(55f, transform.right) * transform.forward;

            if (gunObj)
            {
                // The gun hides whenever the blade shows.
                gunObj.SetActive(meleeShowT <= 0f);
                // The 0.15 floor keeps the gun leaning slightly toward the aim point even at rest.
                Vector3 fwd = Vector3.Slerp(idleDir, aimDir, Mathf.Max(aimW, 0.15f));
                Quaternion gr = Quaternion.LookRotation(fwd, Vector3.up) * Quaternion.Euler(-recoilT * 14f, 0, 0);
                // Offset 2 cm up and 5 cm forward along the gun, with recoil pulling the forward
                // offset to zero.
                gunObj.transform.SetPositionAndRotation(handPos + gr * new Vector3(0f, 0.02f, 0.05f - recoilT * 0.05f), gr);
            }

            if (bladeObj)
            {
                bladeObj.SetActive(meleeShowT > 0f);
                if (meleeShowT > 0f)
                {
                    // Progress runs 0 to 1 over the 0.55 s window; the sweep ends at t 0.625, e.g.
                    // meleeShowT 0.275 gives t 0.5, clamped 0.8, smoothed 0.896.
                    float t = 1f - meleeShowT / 0.55f;
                    int combo = pc.Combat.ComboIndex;
                    // Even combo steps sweep from -110 to 80 degrees and odd ones from 110 to -80;
                    // step 2 uses the sweep as pitch for a vertical swing, the others as yaw with
                    // a 75 degree roll.
                    float sweep = Mathf.Lerp(combo % 2 == 0 ? -110f : 110f, combo % 2 == 0 ? 80f : -80f,
                        Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t * 1.6f)));
                    Quaternion sr = Quaternion.Euler(0, transform.eulerAngles.y, 0)
                        * Quaternion.Euler(combo == 2 ? sweep * 0.6f - 20f : 10f, combo == 2 ? 0f : sweep, combo == 2 ? 0f : 75f * (combo % 2 == 0 ? 1 : -1));
                    // The blade is placed at a fixed point in front of the body, not at the hand
                    // bone.
                    Vector3 hand = transform.position + Vector3.up * 1.25f + transform.forward * 0.35f;
                    bladeObj.transform.SetPositionAndRotation(hand, sr);
                    // A trail is emitted 0.9 m along the blade only in the middle of the swing, t
                    // from 0.15 to 0.6.
                    if (t > 0.15f && t < 0.6f)
                        VFX.Trail(bladeObj.transform.position + bladeObj.transform.forward * 0.9f, new Color(1f, 0.85f, 0.55f), 0.35f);
                }
            }
        }
    }
}
