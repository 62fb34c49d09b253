/*
 * Shared vocabulary for the game: team allegiance, AI states, damage keys, item rarity and
 * equipment slots, input actions, graphics presets and room kinds, plus IShootable for anything
 * that reacts to a hit described by DamageInfo.
 */
using UnityEngine;

namespace Talsaro
{
    public enum Team { Player, Enemy, Neutral }

    public interface IShootable
    {
        void OnShot(DamageInfo info);
    }

    public enum AIState { Idle, Patrol, Chase, Attack, Stagger, Dead }

    public enum Key
    {
        Physical, Lumen, Tide, Tense, Verdance, Rift, Hush
    }
    public enum Rarity { Murmur, Refrain, Aria, Anthem, Canticle, Requiem }
    /// <summary>
    /// None comes first, so it is the value 0 and the default of any unset Slot field.
    /// </summary>
    public enum Slot { None, Gun, Melee, Mask, Coat, Gloves, Boots, Relic, Consumable, Material, Quest }

    public enum Act
    {
        Forward, Back, Left, Right, Jump, Dash, Sprint, Fire, Aim, Reload, Melee,
        Cantrip1, Cantrip2, Cantrip3, Weapon1, Weapon2, Weapon3, NextWeapon,
        Interact, Shoulder, Codex, Map, Journal, Pause, QuickSave, QuickLoad
    }

    public enum GfxPreset { Low, Medium, High, Ultra }
    public enum RoomType { Start, Combat, Treasure, Lore, HymnLock, Shrine, Exit, Boss, Secret, Hall }
}
