/*
 * Drives the player character once per frame. It reads movement relative to the camera yaw, spends
 * and recharges dash charges, handles ground and air jumps with coyote time and input buffering,
 * applies gravity and moves the CharacterController. It then turns the body, plays footsteps,
 * records a safe ground position to return to after a fall, and picks the nearby interactable in
 * focus. Velocity lives in vel; dashes, jumps, gravity and AddImpulse all change it before the one
 * CC.Move call.
 */
using UnityEngine;

namespace Talsaro
{
    [RequireComponent(typeof(CharacterController))]
    public class PlayerController : MonoBehaviour
    {
        public CharacterController CC { get; private set; }
        /// <summary>
        /// These use Unity's overloaded bool test, so a destroyed or missing component is looked up
        /// again on the next access.
        /// </summary>
        private Damageable _health; public Damageable Health => _health ? _health : (_health = GetComponent<Damageable>());
        private PlayerCombat _combat; public PlayerCombat Combat => _combat ? _combat : (_combat = GetComponent<PlayerCombat>());
        private PlayerAvatar _avatar; public PlayerAvatar Avatar => _avatar ? _avatar : (_avatar = GetComponent<PlayerAvatar>());
        public Vector3 Velocity => vel;
        public bool Grounded { get; private set; }
        public bool Dashing => dashT > 0f;
        public bool Invulnerable => iframes > 0f;
        public float DashCharges => dashCharges;
        public float Speed01 { get; private set; }
        public float FaceYaw { get; private set; }

        /// <summary>
        /// Horizontal velocity is eased toward input each frame; the vertical part is set by jumps
        /// and gravity.
        /// </summary>
        private Vector3 vel;
        private float dashT, iframes;
        /// <summary>
        /// Charges start full at 3 and are float, though they only ever move by whole steps.
        /// </summary>
        private float dashCharges = 3f, dashRecharge;
        private float coyote, jumpBuffer;
        private int airJumps;
        private Vector3 dashDir;
        public float Slow = 1f;
        private float stepDist;
        public Interactable Focus { get; private set; }

        void Awake() { CC = GetComponent<CharacterController>(); lastSafe = transform.position; }

        private Vector3 lastSafe;
        private float safeTimer;

        /// <summary>
        /// The CharacterController is turned off while the transform moves, because an enabled one
        /// would override the new position. Velocity is cleared and the new spot becomes the safe
        /// point.
        /// </summary>
        public void Teleport(Vector3 pos, float yaw)
        {
            CC.enabled = false;
            transform.position = pos;
            transform.rotation = Quaternion.Euler(0, yaw, 0);
            FaceYaw = yaw;
            CC.enabled = true;
            vel = Vector3.zero;
            lastSafe = pos;
            CameraRig.I?.SnapBehind(yaw);
        }

