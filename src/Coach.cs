/*
 * Shows one-time contextual tips in a top-centre panel and keeps name plates floating over NPCs.
 * Offer marks a tip as used in the save and queues it. Each frame, Update checks the tip triggers
 * while gameplay is live, then UpdateHintPanel shows queued tips one at a time with a fade and a
 * gap between them. UpdatePlates builds a plate for each NPC and fades it by camera distance.
 * Awake reads UIRoot.I, so the UI root must exist before Create is called.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Talsaro
{
    // The coach: short tips offered once per save in context, and floating name
    // plates over people with talk prompts. Tips never block, never stack, and
    // every one is shown at most once.
    public class Coach : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it points at whichever Coach woke last.
        /// </summary>
        public static Coach I { get; private set; }

        public static void Create(GameObject host)
        {
            // Returns early when a Coach is already registered, so a host never gets a second one.
            if (I != null) return;
            host.AddComponent<Coach>();
        }

        RectTransform panel;
        RectTransform plateLayer;
        Text hintText;
        Image hintBg;
        /// <summary>
        /// showT is the seconds left on the current tip; cooldown is the gap left before the next
        /// tip may appear.
        /// </summary>
        float showT, cooldown;

        void Awake()
        {
            I = this;
            var ui = UIRoot.I;
            plateLayer = UIKit.Fill(ui.FloatLayer, "NamePlates");

            // Panel is centred 74 units below the top edge; its size is recomputed every frame
            // while a tip is shown.
            panel = UIKit.Box(ui.Root, "Hint", new Vector2(0.5f, 1f), new Vector2(0, -74), new Vector2(820, 64), new Vector2(0.5f, 1f));
            hintBg = panel.gameObject.AddComponent<Image>();
            hintBg.sprite = UIKit.White;
            // Neither the background nor the text takes raycasts, so a showing tip never swallows
            // clicks.
            hintBg.raycastTarget = false;
            hintText = UIKit.Label(panel, "", 24, UIKit.Bone, TextAnchor.MiddleCenter, UIKit.Body, "HintText");
            hintText.supportRichText = true;
            hintText.raycastTarget = false;
            hintText.rectTransform.offsetMin = new Vector2(24, 6);
            hintText.rectTransform.offsetMax = new Vector2(-24, -6);
            panel.gameObject.SetActive(false);

            // These static events outlive the component, which is why OnDestroy unsubscribes both
            // handlers.
            Events.ItemGained += OnItem;
            Events.Killed += OnKilled;
        }

        void OnDestroy()
        {
            Events.ItemGained -= OnItem;
            Events.Killed -= OnKilled;
        }

        void OnItem(string id, int count)
        {
            // Only gear triggers the Codex tip: a known item whose slot is not Material,
            // Consumable or Quest. Unknown ids are ignored.
            if (Defs.Items.TryGetValue(id, out var it) && it.slot != "Material" && it.slot != "Consumable" && it.slot != "Quest")
                Offer("codex", "New gear goes to your Codex. Press " + K(Act.Codex) + " to equip it, spend skill points and read the journal.");
        }

        /// <summary>
        /// Formats an action's primary key as bold gold text in brackets. An unbound action passes
        /// an empty string to Pretty.
        /// </summary>
        static string K(Act a) => "<b><color=#ffd27a>[" + InputMap.Pretty(InputMap.Primary.TryGetValue(a, out var s) ? s : "") + "]</color></b>";

        void OnKilled(Damageable d, DamageInfo info)
        {
            // Null targets and the player's own death never trigger the Chorus tip.
            if (d == null || Game.Player == null || d.gameObject == Game.Player.gameObject) return;
            Offer("cantrips", "Kills charge your Chorus (blue bar). Cast cantrips with " + K(Act.Cantrip1) + " " + K(Act.Cantrip2) + " " + K(Act.Cantrip3) + ": brand a foe with Starlance, then shoot it to detonate.");
        }

        public void Offer(string id, string text)
        {
            // With hints turned off or no save loaded, the offer is dropped and no flag is set.
            if (!GameSettings.Current.showHints || Game.State == null) return;
            string key = "hint_" + id;
            if (Game.State.Flag(key)) return;
            // Also skips an id that is already waiting in the queue.
            foreach (var q in queue) if (q.Item1 == id) return;
            // The flag is written when the tip is queued, not when it is shown, so a queued tip
            // counts as used even if it never reaches the screen.
            Game.State.SetFlag(key, true);
            queue.Enqueue((id, text));
        }

        readonly Queue<(string, string)> queue = new();
        /// <summary>
        /// Maps each NPC to its (name, role) labels. Both labels sit under one plate box, reached
        /// as Item1's parent.
        /// </summary>
        readonly Dictionary<Npc, (Text, Text)> plates = new();

        // ---- currently-visible name plates ----
        public int VisiblePlates
        {
            get
            {
                int n = 0;
                foreach (var kv in plates)
                    if (kv.Value.Item1 && kv.Value.Item1.transform.parent.gameObject.activeSelf) n++;
                return n;
            }
        }

        public string CurrentHint => panel != null && panel.gameObject.activeSelf ? hintText.text : "";

        const float HintTime = 7.5f;

        void Update()
        {
            var p = Game.Player;
            bool live = p != null && !Game.InMenu && !Game.Paused && !Dialogue.Active && !UIRoot.ModalOpen;
            // spawnT counts seconds since a player appeared, even while not live, and drops to
            // zero whenever there is no player. The 2.5 s and 3 s thresholds below delay the spawn
            // tips.
            if (p == null) spawnT = 0; else spawnT += Time.deltaTime;
            if (live)
            {
                Triggers(p);
            }
            UpdateHintPanel(live);
            UpdatePlates(live);
        }

        float spawnT;

        void Triggers(PlayerController p)
        {
            if (spawnT > 2.5f)
                Offer("move", K(Act.Forward) + K(Act.Left) + K(Act.Back) + K(Act.Right) + " move · mouse looks · " + K(Act.Jump) + " jump (again in the air to Tidestep) · " + K(Act.Dash) + " glide-dash through attacks.");

            if (Game.Region == "vigil" && spawnT > 3f)
                Offer("hub", "Vigil is safe. Walk up to people and press " + K(Act.Interact) + " to talk. Shrines heal you and become your respawn point.");

            if (Game.Region == "ossuary" && spawnT > 3f)
                Offer("dungeon", "The Ossuary rebuilds itself every visit. Ring the hymn bells in order to open sealed doors; cracked walls hide secrets.");

            // foes nearby
            float near = 999f;
            // near starts at a large sentinel. The combat tip needs a living foe within 24 units;
            // the Crescendo tip needs a Crescendo foe within 14.
            bool crescendo = false;
            foreach (var e in EnemyBase.All)
            {
                // Skips destroyed or dead enemies so corpses neither count as near nor carry
                // Crescendo.
                if (e == null || e.Health == null || e.Health.health <= 0) continue;
                float d = Vector3.Distance(e.transform.position, p.transform.position);
                if (d < near) near = d;
                if (d < 14f && e.Health.Has("Crescendo")) crescendo = true;
            }
            if (near < 24f)
                Offer("combat", K(Act.Fire) + " fire · " + K(Act.Aim) + " aim for crits · " + K(Act.Reload) + " reload · " + K(Act.Melee) + " melee. Swap guns with " + K(Act.Weapon1) + "–" + K(Act.Weapon3) + ".");
            if (crescendo)
                Offer("coda", "A foe glows gold: it is in Crescendo. Press " + K(Act.Melee) + " up close for a Coda finisher, which restores vigor, ammo and Chorus.");
            // Fires below 35% health, for example 30 of 100.
            if (p.Health != null && p.Health.Frac < 0.35f)
                Offer("lowhp", "Vigor is low. Dash away with " + K(Act.Dash) + ", or land a Coda finisher to heal. Mend Draughts are used from the Codex.");
        }

        void UpdateHintPanel(bool live)
        {
            // When not live, the panel hides but showT and cooldown are left as they are, so a tip
            // in progress carries on once play resumes.
            if (!live) { if (panel.gameObject.activeSelf) panel.gameObject.SetActive(false); return; }
            if (showT <= 0)
            {
                cooldown -= Time.deltaTime;
                // A new tip appears only after the cooldown has run out and something is queued.
                // Otherwise the panel is hidden.
                if (cooldown <= 0 && queue.Count > 0)
                {
                    var (id, text) = queue.Dequeue();
                    hintText.text = text;
                    showT = HintTime;
                    panel.gameObject.SetActive(true);
                    AudioManager.Play2D("toast", 0.45f);
                }
                else if (panel.gameObject.activeSelf) panel.gameObject.SetActive(false);
                return;
            }
            showT -= Time.deltaTime;
            // Fades in over the first 0.4 s and out over the last 0.4 s. For example, 0.2 s after
            // the tip starts, showT is 7.3, min(7.3, 0.2) / 0.4 gives alpha 0.5, and in between
            // alpha stays at 1.
            float a = Mathf.Clamp01(Mathf.Min(showT, HintTime - showT) / 0.4f);
            hintBg.color = new Color(0.05f, 0.04f, 0.10f, 0.78f * a);
            hintText.color = new Color(UIKit.Bone.r, UIKit.Bone.g, UIKit.Bone.b, a);
            // size the panel to the text
            float w = Mathf.Clamp(hintText.preferredWidth + 60, 420, 980);
            var gen = hintText.GetGenerationSettings(new Vector2(w - 48, 0));
            float h = hintText.cachedTextGeneratorForLayout.GetPreferredHeight(hintText.text, gen) / hintText.pixelsPerUnit;
            panel.sizeDelta = new Vector2(w, Mathf.Max(56, h + 22));
            // When the tip ends this frame, the next one waits a further 1.2 s.
            if (showT <= 0) cooldown = 1.2f;
        }

        void UpdatePlates(bool live)
        {
            var cam = Camera.main;
            var p = Game.Player;

            // build plates for new NPCs
            foreach (var n in Npc.All)
            {
                if (n == null) continue;
                // Plates are built for newly seen NPCs every frame, even when not live, and start
                // hidden.
                if (!plates.ContainsKey(n)) plates[n] = MakePlate(n);
            }

            var dead = new List<Npc>();
            foreach (var kv in plates)
            {
                var n = kv.Key;
                // A destroyed NPC compares equal to null. Its plate is destroyed, and the key is
                // removed after the loop because the dictionary cannot change while it is being
                // enumerated.
                if (n == null) { if (kv.Value.Item1) Destroy(kv.Value.Item1.transform.parent.gameObject); dead.Add(n); continue; }
                var go = kv.Value.Item1.transform.parent.gameObject;

                bool show = live && cam != null && p != null;
                float a = 0f;
                Vector3 sp = default;
                if (show)
                {
                    var head = n.transform.position + Vector3.up * (n.Height + 0.45f);
                    float d = Vector3.Distance(cam.transform.position, head);
                    sp = cam.WorldToScreenPoint(head);
                    // Full alpha within 13 units of the head point and none beyond 18. For
                    // example, d = 15.5 gives (18 − 15.5) / 5 = 0.5. A point behind the camera
                    // (sp.z ≤ 0) and the current dialogue speaker get no plate.
                    a = sp.z > 0 ? Mathf.Clamp01((18f - d) / 5f) : 0f;
                    if (Dialogue.Speaker == n) a = 0;
                }
                if (a <= 0.01f)
                {
                    if (go.activeSelf) go.SetActive(false);
                    continue;
                }
                if (!go.activeSelf) go.SetActive(true);
                // The local point is measured from the layer's pivot, while plates are anchored at
                // its lower-left corner. Adding half the layer's size turns one into the other
                // when that pivot is centred.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(plateLayer, sp, null, out var lp);
                ((RectTransform)go.transform).anchoredPosition = lp + plateLayer.rect.size * 0.5f;

                var name = kv.Value.Item1;
                var role = kv.Value.Item2;
                name.color = new Color(UIKit.Bone.r, UIKit.Bone.g, UIKit.Bone.b, a);
                role.color = new Color(UIKit.Gold.r, UIKit.Gold.g, UIKit.Gold.b, a * 0.9f);
            }
            foreach (var n in dead) plates.Remove(n);
        }

        (Text, Text) MakePlate(Npc n)
        {
            // Bottom-centre pivot makes the plate rise upward from the projected head point.
            var box = UIKit.Box(plateLayer, "Plate_" + n.id, Vector2.zero, Vector2.zero, new Vector2(420, 60), new Vector2(0.5f, 0f));
            // split "Name, Title" or "Name of the Region" onto two lines
            string name = n.displayName, role = "";
            // A comma at index 0 is not treated as a split. "Warden of the Vigil" becomes name
            // "Warden" and role "of the Vigil", because the substring starts after the space.
            int comma = name.IndexOf(',');
            if (comma > 0) { role = name.Substring(comma + 1).Trim(); name = name.Substring(0, comma).Trim(); }
            else if (name.Contains(" of the ")) { int i = name.IndexOf(" of the "); role = name.Substring(i + 1); name = name.Substring(0, i); }
            var t = UIKit.Label(box, name, 22, UIKit.Bone, TextAnchor.LowerCenter, UIKit.Heading, "Name");
            // Lifts the name 18 units so it sits above the role line.
            t.rectTransform.anchoredPosition = new Vector2(0, 18);
            var r = UIKit.Label(box, role, 16, UIKit.Gold, TextAnchor.LowerCenter, UIKit.Body, "Role");
            foreach (var tx in new[] { t, r })
            {
                tx.raycastTarget = false;
                var o = tx.gameObject.AddComponent<Outline>();
                o.effectColor = new Color(0, 0, 0, 0.75f);
                o.effectDistance = new Vector2(1.2f, -1.2f);
            }
            box.gameObject.SetActive(false);
            return (t, r);
        }
    }
}
