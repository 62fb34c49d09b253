using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Talsaro
{
    // Clip-based animation driver. The glTF folder imports as ONE rigged humanoid
    // carrying every clip. We build a PlayableGraph
    // of those clips and crossfade by mixer weight. Per-clip speed makes one "Walk"
    // power every gait; per-slot speed keeps backdash/strafe readable against travel.
    [RequireComponent(typeof(Animator))]
    public class ClipAnimator : MonoBehaviour
    {
        /// <summary>
        /// Keyed by simplified name, and only the first clip for each name is kept (see Init).
        /// </summary>
        readonly Dictionary<string, AnimationClip> clips = new Dictionary<string, AnimationClip>();

        // One mixer input per clip that has been played. We never swap playables, only weights, which is
        // what makes the crossfade smooth.
        readonly List<(AnimationClipPlayable p, string name)> slots = new List<(AnimationClipPlayable, string)>();
        PlayableGraph graph;
        AnimationMixerPlayable mixer;
        /// <summary>
        /// Indices into slots; -1 means none. With from at -1, nothing fades out during the
        /// transition.
        /// </summary>
        int current = -1;
        int from = -1;
        float fade;         // 0..1 of the current transition
        /// <summary>
        /// Never below 0.001 (Play clamps it), so the division in Update is always defined.
        /// </summary>
        float fadeDur;
        public float Speed = 1f; // global, e.g. bow-draw slowdown or a slow rise

        float oneShotEnd = -1;   // while >0 an attack/slam owns the body
        string returnTo;

        /// Strip an importer prefix ("Armature|Running") and map to a clip name: "Running" -> "run".
        public static string Simplify(string n)
        {
            n = n.ToLowerInvariant();
            int pipe = n.LastIndexOf('|');
            if (pipe >= 0) n = n.Substring(pipe + 1);

            // Emotes: NAME matching, not style - any clip
            // named like an emote fires while you talk, whatever pack it's from.
            if (n.Contains("standing_relax") || n.Contains("look_around")) return "talk";
            if (n.Contains("defeat")) return "death";
            if (n.Contains("greet") || n.Contains("wave")) return "wave";
            if (n.Contains("fold_arms") || n.Contains("agree") || n.Contains("sing_") || n.Contains("cheer")) return "flourish";

            // First matching token wins, so "attack2" is checked before "attack".
            string[] tokens = { "idle", "walk", "run", "sprint", "jump", "fall", "attack2", "attack", "slash", "punch",
                "kick", "hit", "death", "die", "shoot", "aim", "cast", "dash", "talk", "pray", "dance" };
            foreach (var t in tokens)
                if (n.Contains(t)) return t == "die" ? "death" : t == "kick" ? "attack2" : t;
            // With no token, the lowercased, prefix-stripped name passes through and can be played
            // by exactly that name.
            return n;
        }

        /// Fallback chains so the sparse set of clips the idle packs ship as
        /// (idle/walk/run/jump/punch_l/punch_r) still animates every state.
        static readonly Dictionary<string, string[]> Fallbacks = new Dictionary<string, string[]>
        {
            { "run", new[] { "run", "walk", "idle" } },
            { "walk", new[] { "walk", "run", "idle" } },
            { "sprint", new[] { "sprint", "run", "walk" } },
            { "attack", new[] { "attack", "slash", "punch", "idle" } },
            { "attack2", new[] { "attack2", "attack", "slash", "idle" } },
            { "hit", new[] { "hit", "idle" } },
            { "death", new[] { "death", "fall", "idle" } },
            { "shoot", new[] { "shoot", "aim", "idle" } },
            { "cast", new[] { "cast", "shoot", "attack", "idle" } },
            { "jump", new[] { "jump", "fall", "idle" } },
            { "fall", new[] { "fall", "jump", "idle" } },
            { "dash", new[] { "dash", "run" } },
            { "talk", new[] { "talk", "idle" } },
            { "pray", new[] { "pray", "idle" } },
        };

        /// <summary>
        /// Tries the exact name, then the chain in order, then idle. Names without a chain go
        /// straight to idle. Returns null only when there is no idle either.
        /// </summary>
        AnimationClip Resolve(string want)
        {
            if (clips.TryGetValue(want, out var c)) return c;
            if (Fallbacks.TryGetValue(want, out var chain))
                foreach (var f in chain)
                    if (clips.TryGetValue(f, out c)) return c;
            return clips.TryGetValue("idle", out c) ? c : null;
        }

        /// Register the given clips and spin up the graph at idle. Call once, after the
        /// model is instantiated. Deduping by simplified name keeps e.g. two "Run"-ish
        /// variants without one stomping the other (first one wins).
        public void Init(IEnumerable<AnimationClip> source)
        {
            foreach (var c in source)
            {
                if (c == null) continue;
                string n = Simplify(c.name);
                if (!clips.ContainsKey(n)) clips[n] = c;
            }

            var anim = GetComponent<Animator>();
            // Root motion off: these animate the body in place and the CONTROLLER moves
            // the capsule. With root motion on, the animator would fight that move every frame.
            anim.applyRootMotion = false;
            // Keeps the graph evaluating while the renderer is off-screen.
            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;

            graph = PlayableGraph.Create(name + "_anim");
            // Game time follows Time.timeScale, so pausing or slow motion also slows the clips.
            graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
            // Starts with zero inputs. Play adds one input per newly used clip.
            mixer = AnimationMixerPlayable.Create(graph, 0);
            var output = AnimationPlayableOutput.Create(graph, "out", anim);
            output.SetSourcePlayable(mixer);
            graph.Play();

            // A crossfade of 0 is clamped to 0.001, so idle reaches full weight on the first
            // Update.
            Play("idle", crossfade: 0f);
        }

        public bool HasClips => clips.Count > 0;
        public bool Has(string n) => clips.ContainsKey(n);
        public bool Busy => oneShotEnd > 0f;
        /// Every distinct simplified clip name this body carries, for splitting a
        /// combined-glb cast into role -> clip (tools only).
        public IEnumerable<string> ClipNames => clips.Keys;
        public string Current => current >= 0 ? slots[current].name : "";

        /// Crossfade to a clip. speed multiplies the clip's own playback rate.
        public void Play(string name, float crossfade = 0.15f, float speed = 1f)
        {
            // Before Init the graph is invalid, so calls are ignored.
            if (!graph.IsValid()) return;
            var clip = Resolve(name);
            if (clip == null) return;

            // Slots are matched by the real clip name. Two requested names that resolve to the
            // same clip ("sprint" falling back to "run") share one input.
            int idx = slots.FindIndex(s => s.name == clip.name);
            if (idx < 0)
            {
                // First use of this clip: give it its own mixer input.
                var p = AnimationClipPlayable.Create(graph, clip);
                p.SetApplyFootIK(false);
                idx = slots.Count;
                mixer.SetInputCount(idx + 1);
                graph.Connect(p, 0, mixer, idx);
                slots.Add((p, clip.name));
            }
            // Applied even when the clip is already current, so repeating Play with a new speed
            // changes pace without restarting.
            slots[idx].p.SetSpeed(speed * Speed);

            // The early return skips the oneShotEnd reset below, so replaying the current clip
            // leaves a pending one-shot timer running.
            if (idx == current) return;

            // Reset the incoming clip to its start unless it's a seamless loop we want
            // continuous across the cut (walk<->run, idle<->walk else we'd see a pop).
            if (!clip.isLooping) slots[idx].p.SetTime(0);

            // Interrupting a fade drops the old "from" to weight 0 on the next Update. Only two
            // inputs ever blend.
            from = current;
            current = idx;
            fade = 0f;
            fadeDur = Mathf.Max(0.001f, crossfade);
            // Any real switch cancels a pending one-shot return.
            oneShotEnd = -1f;
        }

        /// A one-shot (attack, shoot, slam) that hands back to `then` when it ends.
        public void PlayOnce(string name, string then, float crossfade = 0.08f, float speed = 1f)
        {
            // Resolved here first so a missing clip leaves oneShotEnd and returnTo untouched.
            var clip = Resolve(name);
            if (clip == null) return;
            Play(name, crossfade, speed);
            // Rewinds even when Play returned early because the same attack was already current.
            slots[current].p.SetTime(0);
            // Release a touch before the clip's true end so the combo can re-trigger cleanly.
            oneShotEnd = Time.time + clip.length / Mathf.Max(0.1f, speed * Speed) * 0.92f;
            returnTo = then;
        }

        /// <summary>
        /// Also scaled by the global Speed, the same as in Play.
        /// </summary>
        public void SetSpeed(float s) { if (current >= 0) slots[current].p.SetSpeed(s * Speed); }

        void Update()
        {
            if (!graph.IsValid() || current < 0) return;
            // A 0.15 s crossfade at 60 fps completes in about 9 frames.
            fade = Mathf.MoveTowards(fade, 1f, Time.deltaTime / fadeDur);
            for (int i = 0; i < slots.Count; i++)
            {
                // The current and from weights always sum to 1. Every other input sits at 0.
                float w = i == current ? fade : (i == from ? 1f - fade : 0f);
                mixer.SetInputWeight(i, w);
            }

            // Cleared before Play so the one-shot still ends if returnTo resolves to the clip
            // already playing.
            if (oneShotEnd > 0f && Time.time >= oneShotEnd) { oneShotEnd = -1; Play(returnTo, 0.15f); }
        }

        /// <summary>
        /// A PlayableGraph is not freed automatically and must be destroyed explicitly.
        /// </summary>
        void OnDestroy() { if (graph.IsValid()) graph.Destroy(); }
    }
}
