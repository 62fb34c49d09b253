/*
 * Builds a playable enemy from the definition stored under an id: a root GameObject with a
 * CharacterController, a Damageable and one brain component chosen by the definition's brain
 * string, plus a child "Visual" transform that carries its looks. Spawn uses the model returned by
 * ModelLib.Spawn when there is one. If there is none, BuildFallback assembles a figure from
 * primitives whose layout matches the same brain strings. The brain gets its Visual and Anim
 * references first, then encounterId, and Setup is called last.
 */
using UnityEngine;
namespace Talsaro {
public static class EnemyFactory {
    public static EnemyBase Spawn(string id, Vector3 pos, int level, Transform parent, string encounter = null) {
        // For an unknown id nothing is created and null is returned, so callers must check the
        // result.
        if (!Defs.Enemies.TryGetValue(id, out var def)) { Debug.LogWarning($"Unknown enemy {id}"); return null; }
        var go = new GameObject(def.name);
        // The parent is attached before the world position is set, so pos is in world space
        // whatever the parent's transform.
        go.transform.SetParent(parent, true);
        go.transform.position = pos;
        // The int overload of Random.Range excludes its maximum, so the yaw is a whole degree from
        // 0 to 359.
        go.transform.rotation = Quaternion.Euler(0, Random.Range(0, 360), 0);
        go.AddComponent<CharacterController>();
        go.AddComponent<Damageable>();

        // Any other brain string, including null, becomes a HushlingBrain. BuildFallback's default
        // case draws the matching figure.
        EnemyBase brain = def.brain switch {
            "bellwraith" => go.AddComponent<BellwraithBrain>(),
            "templar" => go.AddComponent<TemplarBrain>(),
            "ossuary_cantor" => go.AddComponent<OssuaryCantorBrain>(),
            _ => go.AddComponent<HushlingBrain>(),
        };
        // Models and primitives go under this child rather than the root, so brains such as
        // HushlingBrain can bob and tilt Visual without moving the CharacterController.
        var visual = new GameObject("Visual").transform;
        visual.SetParent(go.transform, false);
        brain.Visual = visual;

        // The target height is def.height times def.scale; for example, height 2 at scale 1.5
        // gives 3.
        var body = Talsaro.ModelLib.Spawn(def.model, visual, def.height * def.scale, true);
        if (body != null) {
            var clips = Talsaro.ModelLib.Clips(def.model);
            var animator = body.GetComponentInChildren<Animator>() ?? body.AddComponent<Animator>();
            // A ClipAnimator is added only when the model has clips. Otherwise brain.Anim is not
            // assigned here, and HushlingBrain.Animate treats that as having no rig.
            if (clips.Length > 0) { brain.Anim = animator.gameObject.AddComponent<ClipAnimator>(); brain.Anim.Init(clips); }
            // Renderer.materials returns per-renderer material instances, so enabling emission
            // here affects only this enemy.
            foreach (var r in body.GetComponentsInChildren<Renderer>()) foreach (var m in r.materials) m.EnableKeyword("_EMISSION");
        } else {
            BuildFallback(def, visual); // model missing -> primitive figure
        }

        brain.encounterId = encounter;
        brain.Setup(def, level);
        return brain;
    }

