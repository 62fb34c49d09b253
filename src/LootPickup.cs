/*
 * Spawns and runs world pickups for scrip, orbs and items. The static Spawn methods build a
 * GameObject with a glowing camera-facing quad; items also get a cube frame and a point light, and
 * at Aria rarity or above a tall light beam. Each pickup launches with a random upward velocity
 * and falls onto ground found by raycast. After a short age delay, when the player is near, it is
 * pulled in and collected within 0.7 m. Collect applies the reward to the game state or the
 * player's health, plays a sound and destroys the object; pickups that are not items expire after
 * 120 seconds.
 */
using UnityEngine;

namespace Talsaro
{
    /// <summary>World pickup. Scrip and ammo orbs auto-collect on contact; gear has a short pickup delay.</summary>
    public class LootPickup : MonoBehaviour
    {
        public enum Kind { Scrip, Orb, Item }
        /// <summary>
        /// Make fills these after AddComponent; amount is used for scrip and vigor orbs.
        /// </summary>
        Kind kind; int amount; string orb; ItemInstance item;
        Vector3 vel;
        /// <summary>
        /// Age in seconds; it drives the pickup delays, the bob and expiry.
        /// </summary>
        float t;
        float bob;
        Color color;
        Transform vis;
        Light glow;
        Material beamMat;

        public static void SpawnScrip(Vector3 pos, int amount) => Make(pos, Kind.Scrip, amount, null, null, new Color(1f, .8f, .35f), .22f);
        /// <summary>
        /// Vigor orbs are red and larger, shells blue, and other orbs cyan.
        /// </summary>
        public static void SpawnOrb(Vector3 pos, string orb, int amount) => Make(pos, Kind.Orb, amount, orb, null, orb == "vigor" ? new Color(1f, .35f, .45f) : orb == "shells" ? new Color(.3f, .75f, 1f) : new Color(.6f, 1f, .95f), orb == "vigor" ? .35f : .25f);

        public static void SpawnItem(Vector3 pos, ItemInstance item)
        {
            if (item == null) return;
            var c = Defs.RarityColor(item.Rarity);
            var p = Make(pos, Kind.Item, 0, null, item, c, .45f);
            // tall light beam for rare+
            if (item.rarity >= (int)Rarity.Aria)
            {
                var beam = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                Destroy(beam.GetComponent<Collider>());
                beam.transform.SetParent(p.transform, false);
                // The cylinder primitive is 2 units tall, so scale 3 gives 6 m, and the centre at
                // 3 puts its base at the pickup.
                beam.transform.localPosition = Vector3.up * 3f;
                beam.transform.localScale = new Vector3(.12f, 3f, .12f);
                var m = Mats.Glow(c, 1.2f, "soft"); m.SetFloat("_Soft", 1f);
                // Glow creates a material for this beam alone, so it is kept in beamMat for
                // OnDestroy to release.
                beam.GetComponent<MeshRenderer>().sharedMaterial = p.beamMat = m;
                beam.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                AudioManager.Play("rare", pos, .6f);
            }
        }

        static LootPickup Make(Vector3 pos, Kind k, int amount, string orb, ItemInstance item, Color c, float size)
        {
            var go = new GameObject("Loot_" + k);
            go.transform.position = pos;
            // Parenting to the region root with world position kept means the pickup is destroyed
            // along with that root.
            if (Game.CurrentRegion != null && Game.CurrentRegion.Root) go.transform.SetParent(Game.CurrentRegion.Root, true);
            var lp = go.AddComponent<LootPickup>();
            lp.kind = k; lp.amount = amount; lp.orb = orb; lp.item = item; lp.color = c;
            // Random launch: sideways up to 3 and upward 4..7 units per second.
            lp.vel = new Vector3(UnityEngine.Random.Range(-3f, 3f), UnityEngine.Random.Range(4f, 7f), UnityEngine.Random.Range(-3f, 3f));
            var vis = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(vis.GetComponent<Collider>());
            vis.transform.SetParent(go.transform, false);
            vis.transform.localScale = Vector3.one * size * 2.2f;
            // Shared glow materials are used here, unlike the beam, so they are not destroyed with
            // the pickup.
            vis.GetComponent<MeshRenderer>().sharedMaterial = Mats.GlowShared(c, 2.5f, k == Kind.Item ? "star" : "soft");
            vis.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lp.vis = vis.transform;
            if (k == Kind.Item)
            {
                // diamond frame around
                var frame = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(frame.GetComponent<Collider>());
                frame.transform.SetParent(go.transform, false);
                frame.transform.localScale = Vector3.one * .25f;
                frame.transform.localRotation = Quaternion.Euler(45, 0, 45);
                frame.GetComponent<MeshRenderer>().sharedMaterial = Mats.Emissive(c * .5f, c, 2f, .8f, .8f);
                lp.glow = go.AddComponent<Light>(); lp.glow.type = LightType.Point; lp.glow.color = c; lp.glow.range = 3f; lp.glow.intensity = 1.5f; lp.glow.shadows = LightShadows.None;
            }
            // A random bob phase keeps nearby pickups from bobbing in step.
            lp.bob = UnityEngine.Random.value * 6f;
            return lp;
        }

