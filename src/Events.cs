/*
 * Holds static events that any system can subscribe to, each paired with a Raise method that other
 * code calls to fire it. Every raiser uses a null-conditional Invoke, so raising with no
 * subscribers does nothing. Handlers run synchronously inside the raiser's call, in subscription
 * order. Because the events are static, a subscriber stays referenced until it unsubscribes.
 */
using System;
using UnityEngine;

namespace Talsaro
{
    /// <summary>
    /// Global event bus. Loose coupling for cross-system reactions (quest progress,
    /// harmonic reactions, music). Keep payloads small value types.
    /// </summary>
    public static class Events
    {
        /// <summary>
        /// The amount is passed as its own argument beside the DamageInfo.
        /// </summary>
        public static event Action<Damageable, DamageInfo, float> Damaged;   // target, info, amount
        public static event Action<Damageable, DamageInfo> Killed;
        /// <summary>
        /// Carries only the definition id string, separate from Killed, for listeners that match by
        /// EnemyDef id.
        /// </summary>
        public static event Action<string> EnemyKilledId;                    // defId
        public static event Action<string, string> StatusApplied;            // status, targetId
        public static event Action<HarmonicRule, Vector3> HarmonicTriggered;
        public static event Action<string, int> ItemGained;                  // itemId, count
        public static event Action<string> FlagSet;                          // flag id/label
        public static event Action<string> LocationReached;                  // region/landmark id
        public static event Action<string> Talked;                           // npc id
        public static event Action<string> Toast;
        public static event Action<string, string> Bark;                     // speaker, line (world chatter, auto-fades)
        public static event Action<int> LevelUp;
        public static event Action QuestsChanged;
        public static event Action InventoryChanged;
        public static event Action<float> CombatIntensity;                   // 0..1, for music

        /// <summary>
        /// Each raiser runs every handler before it returns. An exception in one handler stops the
        /// rest and propagates to the caller.
        /// </summary>
        public static void RaiseDamaged(Damageable t, DamageInfo i, float a) => Damaged?.Invoke(t, i, a);
        public static void RaiseKilled(Damageable t, DamageInfo i) => Killed?.Invoke(t, i);
        public static void RaiseEnemyKilled(string id) => EnemyKilledId?.Invoke(id);
        public static void RaiseStatus(string s, string t) => StatusApplied?.Invoke(s, t);
        public static void RaiseHarmonic(HarmonicRule r, Vector3 p) => HarmonicTriggered?.Invoke(r, p);
        public static void RaiseItem(string id, int c) => ItemGained?.Invoke(id, c);
        public static void RaiseFlag(string f) => FlagSet?.Invoke(f);
        public static void RaiseLocation(string l) => LocationReached?.Invoke(l);
        public static void RaiseTalked(string n) => Talked?.Invoke(n);
        public static void RaiseToast(string t) => Toast?.Invoke(t);
        public static void RaiseBark(string s, string l) => Bark?.Invoke(s, l);
        public static void RaiseLevelUp(int l) => LevelUp?.Invoke(l);
        public static void RaiseQuests() => QuestsChanged?.Invoke();
        public static void RaiseInventory() => InventoryChanged?.Invoke();
        public static void RaiseIntensity(float v) => CombatIntensity?.Invoke(v);
    }
}