        void Update()
        {
            // A dead player only falls under gravity; input, facing and interaction are all
            // skipped.
            if (Health.IsDead) { vel.y -= 25 * Time.deltaTime; CC.Move(Vector3.up * vel.y * Time.deltaTime); return; }
            float dt = Time.deltaTime;
            bool blocked = Game.InputBlocked;
            var cam = CameraRig.I; float yaw = cam ? cam.yaw : transform.eulerAngles.y;

            Vector2 raw = blocked ? Vector2.zero : InputMap.Move();
            Vector3 fwd = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
            Vector3 right = Quaternion.Euler(0, yaw, 0) * Vector3.right;
            Vector3 wish = fwd * raw.y + right * raw.x;

            bool firing = Combat != null && Combat.AimingOrFiring;
            bool sprint = !blocked && InputMap.Held(Act.Sprint) && !firing && raw.y > 0.1f;
            float speed = (firing ? 5f : sprint ? 9.6f : 7.2f) * (1f + PlayerStats.Get("moveSpeed")) * Slow;
            // Scaled against sprint speed 9.6, so walking at 7.2 gives 0.75 and a dash clamps to
            // 1.
            Speed01 = Mathf.Clamp01(new Vector3(vel.x, 0f, vel.z).magnitude / 9.6f);

            // The sphere cast covers small gaps where isGrounded flickers. It is only used when
            // not rising, so a jump isn't counted as grounded on its first frames.
            Grounded = CC.isGrounded || (vel.y <= 0 && Physics.SphereCast(transform.position + Vector3.up * 0.5f, 0.3f, Vector3.down, out _, 0.35f, CameraRig.WorldMask, QueryTriggerInteraction.Ignore));
            // Coyote time gives 0.12 s to jump after leaving an edge, and touching ground gives
            // back the single air jump.
            if (Grounded) { coyote = 0.12f; airJumps = 1; } else coyote -= dt;

            int maxCharges = Mathf.RoundToInt(PlayerStats.Get("dashCharges"));
            // One charge returns every 1.4 s while below the stat maximum. Charges above a lowered
            // maximum are kept.
            if (dashCharges < maxCharges) { dashRecharge += dt; if (dashRecharge >= 1.4f) { dashRecharge = 0; dashCharges++; } }

            if (!blocked && InputMap.Down(Act.Dash) && dashCharges >= 1 && dashT <= 0)
            {
                // Invulnerability lasts 0.28 s, outliving the 0.2 s dash. Upward velocity is kept
                // but falling is cancelled.
                dashCharges--; dashT = 0.2f; iframes = 0.28f;
                dashDir = wish.sqrMagnitude > 0.01f ? wish.normalized : fwd;
                vel.y = Mathf.Max(vel.y, 0);
                AudioManager.Play("dash", transform.position, 0.8f, Random.Range(0.95f, 1.08f));
                VFX.Ring(transform.position + Vector3.up * 0.9f, new Color(0.3f, 0.85f, 1f), 1.2f, 0.25f);
                Avatar?.OnDash();
            }
            iframes -= dt;

            if (dashT > 0f)
            {
                dashT -= dt;
                Vector3 d = dashDir * 26f;
                // During a dash the horizontal speed is fixed at 26 and vertical velocity is
                // zeroed each frame, so the dash holds height except for one frame of gravity.
                vel = new Vector3(d.x, 0f, d.z);
                VFX.Trail(transform.position + Vector3.up * 1f, new Color(0.25f, 0.75f, 1f), 0.6f);
            }
            else
            {
                Vector3 target = wish * speed;
                // Acceleration is 60 with input and 45 when braking on the ground, but only 14 in
                // the air, so air steering is weak.
                float accel = Grounded ? (wish.sqrMagnitude > 0.01f ? 60f : 45f) : 14f;
                Vector3 h = Vector3.MoveTowards(new Vector3(vel.x, 0, vel.z), target, accel * dt);
                vel.x = h.x; vel.z = h.z;
            }

            // A press is remembered for 0.15 s, so a jump pressed just before landing still fires.
            if (!blocked && InputMap.Down(Act.Jump)) jumpBuffer = 0.15f; else jumpBuffer -= dt;
            if (jumpBuffer > 0)
            {
                // The ground jump needs coyote time. Otherwise the one air jump is used, at a
                // lower 8.4 with its own effects.
                if (coyote > 0) { vel.y = 9.2f; coyote = 0; jumpBuffer = 0; AudioManager.Play("jump", transform.position, 0.6f); Avatar?.OnJump(); }
                else if (airJumps > 0) { airJumps--; vel.y = 8.4f; jumpBuffer = 0; AudioManager.Play("tide", transform.position, 0.25f, 1.8f); VFX.Ring(transform.position, new Color(0.3f, 0.6f, 1f), 1.6f, 0.4f, true); VFX.Burst(transform.position, new Color(0.3f, 0.6f, 1f), 0.6f, 12); Avatar?.OnJump(); }
            }

            // While grounded, vertical speed is pinned at -4 to keep the controller pressed down.
            // Holding jump while rising uses gravity 20 rather than 30, so held jumps go higher.
            // Falls are capped at 40.
            if (Grounded && vel.y < 0) vel.y = -4f;
            else vel.y -= ((vel.y > 0 && !blocked && InputMap.Held(Act.Jump)) ? 20f : 30f) * dt;
            vel.y = Mathf.Max(vel.y, -40f);

            CC.Move(vel * dt);

            Vector3 horiz = new Vector3(vel.x, 0, vel.z);
            // While aiming or just after attacking the body faces the camera. Otherwise it faces
            // movement above about 0.7 units/s, and standing still keeps the last heading.
            if (firing || (Combat != null && Combat.RecentlyAttacked)) FaceYaw = yaw;
            else if (horiz.sqrMagnitude > 0.5f) FaceYaw = Mathf.Atan2(horiz.x, horiz.z) * Mathf.Rad2Deg;
            // Exponential smoothing at rate 18 makes the turn speed independent of frame rate.
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.Euler(0, FaceYaw, 0), 1f - Mathf.Exp(-dt * 18f));

            // A footstep sounds every 1.9 units walked, or 2.3 when sprinting.
            if (Grounded && dashT <= 0) { stepDist += horiz.magnitude * dt; if (stepDist > (sprint ? 2.3f : 1.9f)) { stepDist = 0; AudioManager.Play(Game.Region == "shallows" ? "step_glass" : "step", transform.position, 0.35f, Random.Range(0.9f, 1.1f)); } }

            safeTimer -= dt;
            // The safe point is refreshed at most every 0.5 s while grounded.
            if (Grounded && safeTimer <= 0) { lastSafe = transform.position; safeTimer = 0.5f; }

            if (transform.position.y < -60f)
            {
                // Falling below -60 costs 15% of max health and returns the player just above the
                // last safe point.
                Health.Apply(DamageInfo.Make(Health.maxHealth * 0.15f, Key.Hush, "fall", null, Team.Neutral, transform.position, Vector3.up));
                Teleport(lastSafe + Vector3.up * 0.5f, FaceYaw);
            }

            UpdateInteract(!blocked);
        }

        /// <summary>
        /// Focus is recomputed every frame even when input is blocked, but Interact only fires with
        /// input. Score is distance minus 1.2 × the cosine to the facing direction. Example: 2
        /// units dead ahead scores 0.8 and 1.5 units behind scores 2.7, so the one ahead wins.
        /// Scores of 9 or more are never chosen.
        /// </summary>
        private void UpdateInteract(bool input)
        {
            Focus = null;
            float best = 9f;
            foreach (var it in Interactable.All)
            {
                if (it == null || !it.isActiveAndEnabled || !it.CanInteract) continue;
                Vector3 d = it.transform.position - transform.position; float dist = d.magnitude;
                if (dist > it.radius) continue;
                float score = dist - Vector3.Dot(d.normalized, transform.forward) * 1.2f;
                if (score < best) { best = score; Focus = it; }
            }
            if (input && Focus != null && InputMap.Down(Act.Interact)) Focus.Interact(this);
        }

        /// <summary>
        /// Adds to velocity. Horizontal impulse is overwritten during a dash and otherwise eased
        /// away by MoveTowards.
        /// </summary>
        public void AddImpulse(Vector3 v) => vel += v;
    }
}