    /// <summary>
    /// Every part is parented to v, and each position and size is multiplied by s, so the whole
    /// figure scales with def.scale. col, parsed from def.color, tints the glowing accents.
    /// </summary>
    static void BuildFallback(EnemyDef def, Transform v) {
        float s = def.scale; var col = Defs.Hex(def.color);
        switch (def.brain) {
            case "bellwraith": {
                var cloth = Mats.Lit(new Color(0.35f, 0.5f, 0.42f), 0.9f, 0.45f);
                var pale = Mats.Lit(new Color(0.9f, 0.88f, 0.82f));
                ModelLib.Prim(PrimitiveType.Cylinder, v, Vector3.up * 0.7f * s, new Vector3(1.3f, 0.6f, 1.3f) * s, cloth);
                ModelLib.Prim(PrimitiveType.Sphere, v, Vector3.up * 1.3f * s, new Vector3(1.1f, 0.9f, 1.1f) * s, cloth);
                ModelLib.Prim(PrimitiveType.Capsule, v, Vector3.up * 2.0f * s, new Vector3(0.5f, 0.7f, 0.5f) * s, pale);
                ModelLib.Prim(PrimitiveType.Sphere, v, Vector3.up * 0.25f * s, Vector3.one * 0.4f * s, Mats.Emissive(col, col, 4f));
                // Nine spikes fan out from -80 to 80 degrees in 20-degree steps around a point
                // 2.6·s up. r=4 gives 0 degrees, which puts that spike straight up at 3.3·s.
                for (int r = 0; r < 9; r++) {
                    var rot = Quaternion.Euler(0, 0, r * 20 - 80);
                    ModelLib.Prim(PrimitiveType.Cube, v, Vector3.up * 2.6f * s + rot * Vector3.up * 0.7f * s, new Vector3(0.05f, 0.4f, 0.05f) * s,
                        Mats.Emissive(new Color(0.9f, 0.7f, 0.3f), new Color(1f, 0.7f, 0.3f), 1.5f, 1, 0.6f), rot);
                }
                break;
            }
            case "templar": {
                var gold = Mats.Lit(new Color(0.95f, 0.72f, 0.3f), 1f, 0.55f);
                var armor = Mats.Lit(new Color(0.12f, 0.28f, 0.28f), 0.85f, 0.5f);
                ModelLib.Prim(PrimitiveType.Capsule, v, Vector3.up * 1.2f * s, new Vector3(1.1f, 0.9f, 0.8f) * s, armor);
                ModelLib.Prim(PrimitiveType.Cylinder, v, Vector3.up * 2.25f * s, new Vector3(0.55f, 0.35f, 0.55f) * s, armor); // helm
                ModelLib.Prim(PrimitiveType.Cube, v, new Vector3(0, 2.3f, 0.27f) * s, new Vector3(0.08f, 0.35f, 0.04f) * s, Mats.Emissive(col, col, 4f)); // visor light
                ModelLib.Prim(PrimitiveType.Cube, v, new Vector3(0, 1.1f, 0.42f) * s, new Vector3(0.6f, 1f, 0.04f) * s, Mats.Lit(new Color(0.55f, 0.06f, 0.08f), 0)); // tabard
                // The six bars alternate sides and rise by 0.12 per step. Even i sits at x -0.6
                // with tilt 30+5i, odd i at x 0.6 with tilt -30+5i; for example, i=1 is at height
                // 2.02 with tilt -25.
                for (int i = 0; i < 6; i++)
                    ModelLib.Prim(PrimitiveType.Cube, v, new Vector3(i % 2 == 0 ? -0.6f : 0.6f, 1.9f + i * 0.12f, 0) * s,
                        new Vector3(0.08f, 0.5f, 0.08f) * s, gold, Quaternion.Euler(0, 0, (i % 2 == 0 ? 30 : -30) + i * 5));
                break;
            }
            case "ossuary_cantor": {
                var bone = Mats.Lit(new Color(0.85f, 0.8f, 0.68f), 0, 0.45f, "bone", "bone_n");
                var red = Mats.Lit(new Color(0.4f, 0.05f, 0.08f), 0, 0.35f);
                var gold = Mats.Lit(new Color(0.95f, 0.72f, 0.3f), 1f, 0.6f);
                // Every value here is divided by 2.2, so the literal numbers give the actual sizes
                // when scale is 2.2.
                ModelLib.Prim(PrimitiveType.Cylinder, v, Vector3.up * 2.5f * s / 2.2f, new Vector3(1.6f, 2.5f, 1.6f) * s / 2.2f, red);
                ModelLib.Prim(PrimitiveType.Sphere, v, Vector3.up * 5.4f * s / 2.2f, Vector3.one * 0.8f * s / 2.2f, gold); // mask
                ModelLib.Prim(PrimitiveType.Cylinder, v, Vector3.up * 6.2f * s / 2.2f, new Vector3(0.6f, 0.6f, 0.6f) * s / 2.2f, gold);
                for (int i = 0; i < 14; i++) {
                    // i/13 runs from 0 to 1, which spreads the 14 spines from -80 to 80 degrees.
                    // The sine term varies their length between 2.3 and 4.7, and every third spine
                    // (i = 0, 3, 6, 9, 12) is gold.
                    float a = (i / 13f - 0.5f) * 160f;
                    var rot = Quaternion.Euler(0, 0, a);
                    float spineLen = 3.5f + Mathf.Sin(i * 1.7f) * 1.2f;
                    ModelLib.Prim(PrimitiveType.Cylinder, v, (Vector3.up * 3.2f + rot * Vector3.up * 1.8f + Vector3.back * 0.9f) * s / 2.2f,
                        new Vector3(0.28f, spineLen * 0.5f, 0.28f) * s / 2.2f, i % 3 == 0 ? gold : bone, rot);
                }
                // i<2 puts an orb on the left and the rest on the right. i%2 sets the height (2.4
                // or 3.8) and the colour, so each side gets a blue orb low and a red one high.
                for (int i = 0; i < 4; i++)
                    ModelLib.Prim(PrimitiveType.Sphere, v, new Vector3(i < 2 ? -1.6f : 1.6f, 2.4f + (i % 2) * 1.4f, -0.4f) * s / 2.2f,
                        Vector3.one * 0.7f * s / 2.2f, Mats.Emissive(i % 2 == 0 ? new Color(0.1f, 0.2f, 0.7f) : new Color(0.7f, 0.05f, 0.1f),
                        i % 2 == 0 ? new Color(0.2f, 0.4f, 1) : new Color(1f, 0.15f, 0.2f), 3f, 0, 0.5f));
                break;
            }
            default: { // hushling fallback
                var mat = Mats.Lit(new Color(0.92f, 0.9f, 0.86f), 0, 0.85f);
                ModelLib.Prim(PrimitiveType.Capsule, v, Vector3.up * 0.75f * s, new Vector3(0.35f, 0.55f, 0.3f) * s, mat);
                ModelLib.Prim(PrimitiveType.Sphere, v, Vector3.up * 1.42f * s, Vector3.one * 0.38f * s, mat);
                ModelLib.Prim(PrimitiveType.Sphere, v, new Vector3(-0.08f, 1.46f, 0.16f) * s, Vector3.one * 0.07f * s, Mats.Emissive(col, col, 5f));
                ModelLib.Prim(PrimitiveType.Sphere, v, new Vector3(0.08f, 1.46f, 0.16f) * s, Vector3.one * 0.07f * s, Mats.Emissive(col, col, 5f));
                ModelLib.Prim(PrimitiveType.Capsule, v, new Vector3(-0.32f, 0.95f, 0.15f) * s, new Vector3(0.09f, 0.4f, 0.09f) * s,
                    mat, Quaternion.Euler(60, 0, 15));
                ModelLib.Prim(PrimitiveType.Capsule, v, new Vector3(0.32f, 0.95f, 0.15f) * s, new Vector3(0.09f, 0.4f, 0.09f) * s,
                    mat, Quaternion.Euler(60, 0, -15));
                ModelLib.Prim(PrimitiveType.Sphere, v, new Vector3(0, 1.15f, 0.14f) * s, Vector3.one * 0.1f * s, Mats.Lit(new Color(0.8f, 0.6f, 0.25f), 1, 0.6f));
                break;
            }
        }
    }
}
}
