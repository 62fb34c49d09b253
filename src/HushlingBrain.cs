/*
 * Runs a small melee enemy through a priority chain on each Think call: an active pounce, then an
 * attack windup, then starting a windup when in range, then an occasional pounce from mid range,
 * and otherwise chasing while circling during cooldown. Think and Animate share windup, pouncing
 * and vel. While a windup or pounce is running, Animate leaves the clips alone, and without clips
 * it bobs Visual procedurally.
 */
using UnityEngine;
namespace Talsaro {
public class HushlingBrain : EnemyBase {
    float windup, orbitSign = 1f; bool pouncing; Vector3 pounceVel;
    protected override string HurtSound => "porcelain";
    /// <summary>
    /// The random orbit direction makes groups circle both ways, and the random first cooldown
    /// staggers their opening attacks.
    /// </summary>
    public override void Setup(EnemyDef def, int level) { base.Setup(def, level); orbitSign = Random.value < 0.5f ? -1 : 1; attackCd = Random.Range(0.5f, 1.5f); }
    protected override void OnAlert() { AudioManager.Play("shriek", transform.position, 0.5f, Random.Range(1.1f, 1.4f)); }
    protected override void Think(float dt) {
        if (!Player) return;
        if (State == AIState.Idle) { Stop(dt); return; }
        float d = DistToPlayer;
        if (pouncing) { vel.x = pounceVel.x; vel.z = pounceVel.z;
            // The pounce ends only on a grounded frame after 0.15 s (stateT is reset at takeoff).
            // The landing strike deals 1.3 times base damage.
            if (stateT > 0.15f && CC.isGrounded) { pouncing = false; MeleeStrike(2.4f, 140, Def.damage * 1.3f, 6); attackCd = 1.4f; } return; }
        // When windup crosses zero, the hushling lunges forward through external, strikes once and
        // returns to Chase.
        if (windup > 0) { windup -= dt; Stop(dt); FaceDir(ToPlayerFlat, dt, 14); if (windup <= 0) {
            Anim?.PlayOnce("attack", "run", 0.05f, 1.4f);
            external += transform.forward * 7f; MeleeStrike(Def.attackRange + 0.6f, 100, Def.damage, 3); attackCd = Def.attackCooldown; State = AIState.Chase; } return; }
        if (d < Def.attackRange + 0.4f && attackCd <= 0) { windup = 0.38f; State = AIState.Attack; hitFlash = 1.5f; AudioManager.Play("shriek", transform.position, 0.45f, 1.5f); return; }
        // Each Think call between 5.5 and 9 units away has a 2% chance to pounce.
        if (d > 5.5f && d < 9f && attackCd <= 0 && CC.isGrounded && Random.value < 0.02f) {
            // The horizontal speed is the distance times 1.6, capped at 14. For example, 7 units
            // gives 11.2, and 9 units gives 14.4, which is capped to 14.
            pouncing = true; stateT = 0; var toP = ToPlayerFlat; pounceVel = toP.normalized * Mathf.Min(14f, toP.magnitude * 1.6f);
            vel.y = 8.5f; Anim?.Play("jump", 0.05f, 1); AudioManager.Play("shriek", transform.position, 0.5f, 1.2f); return; }
        var target = Player.transform.position;
        // The direction from the player to the hushling is rotated 70 degrees by orbitSign, and a
        // point 3.5 units out that way is targeted, so it circles while on cooldown instead of
        // closing in.
        if (d < 6f && attackCd > 0f) target += Quaternion.Euler(0, 70f * orbitSign, 0) * -ToPlayerFlat.normalized * 3.5f;
        MoveTo(target, Def.speed, dt, Def.attackRange * 0.7f);
    }
    protected override void Animate(float dt) {
        if (Anim == null || !Anim.HasClips) {
            // no rig: squash/stretch puppet bob
            if (Visual) { float sp = new Vector3(vel.x, 0, vel.z).magnitude;
                Visual.localPosition = Vector3.up * Mathf.Abs(Mathf.Sin(Time.time * 18f)) * 0.08f * Mathf.Clamp01(sp / 3f);
                Visual.localRotation = Quaternion.Euler(sp * 2.2f + (windup > 0 ? -15 : 0), 0, Mathf.Sin(Time.time * 18f) * 6f * Mathf.Clamp01(sp / 3f)); }
            return; }
        if (State == AIState.Stagger || windup > 0f || pouncing) return; // SM drives
        float spd = new Vector3(vel.x, 0, vel.z).magnitude;
        if (Anim.Current == "attack") return;
        // "run" plays above 0.6 speed at a rate of spd/5 clamped to 0.8–1.6. For example, spd 4
        // gives 0.8, and spd 10 gives 2, which is clamped to 1.6.
        Anim.Play(spd > 0.6f ? "run" : "idle", 0.15f, spd > 0.6f ? Mathf.Clamp(spd / 5f, 0.8f, 1.6f) : 1f);
    }
}
}