        void Update()
        {
            t += Time.deltaTime;
            var player = Game.Player;
            // Attraction needs a living player and an age over 0.6 s, or over 0.9 s for items.
            bool magnet = player && !player.Health.IsDead && t > .6f && (kind != Kind.Item || t > .9f);
            // With no player the distance is 99, beyond both pull ranges.
            float d = player ? Vector3.Distance(player.transform.position + Vector3.up, transform.position) : 99f;
            if (magnet && d < (kind == Kind.Item ? 3.5f : 7f))
            {
                var dir = (player.transform.position + Vector3.up - transform.position);
                // Pull speed is max(8, 20 - 2d): 14 at 3 m and 8 at 7 m. Lerp blends the bounce
                // velocity into it.
                vel = Vector3.Lerp(vel, dir.normalized * Mathf.Max(8f, 20f - d * 2f), Time.deltaTime * 8f);
                transform.position += vel * Time.deltaTime;
                // Uses the distance measured before this frame's move.
                if (d < .7f) Collect();
            }
            else
            {
                // settle onto ground
                vel.y -= 14f * Time.deltaTime;
                var np = transform.position + vel * Time.deltaTime;
                // The ray reaches this frame's fall plus 0.6, so fast drops don't pass the ground.
                // Snapping only happens while falling and holds the pickup 0.6 above the hit.
                if (Physics.Raycast(transform.position, Vector3.down, out var gh, Mathf.Max(.6f, -vel.y * Time.deltaTime + .6f), CameraRig.WorldMask) && vel.y < 0)
                { np.y = gh.point.y + .6f; vel *= .4f; vel.y = Mathf.Abs(vel.y) > 1f ? -vel.y * .3f : 0f; }
                transform.position = np;
                // The small bob only starts once the pickup is nearly at rest.
                if (vel.sqrMagnitude < .5f) transform.position += Vector3.up * Mathf.Sin(t * 3f + bob) * .002f;
            }
            var cam = Camera.main;
            // Billboards the quad by aligning it with the camera-to-pickup direction.
            if (cam && vis) vis.rotation = Quaternion.LookRotation(vis.position - cam.transform.position);
            // Items never expire.
            if (t > 120f && kind != Kind.Item) Destroy(gameObject);
        }

        // The beam's material is its own (Mats.Glow), so it goes with the pickup.
        void OnDestroy() { if (beamMat) Destroy(beamMat); }

        void Collect()
        {
            var s = Game.State;
            switch (kind)
            {
                case Kind.Scrip: s.scrip += amount; AudioManager.Play("pickup", transform.position, .3f, 1.6f); VFX.FloatText(transform.position, "+" + amount + " scrip", color, .7f); break;
                case Kind.Orb:
                    if (orb == "vigor") { Game.Player.Health.Heal(amount); VFX.FloatText(transform.position, "+" + amount, color, .8f); }
                    else { int a = orb == "shells" ? 4 : 10; s.SetAmmo(orb, s.Ammo(orb) + a); VFX.FloatText(transform.position, "+" + a + " " + PlayerCombat.AmmoName(orb), color, .7f); }
                    AudioManager.Play("pickup", transform.position, .3f, 1.2f); break;
                case Kind.Item:
                    // Give handles stacking, auto-equip and stat refresh.
                    s.Give(item); AudioManager.Play(item.rarity >= (int)Rarity.Aria ? "rare" : "pickup", transform.position, .6f, 1f);
                    // The toast shows the item name in its rarity colour, with the count when
                    // above one.
                    Events.RaiseToast("<color=#" + ColorUtility.ToHtmlStringRGB(Defs.RarityColor(item.Rarity)) + ">" + item.DisplayName + "</color>" + (item.count > 1 ? " ×" + item.count : ""));
                    break;
            }
            // Destroying the pickup also runs OnDestroy, which releases the beam material.
            Destroy(gameObject);
        }
    }
}
