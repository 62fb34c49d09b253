/*
 * Drives a third-person camera that follows a target transform. Each LateUpdate reads look input
 * into yaw and pitch, decays the recoil offsets, and eases distance, shoulder side and field of
 * view toward their aiming or normal values. It then smooths a pivot above the target and
 * sphere-casts from that pivot so the camera stops in front of world geometry. Last, it adds a
 * Perlin-noise shake scaled by the square of a static trauma value. Shake and Recoil only change
 * state that the next LateUpdate uses, and AimPoint casts from the screen centre starting just
 * short of the target's depth.
 */
using UnityEngine;

namespace Talsaro
{
    /// <summary>Third-person follow camera with shoulder offset, collision, recoil kick and trauma shake.</summary>
    public class CameraRig : MonoBehaviour
    {
        /// <summary>
        /// Awake sets this, so it refers to the most recently awakened rig; WorldMask is also
        /// static and LootPickup uses it for its ground raycast.
        /// </summary>
        public static CameraRig I { get; private set; }
        public Camera Cam { get; private set; }
        public Transform target;
        public float yaw, pitch = 8f;
        public bool rightShoulder = true;
        public bool Aiming;
        public bool cinematic;

        float recoilPitch, recoilYaw;
        /// <summary>
        /// Static, so Shake works without an instance; it stays in 0..1 and loses 1.6 per second in
        /// LateUpdate.
        /// </summary>
        static float trauma;
        float dist = 4.2f, shoulder = .65f;
        Vector3 smoothPivot;
        float fovCur = 70f;

        public static int WorldMask;

        void Awake() { I = this; Cam = GetComponent<Camera>(); WorldMask = LayerMask.GetMask("Default"); }

        /// <summary>
        /// The amount is scaled by the screen-shake setting: trauma 0.3 plus amount 0.5 at setting
        /// 1 gives 0.8, and setting 0 adds nothing.
        /// </summary>
        public static void Shake(float amount) => trauma = Mathf.Clamp01(trauma + amount * GameSettings.Current.screenShake);

        /// <summary>
        /// Kicks accumulate and decay by Lerp at rate 9 per second; recoilPitch is subtracted from
        /// pitch in the final rotation.
        /// </summary>
        public void Recoil(float pitchKick, float yawKick) { recoilPitch += pitchKick; recoilYaw += yawKick; }

        public void SnapBehind(float targetYaw)
        {
            yaw = targetYaw;
            pitch = 8f;
            // Placing the pivot at the target at once stops the next frame from easing over from
            // the old spot.
            if (target) smoothPivot = target.position + Vector3.up * 1.6f;
        }

        void LateUpdate()
        {
            // While cinematic is set the rig leaves its transform alone.
            if (cinematic || target == null) return;

            // input
            if (!Game.InputBlocked)
            {
                var look = InputMap.Look();
                float sens = Aiming ? .6f : 1f;
                yaw += look.x * sens;
                pitch -= look.y * sens;
                if (InputMap.Down(Act.Shoulder)) rightShoulder = !rightShoulder;
            }
            // recoil recovery
            recoilPitch = Mathf.Lerp(recoilPitch, 0, Time.deltaTime * 9f);
            recoilYaw = Mathf.Lerp(recoilYaw, 0, Time.deltaTime * 9f);
            // The clamp runs after input and recoil, so pitch stays in -60..72 degrees before the
            // rotation is built.
            pitch = Mathf.Clamp(pitch, -60f, 72f);

            float targetDist = Aiming ? 2.1f : 4.3f;
            // The sign picks the side, so switching shoulders eases the offset through zero to the
            // other side.
            float targetShoulder = (Aiming ? .8f : .65f) * (rightShoulder ? 1 : -1);
            dist = Mathf.Lerp(dist, targetDist, Time.deltaTime * 12f);
            shoulder = Mathf.Lerp(shoulder, targetShoulder, Time.deltaTime * 10f);
            // Aiming divides the configured FOV, so a setting of 80 eases toward 64.
            float targetFov = GameSettings.Current.fov / (Aiming ? 1.25f : 1f);
            fovCur = Mathf.Lerp(fovCur, targetFov, Time.deltaTime * 12f);
            Cam.fieldOfView = fovCur;

            var pivotTarget = target.position + Vector3.up * 1.62f;
            // A zero pivot counts as uninitialised and snaps to the target. 1 - exp(-dt*22) keeps
            // the smoothing frame-rate independent: at 60 fps it gives about 0.31 per frame.
            smoothPivot = Vector3.Lerp(smoothPivot == Vector3.zero ? pivotTarget : smoothPivot, pivotTarget,
                1f - Mathf.Exp(-Time.deltaTime * 22f));

            var rot = Quaternion.Euler(pitch - recoilPitch, yaw + recoilYaw, 0);
            var orbitRight = rot * Vector3.right;
            Vector3 desired = smoothPivot + orbitRight * shoulder - rot * Vector3.forward * dist;

            // collision
            var pivot = smoothPivot;
            var dir = desired - pivot;
            // The 0.22 radius sphere ignores triggers. On a hit the camera sits 0.05 short of the
            // hit, but never closer than 0.3 to the pivot.
            if (Physics.SphereCast(pivot, .22f, dir.normalized, out var hit, dir.magnitude, WorldMask, QueryTriggerInteraction.Ignore))
                desired = pivot + dir.normalized * Mathf.Max(.3f, hit.distance - .05f);

            // trauma shake
            trauma = Mathf.MoveTowards(trauma, 0, Time.deltaTime * 1.6f);
            // Squaring trauma makes light trauma barely visible: at 0.5 the pitch and yaw offsets
            // reach about ±0.75 degrees.
            float s = trauma * trauma;
            float t = Time.time * 25f;
            var shake = Quaternion.Euler(
                (Mathf.PerlinNoise(t, 0) - .5f) * 6f * s,
                (Mathf.PerlinNoise(0, t) - .5f) * 6f * s,
                (Mathf.PerlinNoise(t, t) - .5f) * 8f * s);

            transform.SetPositionAndRotation(desired, rot * shake);
        }

        /// <summary>World point under the crosshair at a given max range (for hitscan).</summary>
        public Vector3 AimPoint(float maxDist, int mask, out RaycastHit hit, out bool didHit)
        {
            var ray = AimRay;
            // Projects a chest-height point on the target onto the aim ray, giving how far along
            // the ray the character sits; with no target the ray starts at the camera.
            float skip = target ? Vector3.Dot(target.position + Vector3.up * 1.4f - ray.origin, ray.direction) : 0;
            // Backing off 0.5 starts the ray just before the character's depth; a target behind
            // the camera gives a negative value, which is clamped to 0.
            skip = Mathf.Max(0, skip - .5f);
            Vector3 origin = ray.origin + ray.direction * skip;
            didHit = Physics.Raycast(origin, ray.direction, out hit, maxDist, mask, QueryTriggerInteraction.Ignore);
            // On a miss the result is the point maxDist along the ray from the shifted origin.
            if (!didHit) return origin + ray.direction * maxDist;
            return hit.point;
        }

        public Ray AimRay => Cam.ViewportPointToRay(new Vector3(.5f, .5f, 0));
    }
}
