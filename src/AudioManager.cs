/*
 * Builds every game sound at startup and plays it on request. Awake sets up 28 positional sources,
 * one 2D UI source, one ambience loop and three music layers, then starts a background task that
 * synthesizes raw samples into a concurrent queue. Update turns a few queued buffers per frame
 * into clips in a shared static table and counts Pending down until Ready is true. It also eases
 * the music layer volumes toward targets set by Intensity and BossActive. The static Play, Play2D
 * and SetRegionAudio look clips up by id, so they do nothing until the matching clip has been
 * built.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;

namespace Talsaro
{
    /// <summary>
    /// Audio singleton: pooled SFX, looping ambience, and a 3-layer adaptive
    /// music score (calm / combat / boss) that crossfades with intensity.
    /// All clips are synthesized locally at boot — no asset files required.
    /// </summary>
    public class AudioManager : MonoBehaviour
    {
        public static AudioManager I { get; private set; }
        static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Buffers passed from the synthesis task to Update: the clip name, the interleaved
        /// samples, and whether the data is stereo. The concurrent queue is what lets the two
        /// threads share it.
        /// </summary>
        static readonly ConcurrentQueue<(string, float[], bool)> ready = new ConcurrentQueue<(string, float[], bool)>();
        public static int Pending = 0;
        public static bool Ready { get; private set; }

        static readonly string[] SfxIds =
        {
            "revolver","shotgun","rifle","heavy","dry","reload",
            "swing","slash","parry","lumen","tide","tense","harmonic","hit","crit","kill","flesh",
            "porcelain","metal","hurt","death","dash","jump","step","step_glass",
            "pickup","rare","levelup","click","hover","open","door",
            "bell_toll","hymnlock","shriek","templar","organ","boss_roar",
            "enemy_shot","explode","toast","quest"
        };

        public static void Create()
        {
            if (I != null) return;
            var go = new GameObject("Audio");
            DontDestroyOnLoad(go);
            I = go.AddComponent<AudioManager>();
        }

        readonly List<AudioSource> pool = new List<AudioSource>();
        AudioSource[] music = new AudioSource[3];   // calm, combat, boss
        float[] musicTarget = new float[3];
        string calmLayer = "explore";
        string ambKind = "";
        int next;
        AudioSource ui;
        AudioSource amb;
        public float Intensity;
        public bool BossActive;

        void Awake()
        {
            for (int i = 0; i < 28; i++)
            {
                var s = new GameObject("sfx" + i).AddComponent<AudioSource>();
                s.transform.SetParent(transform);
                s.playOnAwake = false;
                s.spatialBlend = 1f;
                s.rolloffMode = AudioRolloffMode.Logarithmic;
                s.minDistance = 3f;
                s.maxDistance = 80f;
                s.dopplerLevel = 0f;
                pool.Add(s);
            }
            ui = gameObject.AddComponent<AudioSource>(); ui.spatialBlend = 0f; ui.playOnAwake = false;
            amb = gameObject.AddComponent<AudioSource>(); amb.spatialBlend = 0f; amb.loop = true; amb.playOnAwake = false;
            for (int i = 0; i < 3; i++)
            {
                music[i] = gameObject.AddComponent<AudioSource>();
                music[i].loop = true;
                music[i].spatialBlend = 0f;
                music[i].volume = 0f;
                music[i].playOnAwake = false;
            }
            // This must equal the number of buffers enqueued below: every SFX id, five music
            // scores and three ambiences. Ready only turns true once Update has built that many
            // clips.
            Pending = SfxIds.Length + 5 + 3;
            System.Threading.Tasks.Task.Run(() =>     // synthesize off the main thread; clips are built in Update
            {
                try
                {
                    foreach (var id in SfxIds) ready.Enqueue((id, Synth.MakeData(id), false));
                    foreach (var k in new[] { "shore", "crypt", "vigil" })
                        ready.Enqueue(("amb_" + k, Synth.AmbienceData(k), true));
                    foreach (var m in new[] { "explore", "combat", "boss", "ossuary", "vigil" })
                        ready.Enqueue(("music_" + m, Synth.MusicData(m), true));
                }
                catch (System.Exception ex) { Debug.LogError("[Audio] synth failed: " + ex); }
            });
        }

        void Update()
        {
            int budget = 6;
            // At most six clips are built per frame, so the boot-time burst is spread over several
            // frames.
            while (budget-- > 0 && ready.TryDequeue(out var item))
            {
                // Stereo buffers hold two interleaved samples per frame, so their frame count is
                // half the array length. For example, 88,200 floats make a 44,100-frame stereo
                // clip.
                var clip = AudioClip.Create(item.Item1, item.Item3 ? item.Item2.Length / 2 : item.Item2.Length,
                    item.Item3 ? 2 : 1, Synth.SR, false);
                clip.SetData(item.Item2, 0);
                clips[item.Item1] = clip;
                Pending--;
                // A newly built loop may be the one a music layer or the current region is waiting
                // for, so the loops are re-bound here; SFX need nothing more.
                if (item.Item1.StartsWith("music_") || item.Item1.StartsWith("amb_")) RefreshLoops();
            }
            Ready = Pending <= 0;

            var cfg = GameSettings.Current;
            float mv = cfg.music;
            // Layer integrity: calm always audible; combat/boss drop in with intensity.
            musicTarget[2] = BossActive ? 1f : 0f;
            // Outside a boss fight, Intensity 0.5 gives combat 0.7 and calm 1 − 0.7×0.75 = 0.475.
            // At Intensity 0.72 or more, combat saturates at 1 and calm bottoms out at 0.25.
            // During a boss fight, calm sits at 0.15 under the boss layer.
            musicTarget[1] = BossActive ? 0f : Mathf.Clamp01(Intensity * 1.4f);
            musicTarget[0] = BossActive ? 0.15f : (1f - musicTarget[1] * 0.75f);
            for (int i = 0; i < 3; i++)
            {
                float tgt = musicTarget[i] * mv * (i == 0 ? 0.8f : 0.7f);
                // Volumes fade in at 0.6 per second and out at 0.25 per second on unscaled time,
                // so the layers still move while the game is paused or slowed.
                music[i].volume = Mathf.MoveTowards(music[i].volume, tgt, Time.unscaledDeltaTime * (musicTarget[i] > music[i].volume ? 0.6f : 0.25f));
            }
            amb.volume = cfg.sfx * 0.45f;
        }

        void RefreshLoops()
        {
            SetLoop(music[0], "music_" + calmLayer);
            SetLoop(music[1], "music_combat");
            SetLoop(music[2], "music_boss");
            if (!string.IsNullOrEmpty(ambKind)) SetLoop(amb, "amb_" + ambKind);
            // Keep combat layers phase-locked to the calm layer
            if (music[0].clip && music[1].clip && music[1].isPlaying) music[1].timeSamples = music[0].timeSamples % music[1].clip.samples;
            if (music[0].clip && music[2].clip && music[2].isPlaying) music[2].timeSamples = music[0].timeSamples % music[2].clip.samples;
        }

        static void SetLoop(AudioSource s, string name)
        {
            // Does nothing while the clip isn't built yet or is already on the source, so repeated
            // calls neither restart a playing loop nor fail early in boot.
            if (!clips.TryGetValue(name, out var clip) || s.clip == clip) return;
            s.clip = clip;
            s.Play();
        }

        /// <summary>
        /// Stores the region's calm score and ambience names and re-binds at once. If those clips
        /// are still being built, the later RefreshLoops call from Update picks them up. An empty
        /// ambience name leaves the current ambience loop playing as it is.
        /// </summary>
        public static void SetRegionAudio(string calm, string ambience)
        {
            if (I == null) return;
            I.calmLayer = calm;
            I.ambKind = ambience;
            I.RefreshLoops();
        }

        public static AudioSource Play(string id, Vector3 pos, float vol = 1f, float pitch = 1f)
        {
            if (I == null || !clips.TryGetValue(id, out var clip)) return null;
            // Sources are taken round-robin from the pool, so a 29th sound started while all 28
            // are busy cuts off the oldest one. The returned source stays in the pool and is
            // reused when the index comes back around.
            var s = I.pool[I.next];
            I.next = (I.next + 1) % I.pool.Count;
            s.transform.position = pos;
            s.clip = clip;
            s.volume = vol * GameSettings.Current.sfx;
            s.pitch = pitch;
            s.Play();
            return s;
        }

        public static void Play2D(string id, float vol = 1f, float pitch = 1f)
        {
            if (I == null || !clips.TryGetValue(id, out var clip)) return;
            // The pitch is stored on the one shared UI source and stays there until the next
            // Play2D call.
            I.ui.pitch = pitch;
            I.ui.PlayOneShot(clip, vol * GameSettings.Current.sfx);
        }

        public static bool Has(string id) => clips.ContainsKey(id);
    }
}
