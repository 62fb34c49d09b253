/*
 * Builds the shop and forge modals. Each opens a two-column panel through OpenModal and fills both
 * columns from Defs and Game.State. After each completed purchase, sale, craft or upgrade, the
 * method calls itself again, so prices, counts and button states are rebuilt from the changed
 * state. Unaffordable entries are disabled, and the buy, craft and upgrade clicks re-check the
 * cost before changing anything.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Talsaro
{
    public partial class UIRoot
    {
        // ------------------------------------------------------------ shop / crafting

        public void OpenShop(string shopId)
        {
            // An unknown shop id opens nothing.
            if (!Defs.Shops.TryGetValue(shopId, out var shop)) return;
            var panel = OpenModal(shop.name, new Vector2(1300, 820));
            var s = Game.State;
            var left = UIKit.Box(panel, "Buy", new Vector2(0, 1), new Vector2(30, -90), new Vector2(610, 700), new Vector2(0, 1));
            UIKit.Panel(left, UIKit.InkSoft, false);
            UIKit.Scroll(left, out var lc);
            UIKit.VList(lc, 5, 10, TextAnchor.UpperCenter);
            UIKit.Row(lc, $"For sale   <color=#9aa0b8>(you have {s.scrip} scrip)</color>", 20, UIKit.Gold, 32, UIKit.Heading);
            foreach (var iid in shop.items)
            {
                if (!Defs.Items.TryGetValue(iid, out var def)) continue;
                // Price is value × (1 for stackables, otherwise 1 + 0.8 × rarity index) × (1 +
                // 0.05 × hero level), rounded. For example, a value-50 item at rarity index 2
                // bought at level 10 costs 50 × 2.6 × 1.5 = 195.
                int price = Mathf.RoundToInt(def.value * (def.stack > 1 ? 1 : 1f + (int)def.RarityEnum * 0.8f) * (1 + s.level * 0.05f));
                string item = iid;
                var b = UIKit.Button(lc, $"<color={UIKit.Hex(Defs.RarityColor(def.RarityEnum))}>{def.name}</color>   <color=#F2C66B>{price}</color>\n<size=14><color=#9aa0b8>{def.desc}</color></size>",
                    () =>
                    {
                        // Re-checked on click, in case scrip no longer covers the price.
                        if (s.scrip < price) { Toast("Not enough scrip."); return; }
                        s.scrip -= price;
                        // Uses of the form "ammo:<type>:<count>" add count rounds to that ammo
                        // reserve instead of creating an inventory item.
                        if (def.use != null && def.use.StartsWith("ammo:"))
                        {
                            var p = def.use.Split(':');
                            s.SetAmmo(p[1], s.Ammo(p[1]) + int.Parse(p[2]));
                            Toast($"+{p[2]} {PlayerCombat.AmmoName(p[1])}");
                        }
                        else s.Give(def.stack <= 1 ? Loot.MakeInstance(item, def.RarityEnum, s.level) : s.AddItemPreview(item, 1));
                        AudioManager.Play2D("pickup", 0.6f, 1.0f);
                        // Rebuilding refreshes the scrip total and which buttons are affordable.
                        OpenShop(shopId);
                    }, 17, 64);
                b.GetComponentInChildren<Text>().alignment = TextAnchor.MiddleLeft;
                b.interactable = s.scrip >= price;
            }
            var right = UIKit.Box(panel, "Sell", new Vector2(1, 1), new Vector2(-30, -90), new Vector2(610, 700), new Vector2(1, 1));
            UIKit.Panel(right, UIKit.InkSoft, false);
            UIKit.Scroll(right, out var rc);
            UIKit.VList(rc, 5, 10, TextAnchor.UpperCenter);
            UIKit.Row(rc, "Sell from your satchel", 20, UIKit.Gold, 32, UIKit.Heading);
            // Sellable items are those that are not equipped, are not "vesper", have a def and are
            // not quest items. ToList takes a snapshot of the inventory.
            foreach (var it in s.inventory.Where(i => !s.IsEquipped(i.uid) && i.def != "vesper" && i.Def != null && i.Def.SlotEnum != Slot.Quest).ToList())
            {
                // Items pay a third of Loot.Value, with a minimum of 1. A value of 100 pays 33,
                // and anything under 3 pays 1.
                var item = it; int price = Mathf.Max(1, Loot.Value(it) / 3);
                var b = UIKit.Button(rc, $"<color={UIKit.Hex(Defs.RarityColor(it.Rarity))}>{it.DisplayName}</color>{(it.count > 1 ? " ×" + it.count : "")}   <color=#F2C66B>+{price}</color>",
                    () => { s.inventory.Remove(item); s.scrip += price; AudioManager.Play2D("pickup", 0.5f, 1.3f); Events.RaiseInventory(); OpenShop(shopId); }, 17, 40);
                b.GetComponentInChildren<Text>().alignment = TextAnchor.MiddleLeft;
            }
        }

        public void OpenCrafting()
        {
            var panel = OpenModal("The Orrery Forge", new Vector2(1300, 820));
            var s = Game.State;
            var left = UIKit.Box(panel, "Recipes", new Vector2(0, 1), new Vector2(30, -90), new Vector2(610, 700), new Vector2(0, 1));
            UIKit.Panel(left, UIKit.InkSoft, false);
            UIKit.Scroll(left, out var lc);
            UIKit.VList(lc, 5, 10, TextAnchor.UpperCenter);
            UIKit.Row(lc, "Recipes", 20, UIKit.Gold, 32, UIKit.Heading);
            foreach (var rec in Defs.Recipes.Values)
            {
                // Recipes whose result has no item def are left out of the list.
                if (!Defs.Items.TryGetValue(rec.result, out var rdef)) continue;
                // can is evaluated when the list is built. The rebuild after each craft keeps it
                // in step with the new counts.
                bool can = s.scrip >= rec.scrip && rec.inputs.All(i => s.CountOf(i.item) >= i.min);
                var recipe = rec;
                // Each input is shown as "name have/need", falling back to the raw id when the
                // item has no def.
                string mat = string.Join(", ", rec.inputs.Select(i => $"{(Defs.Items.TryGetValue(i.item, out var d) ? d.name : i.item)} {s.CountOf(i.item)}/{i.min}"));
                var b = UIKit.Button(lc, $"<color={UIKit.Hex(Defs.RarityColor(rdef.RarityEnum))}>{rdef.name}</color>   <color=#F2C66B>{rec.scrip} scrip</color>\n<size=14><color=#9aa0b8>{mat}</color></size>",
                    () =>
                    {
                        if (!can) return;
                        s.scrip -= recipe.scrip;
                        // Exactly the required amount of each input is consumed.
                        foreach (var i in recipe.inputs) s.RemoveItem(i.item, i.min);
                        s.Give(rdef.stack <= 1 ? Loot.MakeInstance(recipe.result, rdef.RarityEnum, s.level) : s.AddItemPreview(recipe.result, 1));
                        AudioManager.Play2D("parry", 0.6f, 0.8f);
                        Toast($"Forged: {rdef.name}");
                        OpenCrafting();
                    }, 17, 64);
                b.GetComponentInChildren<Text>().alignment = TextAnchor.MiddleLeft;
                b.interactable = can;
            }
            // Upgrading.
            var right = UIKit.Box(panel, "Upgrade", new Vector2(1, 1), new Vector2(-30, -90), new Vector2(610, 700), new Vector2(1, 1));
            UIKit.Panel(right, UIKit.InkSoft, false);
            UIKit.Scroll(right, out var rc);
            UIKit.VList(rc, 5, 10, TextAnchor.UpperCenter);
            UIKit.Row(rc, "Retune equipment (+1 item level)", 20, UIKit.Gold, 32, UIKit.Heading);
            // Eligible items are non-stackable gear that is neither quest nor consumable, equipped
            // pieces included.
            foreach (var it in s.inventory.Where(i => i.Def != null && i.Def.stack <= 1 && i.Def.SlotEnum != Slot.Quest && i.Def.SlotEnum != Slot.Consumable).ToList())
            {
                var item = it;
                // Cost grows with level and rarity. A level-4 item at rarity 2 needs 40 × 4 × 3 =
                // 480 scrip and 1 + 4/3 = 2 shards, using integer division.
                int cost = 40 * it.level * (1 + it.rarity);
                int shards = 1 + it.level / 3;
                bool can = s.scrip >= cost && s.CountOf("resonant_shard") >= shards;
                var b = UIKit.Button(rc, $"<color={UIKit.Hex(Defs.RarityColor(it.Rarity))}>{it.DisplayName}</color> <color=#9aa0b8>Lv {it.level}</color>   <color=#F2C66B>{cost} scrip + {shards} Resonant Shard</color>",
                    () =>
                    {
                        if (!can) return;
                        s.scrip -= cost; s.RemoveItem("resonant_shard", shards);
                        // The level is raised on the instance itself. Invalidating stats lets
                        // equipped gear pick up the change, and worn gear's max vigor and armor
                        // are handed to the hero.
                        item.level++; PlayerStats.Invalidate(); if (Game.Player) { Game.Player.Health.maxHealth = PlayerStats.Get("maxVigor"); Game.Player.Health.armor = PlayerStats.Get("armor"); } AudioManager.Play2D("parry", 0.5f, 1.2f);
                        OpenCrafting();
                    }, 16, 44);
                b.GetComponentInChildren<Text>().alignment = TextAnchor.MiddleLeft;
                b.interactable = can;
            }
        }
    }
}
