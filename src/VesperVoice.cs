/*
 * Speaks the companion's barks in reply to game events and timers. Once plays a line a single
 * time, ever, guarded by an in-memory set and a saved "vesper_" flag. Say plays repeatable lines
 * only while a shared cooldown has run out. Update ticks that cooldown, reacts to low health and
 * plays an idle line after 75 s out of combat, raising trust. Handlers subscribe in OnEnable and
 * unsubscribe in OnDisable, so a disabled voice hears nothing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Talsaro
{
    public class VesperVoice : MonoBehaviour
    {
        /// <summary>
        /// Starts at 8, so repeatable lines stay silent for the first 8 seconds of play outside
        /// menus.
        /// </summary>
        private float cooldown = 8f;
        private readonly HashSet<string> said = new HashSet<string>();
        private float idleT;

        void OnEnable()
        {
            Events.HarmonicTriggered += OnHarmonic;
            Events.LocationReached += OnLocation;
            Events.FlagSet += OnFlag;
            Events.Killed += OnKilled;
            Events.LevelUp += OnLevel;
        }

        void OnDisable()
        {
            Events.HarmonicTriggered -= OnHarmonic;
            Events.LocationReached -= OnLocation;
            Events.FlagSet -= OnFlag;
            Events.Killed -= OnKilled;
            Events.LevelUp -= OnLevel;
        }

        /// <summary>
        /// Skips the shared cooldown but resets it, so a one-time line holds off random chatter for
        /// cd seconds. Returns true only when the line is actually spoken.
        /// </summary>
        private bool Once(string key, string line, float cd = 6f)
        {
            if (said.Contains(key) || Game.State == null || Game.State.Flag("vesper_" + key)) return false;
            said.Add(key); Game.State.SetFlag("vesper_" + key, true);
            Events.RaiseBark("Vesper", line); cooldown = cd; return true;
        }

        private void Say(string line, float cd = 10f)
        {
            if (cooldown > 0f) return;
            Events.RaiseBark("Vesper", line); cooldown = cd;
        }

        private void OnHarmonic(HarmonicRule r, Vector3 p)
        {
            switch (r.id)
            {
                case "marked_detonate": Once("h_star", "Did you feel that? Starlight and a gunshot, same chord. That's the trick of this world, you know. It's all one song."); break;
                case "undertow_shotgun": Once("h_tide", "Lift them, then hit them. Simple. Elegant. Slightly mean. I approve."); break;
                case "stilled_shatter": Once("h_still", "Time-frozen porcelain breaks so prettily. Sorry. That was a terrible thing to enjoy."); break;
            }
        }

        /// <summary>
        /// Random kill remarks, used with a 4% chance per ordinary enemy kill.
        /// </summary>
        private static readonly string[] Lines = {
            "Nice shot. I'd clap, but, well.",
            "That one was crying. I think it was relieved.",
            "Reload, darling. I'm running on fumes and attitude.",
            "Keep moving. The Hush likes things that stand still.",
            "We make a good duet, you and I.",
            "Porcelain. Again. Somebody in the Choir really liked dolls."
        };

        private void OnLocation(string loc)
        {
            switch (loc)
            {
                case "ossuary_floor_1": Once("oss1", "Bones. Bells. Candles that never burn down. Someone has been singing in here for a very long time."); break;
                case "ossuary_floor_2": Once("oss2", "Can you hear it? Under the hum. Voices. Lots of them. Not singing because they want to."); break;
                case "ossuary_floor_4": Once("deep", "Deeper than the Cantor went. This part of the spine is older than the Choir. Older than me, maybe."); break;
                case "region:vigil": Once("vigil", "Vigil. They tied the moon down so it wouldn't fall back into the sky. People here are very practical about impossible things."); break;
            }
        }

        private void OnFlag(string f)
        {
            if (f == "met_amon") Once("amon", "Three voices in one throat, and he still sounds lonely. I like him.", 4f);
            if (f == "saw_wren") Once("wren", "...That's your sibling, isn't it. You don't remember, but your hands do. You're shaking.", 4f);
            if (f == "secret_found") Once("secret", "A hidden room! Somebody wanted something kept. Let's be rude and take it.");
            if (f == "hymnlock_solved") Once("hymn", "Perfect pitch. Well, perfect aim, which in this place is the same thing.");
            // Lore flags get one of two lines at random, at most once per 20 s cooldown.
            if (f.StartsWith("lore:")) Say(Random.value < 0.5f ? "Voices from before. Echo Stones remember everything; that's what makes them sad." : "I knew someone who talked like that, once. Before I was a gun.", 20f);
        }

        private void OnKilled(Damageable d, DamageInfo info)
        {
            if (d.team != Team.Enemy) return;
            var e = d.GetComponent<EnemyBase>(); if (e == null) return;
            // Only enemy-team kills with an EnemyBase count; two enemy ids have one-time lines,
            // and all others may give a random quip.
            if (e.Def.id == "templar") Once("templar", "Down it goes. Its armour was singing the whole time. Did you notice? Like a shell with the sea in it.");
            else if (e.Def.id == "bellwraith") Once("wraith", "One less bell. They used to ring for weddings, you know. Before.");
            else if (Random.value < 0.04f) Say(Lines[Random.Range(0, Lines.Length)], 18f);
        }

        private void OnLevel(int l) { if (l == 2) Once("lvl2", "You're getting louder. In a good way. The note in your chest is brighter."); }

        void Update()
        {
            // Returning early in menus also stops the cooldown from ticking there.
            if (Game.Player == null || Game.InMenu) return;
            cooldown -= Time.deltaTime;
            var p = Game.Player;
            // Below 25% health the warning is spoken once, and that frame skips the rest.
            if (p.Health.Frac < 0.25f && !p.Health.IsDead && Once("lowhp", "You're bleeding light. Dash. Hit something gold. Live, please, I've only just met you.")) return;
            // Below 20% the repeatable hints play whenever the cooldown allows, every 14 s at
            // most.
            if (p.Health.Frac < 0.2f && cooldown <= 0f) Say(Random.value < 0.5f ? "Gold ones! Hit the glowing ones for a Coda!" : "Too close. Dash through them.", 14f);

            bool combat = EnemyBase.All.Exists(e => e && e.Alerted);
            // Any alerted enemy resets the idle timer, so idle lines come only after 75 s with
            // none alerted.
            idleT = combat ? 0f : idleT + Time.deltaTime;
            if (idleT > 75f)
            {
                idleT = 0f;
                string[] idle = {
                    "Do you remember dying? I do. Mine, I mean. It was quiet. Everything after has been very loud. I prefer loud.",
                    "The sky-sea is moving tonight. Look up. There, a whale-fall. Make a wish.",
                    "I wonder sometimes whose hand made me. Whoever it was had very cold fingers.",
                    "If the song really ends, do you think we'll hear it end? Or will it just... not be there?",
                    "Hum something. Anything. ...No? Fine. I'll hum. You can't hear it, but I'm humming."
                };
                Say(idle[Random.Range(0, idle.Length)], 30f);
                // Trust rises each idle period even when the cooldown holds back the line.
                Game.State.vesperTrust++;
            }
        }
    }
}
