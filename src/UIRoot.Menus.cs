/*
 * Builds every full-screen menu under the shared menus layer: title screen, save-slot picker,
 * character creation, credits, pause, tabbed settings, death screen, lore pages and the dialogue
 * box. Every screen method except ShowDialogue first calls HideMenus, which empties the menus
 * layer. It then builds its screen from UIKit widgets and passes one button to Select, so keyboard
 * and controller navigation start there. Screens lead to each other through button callbacks, for
 * example title to slots to creation to Game.I.NewGame. The modal, deathOpen and loreOpen fields,
 * together with Dialogue.Active, feed ModalOpen and decide what CloseModal may dismiss and when
 * the cursor is locked again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Talsaro
{
    /// <summary>
    /// Title, save slots, character creation, credits, pause, settings, death,
    /// lore and dialogue screens.
    /// </summary>
    public partial class UIRoot
    {
        /// <summary>
        /// mainMenu and pauseMenu point at the current title and pause screens. dialogueBox points
        /// at the live dialogue panel so a new line or HideDialogue can destroy it. HideMenus
        /// resets all three to null.
        /// </summary>
        GameObject mainMenu, pauseMenu, dialogueBox;

        /// <summary>
        /// True while a modal, an active dialogue, the death screen or a lore page is open. False
        /// before Create has set I.
        /// </summary>
        public static bool ModalOpen =>
            I != null && (I.modal != null || Dialogue.Active || I.deathOpen || I.loreOpen);

        // ------------------------------------------------------------ title

        public void ShowMainMenu()
        {
            HideMenus();
            // HideMenus locks and hides the cursor whenever the game is neither in a menu nor
            // paused, so the cursor is released again after that call.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // The title screen is built without MakeScreen's dim backdrop. The gradient shade on
            // the next line darkens only the left 62% of the screen (anchorMax x of .62), behind
            // the title and buttons.
            var scr = MakeScreen("MainMenu", false);
            mainMenu = scr.gameObject;
            UIKit.Img(scr, new Color(.01f, .01f, .04f, .85f), UIKit.Gradient, "Shade").rectTransform.anchorMax = new Vector2(.62f, 1);
            UIKit.LabelAt(scr, "TALSARO", 120, UIKit.Bone, new Vector2(0, 1), new Vector2(110, -150), new Vector2(900, 150),
                TextAnchor.MiddleLeft, UIKit.Heading).rectTransform.pivot = new Vector2(0, 1);
            UIKit.LabelAt(scr, "REQUIEM OF THE SINGING SKY", 26, UIKit.Gold, new Vector2(0, 1), new Vector2(116, -300), new Vector2(900, 40),
                TextAnchor.MiddleLeft, UIKit.Heading).rectTransform.pivot = new Vector2(0, 1);
            UIKit.LabelAt(scr, "<i>Every bullet is a note. Every spell is a held breath.\nEvery silence is a death that has not finished happening.</i>",
                20, UIKit.Muted, new Vector2(0, 1), new Vector2(116, -350), new Vector2(760, 70), TextAnchor.UpperLeft).rectTransform.pivot = new Vector2(0, 1);

            var list = UIKit.Box(scr, "Buttons", new Vector2(0, 0), new Vector2(110, 120), new Vector2(420, 420), new Vector2(0, 0));
            // LowerLeft alignment stacks the buttons upward from the bottom-left corner of the
            // box.
            UIKit.VList(list, 10, 0, TextAnchor.LowerLeft);
            // LatestSlot returns -1 when every slot is empty. In that case no Continue button is
            // made, and New Song becomes both the primary button and the initial selection.
            int latest = LatestSlot();
            Button first = null;
            if (latest >= 0)
                first = UIKit.Button(list, "Continue", () => Game.I.LoadGame(latest), 26, 58, primary: true);
            var newSong = UIKit.Button(list, "New Song", () => ShowSlots(true), 24, 54, primary: latest < 0);
            if (first == null) first = newSong;
            UIKit.Button(list, "Load", () => ShowSlots(false), 22, 52);
            // ShowMainMenu is passed as the back action, so pressing Done in settings rebuilds
            // this title screen.
            UIKit.Button(list, "Settings", () => ShowSettings(ShowMainMenu), 22, 52);
            UIKit.Button(list, "Credits", ShowCredits, 22, 52);
            UIKit.Button(list, "Quit", Application.Quit, 22, 52);

            UIKit.LabelAt(scr, "Act I build · Unity 6 · all art, music and sound original", 15, UIKit.Muted, new Vector2(1, 0), new Vector2(-24, 18),
                new Vector2(700, 24), TextAnchor.LowerRight).rectTransform.pivot = new Vector2(1, 0);
            Select(first);
        }

        static int LatestSlot()
        {
            // Starting at -1 with an empty timestamp means any filled slot beats "no slot", even
            // one whose lastSaved is null.
            int best = -1;
            string bestTime = "";
            for (int i = 0; i < SaveSystem.Slots; i++)
            {
                var st = SaveSystem.Peek(i);
                if (st == null) continue;
                // Timestamps are compared as strings in ordinal order. The >= lets a later slot
                // win ties: if slots 0 and 2 are filled and both lack a timestamp, slot 2 is
                // returned. Empty slots (Peek returns null) are skipped.
                if (string.CompareOrdinal(st.lastSaved ?? "", bestTime) >= 0)
                {
                    best = i;
                    bestTime = st.lastSaved ?? "";
                }
            }
            return best;
        }

        /// <summary>
        /// In new-game mode every slot, filled or empty, leads to ShowCreation for that slot. In
        /// load mode only filled slots can be clicked, and clicking one loads it directly.
        /// </summary>
        void ShowSlots(bool newGame)
        {
            HideMenus();
            var panel = UIKit.Box(MakeScreen("Slots"), "Panel", new Vector2(.5f, .5f), Vector2.zero, new Vector2(860, 560));
            UIKit.Panel(panel);
            UIKit.LabelAt(panel, newGame ? "Choose where your song is written" : "Load a song", 34, UIKit.Gold, new Vector2(.5f, 1), new Vector2(0, -50),
                new Vector2(800, 50), TextAnchor.MiddleCenter, UIKit.Heading);
            var list = UIKit.Box(panel, "List", new Vector2(.5f, .5f), new Vector2(0, -10), new Vector2(760, 360));
            UIKit.VList(list, 12, 0, TextAnchor.UpperCenter);
            Button first = null;
            for (int i = 0; i < SaveSystem.Slots; i++)
            {
                // The C# for-loop variable is a single variable shared by all iterations. Without
                // this copy, every button's closure would see the final value, SaveSystem.Slots.
                int slot = i;
                var st = SaveSystem.Peek(i);
                // Hours and minutes are computed separately because the TimeSpan mm format covers
                // only the minutes part. For example, 5430 seconds gives (int)(5430/3600) = 1,
                // printed "01", plus minutes "30", so the label reads "01:30".
                string label = st == null
                    ? $"Slot {i + 1} — empty"
                    : $"Slot {i + 1} — {st.heroName}, Level {st.level} · {RegionName(st.region)} · {(int)(st.playSeconds / 3600):00}:{TimeSpan.FromSeconds(st.playSeconds):mm} · {st.lastSaved}";
                var b = UIKit.Button(list, label, () =>
                {
                    if (newGame) { ShowCreation(slot); return; }
                    if (st != null) Game.I.LoadGame(slot);
                }, 20, 70);
                // An empty slot in load mode is shown but disabled. The closure also checks st, so
                // clicking it could not load anyway.
                b.interactable = newGame || st != null;
                if (first == null) first = b;
            }
            UIKit.Button(list, "Back", ShowMainMenu, 20, 50);
            Select(first);
        }

        /// <summary>
        /// Any region id not listed, including null, is shown as "Gilded Shallows".
        /// </summary>
        static string RegionName(string r)
        {
            switch (r)
            {
                case "vigil": return "Vigil";
                case "ossuary": return "Ossuary Choir";
                default: return "Gilded Shallows";
            }
        }

        /// <summary>
        /// Builds the new-character form for the given slot. Each widget's callback writes straight
        /// into one fresh PlayerState captured by the closures. Nothing is committed until Wake
        /// passes that state and the slot to Game.I.NewGame; Back returns to the slot picker and
        /// drops the state.
        /// </summary>
        void ShowCreation(int slot)
        {
            HideMenus();
            // These defaults are kept if the player changes nothing. The name matches the field's
            // starting text.
            var st = new PlayerState { heroName = "Reprise", archetype = "Gunsong" };
            var panel = UIKit.Box(MakeScreen("Create"), "Panel", new Vector2(.5f, .5f), Vector2.zero, new Vector2(1000, 760));
            UIKit.Panel(panel);
            UIKit.LabelAt(panel, "Who were you, before the Hush?", 38, UIKit.Gold, new Vector2(.5f, 1), new Vector2(0, -50),
                new Vector2(900, 60), TextAnchor.MiddleCenter, UIKit.Heading);
            var list = UIKit.Box(panel, "List", new Vector2(.5f, 1), new Vector2(0, -110), new Vector2(860, 560), new Vector2(.5f, 1));
            UIKit.VList(list, 10, 0, TextAnchor.UpperCenter);

            // Name field.
            var nameRow = UIKit.Rect(list, "Name", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            nameRow.gameObject.AddComponent<LayoutElement>().preferredHeight = 54;
            var bg = nameRow.gameObject.AddComponent<Image>();
            bg.sprite = UIKit.White;
            bg.color = new Color(.07f, .08f, .13f);
            var field = nameRow.gameObject.AddComponent<InputField>();
            var txt = UIKit.Label(nameRow, "Reprise", 26, UIKit.Bone, TextAnchor.MiddleCenter, UIKit.Heading);
            // With rich text off, a typed name that contains tags is displayed literally rather
            // than formatted.
            txt.supportRichText = false;
            field.textComponent = txt;
            field.text = "Reprise";
            // The field accepts at most 18 characters.
            field.characterLimit = 18;
            // A blank or whitespace-only entry falls back to "Reprise". Otherwise the trimmed text
            // is stored, while the field itself still shows what was typed.
            field.onValueChanged.AddListener(v => st.heroName = string.IsNullOrWhiteSpace(v) ? "Reprise" : v.Trim());

            // The description row starts with the first archetype's text. The Lean cycler rewrites
            // it using the same index into Archetypes and ArchetypeText, so the two arrays must
            // stay in step.
            var desc = UIKit.Row(list, NewGameSetup.ArchetypeText[0], 19, UIKit.Muted, 64);
            UIKit.Cycler(list, "Lean", NewGameSetup.Archetypes, 0, i =>
            {
                st.archetype = NewGameSetup.Archetypes[i];
                desc.text = NewGameSetup.ArchetypeText[i];
            });
            UIKit.Cycler(list, "Coat dye", PlayerAvatar.DyeNames, 0, i => st.coatColor = i);
            UIKit.Cycler(list, "Resonance glow", PlayerAvatar.GlowNames, 0, i => st.glowColor = i);
            // Difficulty is a global setting, not a field of st. It is written and saved the
            // moment it changes, so pressing Back does not undo it.
            UIKit.Cycler(list, "Difficulty", new[] { "Lullaby (story)", "Hymn (balanced)", "Dirge (hard)", "Requiem (brutal)" }, GameSettings.Current.difficulty, i =>
            {
                GameSettings.Current.difficulty = i;
                GameSettings.Save();
            });
            UIKit.Row(list, "<i>Your lean only sets where you begin. Every Hymnal, cantrip and blade is open to every Reprise.</i>", 17, UIKit.Muted, 40);

            var row = UIKit.Box(panel, "Row", new Vector2(.5f, 0), new Vector2(0, 40), new Vector2(860, 60), new Vector2(.5f, 0));
            UIKit.HList(row, 16).childForceExpandWidth = true;
            UIKit.Button(row, "Back", () => ShowSlots(true), 22, 52);
            Select(UIKit.Button(row, "Wake", () =>
            {
                // Stamped with local time at the moment Wake is pressed, as 14 digits running from
                // year to second.
                st.created = DateTime.Now.ToString("yyyyMMddHHmmss");
                Game.I.NewGame(st, slot);
            }, 26, 60, primary: true));
        }

        void ShowCredits()
        {
            HideMenus();
            var panel = UIKit.Box(MakeScreen("Credits"), "Panel", new Vector2(.5f, .5f), Vector2.zero, new Vector2(900, 620));
            UIKit.Panel(panel);
            // offsetMin keeps the text 40 units from the left edge and 80 from the bottom, leaving
            // room for the Back button below it.
            UIKit.Label(panel,
                "<size=40><color=#F2C66B>TALSARO</color></size>\n<size=22>Requiem of the Singing Sky</size>\n\n" +
                "Direction, story, code, music and sound design: an AI game director (Claude), commissioned by the player who asked for something strange and beautiful.\n\n" +
                "3D models: generated with Tripo AI from original prompts, refined in Blender.\n" +
                "Music & SFX: synthesized procedurally at runtime, entirely original.\n" +
                "Textures: procedurally generated (spectral noise).\n" +
                "Body font: Inter (SIL Open Font License).\n\n" +
                "Engine: Unity 6 · Universal Render Pipeline",
                20, UIKit.Bone, TextAnchor.MiddleCenter).rectTransform.offsetMin = new Vector2(40, 80);
            var bottom = UIKit.Box(panel, "Back", new Vector2(.5f, 0), new Vector2(0, 30), new Vector2(300, 54), new Vector2(.5f, 0));
            UIKit.VList(bottom, 8, 0, TextAnchor.UpperCenter);
            Select(UIKit.Button(bottom, "Back", ShowMainMenu, 22, 52));
        }

        // ------------------------------------------------------------ pause

        public void ShowPause()
        {
            HideMenus();
            var scr = MakeScreen("Pause");
            // The pause screen uses the dimmed backdrop from MakeScreen and keeps a reference in
            // pauseMenu.
            pauseMenu = scr.gameObject;
            UIKit.LabelAt(scr, "PAUSED", 64, UIKit.Bone, new Vector2(.5f, .78f), Vector2.zero, new Vector2(800, 90), TextAnchor.MiddleCenter, UIKit.Heading);
            var list = UIKit.Box(scr, "List", new Vector2(.5f, .45f), Vector2.zero, new Vector2(420, 460));
            UIKit.VList(list, 10, 0, TextAnchor.UpperCenter);
            var resume = UIKit.Button(list, "Resume", () => Game.I.Resume(), 24, 56, primary: true);
            // Leaves the pause state through Game.I.Resume before opening the codex at its first
            // tab (index 0).
            UIKit.Button(list, "Codex (Inventory, Skills, Journal, Map)", () => { Game.I.Resume(); OpenCodex(0); }, 22, 52);
            UIKit.Button(list, "Save", () => Game.I.SaveGame(true), 22, 52);
            // Reloads Game.Slot, the slot currently in play, after resuming.
            UIKit.Button(list, "Load last save", () => { Game.I.Resume(); Game.I.LoadGame(Game.Slot); }, 22, 52);
            UIKit.Button(list, "Settings", () => ShowSettings(ShowPause), 22, 52);
            UIKit.Button(list, "Quit to title", () => { Game.I.Resume(); Game.I.QuitToMenu(); }, 22, 52);
            // The integer form of Random.Range excludes its upper bound, so the index always falls
            // within Tips.
            UIKit.LabelAt(scr, Tips[UnityEngine.Random.Range(0, Tips.Length)], 18, UIKit.Muted, new Vector2(.5f, .1f), Vector2.zero,
                new Vector2(1100, 60), TextAnchor.MiddleCenter);
            Select(resume);
        }

        /// <summary>
        /// Hiding the pause screen simply empties the whole menus layer.
        /// </summary>
        public void HidePause() => HideMenus();

        // ------------------------------------------------------------ settings

        public void ShowSettings(Action back)
        {
            // The four tab builders below are local functions that share content, s and scr. Each
            // one clears content and refills it, so switching tabs rebuilds the widgets from
            // current values. Most changes write to GameSettings.Current immediately; Done then
            // saves, applies and calls back.
            HideMenus();
            var scr = MakeScreen("Settings");
            // modal is set only when settings are opened during play, not from the title or pause
            // screen. While it is set, Update hides the HUD and ModalOpen reports true. In the
            // other two cases, InMenu or Paused already keeps the HUD off.
            modal = Game.InMenu || Game.Paused ? null : scr.gameObject;
            var panel = UIKit.Box(scr, "Panel", new Vector2(.5f, .5f), Vector2.zero, new Vector2(1100, 860));
            UIKit.Panel(panel);
            UIKit.LabelAt(panel, "Settings", 40, UIKit.Gold, new Vector2(.5f, 1), new Vector2(0, -40), new Vector2(900, 50), TextAnchor.MiddleCenter, UIKit.Heading);
            var tabs = UIKit.Box(panel, "Tabs", new Vector2(.5f, 1), new Vector2(0, -90), new Vector2(1000, 50), new Vector2(.5f, 1));
            UIKit.HList(tabs, 10).childForceExpandWidth = true;
            UIKit.Scroll(UIKit.Box(panel, "Area", new Vector2(.5f, 1), new Vector2(0, -160), new Vector2(1000, 580), new Vector2(.5f, 1)), out var content);
            UIKit.VList(content, 8, 6, TextAnchor.UpperCenter);
            var s = GameSettings.Current;

            void GraphicsTab()
            {
                UIKit.Clear(content);
                UIKit.Cycler(content, "Quality preset", new[] { "Low (720p-class)", "Medium", "High", "Ultra" }, s.preset, i =>
                {
                    s.preset = i;
                    // Choosing a preset sets renderScale to -1. The Render scale slider shows any
                    // non-positive value as 100%, so picking a preset discards a custom render
                    // scale.
                    s.renderScale = -1;
                    GameSettings.Apply();
                });
                // A negative resIndex is shown as the first resolution entry.
                UIKit.Cycler(content, "Resolution", Array.ConvertAll(GameSettings.Resolutions, r => $"{r.x} × {r.y}"), Mathf.Max(0, s.resIndex), i =>
                {
                    s.resIndex = i;
                    GameSettings.Apply();
                });
                UIKit.Cycler(content, "Display", new[] { "Fullscreen", "Windowed" }, s.fullscreen ? 0 : 1, i => { s.fullscreen = i == 0; GameSettings.Apply(); });
                UIKit.Cycler(content, "V-Sync", new[] { "On", "Off" }, s.vsync ? 0 : 1, i => { s.vsync = i == 0; GameSettings.Apply(); });
                // caps lines up index for index with the labels below, and -1 stands for
                // Unlimited. A stored cap that is not in the list is shown as "60" (index 1).
                int[] caps = { 30, 60, 90, 120, 144, -1 };
                int capIndex = Array.IndexOf(caps, s.fpsCap);
                UIKit.Cycler(content, "Frame cap (V-Sync off)", new[] { "30", "60", "90", "120", "144", "Unlimited" }, capIndex < 0 ? 1 : capIndex, i =>
                {
                    s.fpsCap = caps[i];
                    GameSettings.Apply();
                });
                UIKit.Slider(content, "Render scale", 0.5f, 1f, s.renderScale > 0 ? s.renderScale : 1f, v => { s.renderScale = v; GameSettings.Apply(); }, v => $"{v * 100:0}%");
                // Field of view and screen shake only update s here. Done's Save and Apply run
                // when the screen closes.
                UIKit.Slider(content, "Field of view", 60, 100, s.fov, v => s.fov = v, v => v.ToString("0"));
                UIKit.Slider(content, "Screen shake", 0, 1.5f, s.screenShake, v => s.screenShake = v, v => $"{v * 100:0}%");
            }

            void AudioTab()
            {
                UIKit.Clear(content);
                // Master volume is also pushed to AudioListener.volume, so the change is heard
                // while dragging. Music and Effects only update s.
                UIKit.Slider(content, "Master", 0, 1, s.master, v => { s.master = v; AudioListener.volume = v; }, v => $"{v * 100:0}%");
                UIKit.Slider(content, "Music", 0, 1, s.music, v => s.music = v, v => $"{v * 100:0}%");
                UIKit.Slider(content, "Effects", 0, 1, s.sfx, v => s.sfx = v, v => $"{v * 100:0}%");
            }

            void ControlsTab()
            {
                UIKit.Clear(content);
                // Both sensitivities, and Invert Y below, are copied into InputMap so they take
                // effect without waiting for Apply.
                UIKit.Slider(content, "Mouse sensitivity", 0.2f, 3f, s.sensitivity, v => { s.sensitivity = v; InputMap.Sensitivity = v; }, v => v.ToString("0.00"));
                UIKit.Slider(content, "Controller sensitivity", 0.2f, 3f, s.padSensitivity, v => { s.padSensitivity = v; InputMap.PadSensitivity = v; }, v => v.ToString("0.00"));
                UIKit.Cycler(content, "Invert Y", new[] { "Off", "On" }, s.invertY ? 1 : 0, i =>
                {
                    s.invertY = i == 1;
                    InputMap.InvertY = s.invertY;
                });
                UIKit.Row(content, "<color=#F2C66B>Key bindings</color> — click a binding, then press the new key or mouse button. Controller layout is fixed (see Help).",
                    18, UIKit.Muted, 50);
                // Makes one button per Act value, each showing that action's primary binding.
                foreach (Act act in Enum.GetValues(typeof(Act)))
                {
                    // b is declared first because the click lambda refers to its own button. C#
                    // does not allow a variable to be used inside its own initializer.
                    Button b = null;
                    b = UIKit.Button(content, $"{act}:  <color=#F2C66B>{InputMap.Pretty(InputMap.Primary[act])}</color>", () =>
                    {
                        b.GetComponentInChildren<Text>().text = $"{act}:  <color=#7fe6ff>press a key…</color>";
                        // LateUpdate calls pendingRebind every frame until it captures a key and
                        // clears itself. Clicking another binding before that replaces the pending
                        // capture.
                        pendingRebind = () =>
                        {
                            string key = InputMap.CaptureAny();
                            // Ignore the click that started the rebind.
                            if (key == null || key == "Mouse:Left" && Time.unscaledTime - rebindStart < 0.2f) return;
                            // Only the primary binding is replaced. It is saved at once, and the
                            // capture stops.
                            InputMap.Primary[act] = key;
                            b.GetComponentInChildren<Text>().text = $"{act}:  <color=#F2C66B>{InputMap.Pretty(key)}</color>";
                            pendingRebind = null;
                            GameSettings.Save();
                        };
                        // The start time uses unscaled time, like the check inside the capture, so
                        // the 0.2 s window behaves the same while paused.
                        rebindStart = Time.unscaledTime;
                    }, 18, 38);
                    b.GetComponentInChildren<Text>().alignment = TextAnchor.MiddleLeft;
                }
                UIKit.Button(content, "Reset bindings to default", () =>
                {
                    InputMap.ResetDefaults();
                    GameSettings.Save();
                    // Rebuilding the tab refreshes every binding label to show the defaults.
                    ControlsTab();
                }, 22, 52);
            }

            void AccessibilityTab()
            {
                UIKit.Clear(content);
                // uiScale is read only in Build, where it sizes the canvas scaler, so a new value
                // appears only after the interface is built again.
                UIKit.Slider(content, "Interface scale (restart)", 0.75f, 1.5f, s.uiScale, v => s.uiScale = v, v => $"{v * 100:0}%");
                UIKit.Slider(content, "Subtitle size", 0.8f, 1.6f, s.subtitleSize, v => s.subtitleSize = v, v => $"{v * 100:0}%");
                UIKit.Cycler(content, "Damage numbers", new[] { "On", "Off" }, s.damageNumbers ? 0 : 1, i => s.damageNumbers = i == 0);
                UIKit.Cycler(content, "Control hints", new[] { "On", "Off" }, s.showHints ? 0 : 1, i => s.showHints = i == 0);
                UIKit.Cycler(content, "Reduce flashes & bloom", new[] { "Off", "On" }, s.reduceFlashes ? 1 : 0, i =>
                {
                    s.reduceFlashes = i == 1;
                    // Reapplying the current atmosphere makes the flash and bloom change visible
                    // immediately.
                    Rendering.SetAtmosphere(Rendering.Current);
                });
                UIKit.Cycler(content, "High-contrast reticle", new[] { "Off", "On" }, s.highContrastReticle ? 1 : 0, i => s.highContrastReticle = i == 1);
                // Unlike the creation screen, this difficulty change is saved only when Done runs.
                UIKit.Cycler(content, "Difficulty", new[] { "Lullaby (story)", "Hymn (balanced)", "Dirge (hard)", "Requiem (brutal)" }, s.difficulty, i => s.difficulty = i);
            }

            void Done()
            {
                // Done saves, applies, cancels any rebind still waiting for a key, and releases
                // modal only if it is this screen's. It then runs back, which may be null.
                GameSettings.Save();
                GameSettings.Apply();
                pendingRebind = null;
                if (modal == scr.gameObject) modal = null;
                back?.Invoke();
            }

            // Graphics is built on open and its button receives the initial selection.
            var first = UIKit.Button(tabs, "Graphics", GraphicsTab, 22, 52);
            UIKit.Button(tabs, "Audio", AudioTab, 22, 52);
            UIKit.Button(tabs, "Controls", ControlsTab, 22, 52);
            UIKit.Button(tabs, "Accessibility", AccessibilityTab, 22, 52);
            GraphicsTab();

            var bottom = UIKit.Box(panel, "Bottom", new Vector2(.5f, 0), new Vector2(0, 30), new Vector2(400, 56), new Vector2(.5f, 0));
            UIKit.VList(bottom, 8, 0, TextAnchor.UpperCenter);
            UIKit.Button(bottom, "Done", Done, 22, 54, primary: true);
            Select(first);
        }

        // ------------------------------------------------------------ death & lore

        public void ShowDeath()
        {
            HideMenus();
            // deathOpen makes ModalOpen true and stops CloseModal from dismissing this screen.
            // Each of its buttons clears the flag before handing off to Game.
            deathOpen = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            var scr = MakeScreen("Death");
            // Tints MakeScreen's dim backdrop a darker red for this screen.
            scr.GetComponent<Image>().color = new Color(.04f, 0, .02f, .82f);
            UIKit.LabelAt(scr, "HUSHED", 110, new Color(.75f, .72f, .8f), new Vector2(.5f, .62f), Vector2.zero, new Vector2(1200, 140), TextAnchor.MiddleCenter, UIKit.Heading);
            UIKit.LabelAt(scr, "<i>\"Not yet. Not you. Get up — I'm not done talking to you.\"</i>  — Vesper", 24, UIKit.Cyan,
                new Vector2(.5f, .5f), Vector2.zero, new Vector2(1200, 50), TextAnchor.MiddleCenter);
            var list = UIKit.Box(scr, "List", new Vector2(.5f, .3f), Vector2.zero, new Vector2(420, 180));
            UIKit.VList(list, 10, 0, TextAnchor.UpperCenter);
            var rise = UIKit.Button(list, "Rise again", () => { deathOpen = false; Game.I.Respawn(); }, 26, 60, primary: true);
            UIKit.Button(list, "Load last save", () => { deathOpen = false; Game.I.LoadGame(Game.Slot); }, 22, 52);
            UIKit.Button(list, "Quit to title", () => { deathOpen = false; Game.I.QuitToMenu(); }, 22, 52);
            Select(rise);
        }

        public void ShowLore(LoreDef lore)
        {
            HideMenus();
            // loreOpen keeps ModalOpen true until Close or CloseModal clears it.
            loreOpen = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            var panel = UIKit.Box(MakeScreen("Lore"), "Panel", new Vector2(.5f, .5f), Vector2.zero, new Vector2(920, 600));
            UIKit.Panel(panel, new Color(.04f, .04f, .07f, .96f));
            UIKit.LabelAt(panel, lore.title, 38, UIKit.Gold, new Vector2(.5f, 1), new Vector2(0, -50), new Vector2(840, 56), TextAnchor.MiddleCenter, UIKit.Heading);
            var body = UIKit.Label(panel, lore.text, 21, UIKit.Bone, TextAnchor.UpperLeft);
            // The body is inset 60 units on each side and 100 top and bottom, leaving room for the
            // title and the Close button.
            body.rectTransform.offsetMin = new Vector2(60, 100);
            body.rectTransform.offsetMax = new Vector2(-60, -100);
            body.lineSpacing = 1.15f;
            var bottom = UIKit.Box(panel, "Bottom", new Vector2(.5f, 0), new Vector2(0, 26), new Vector2(300, 54), new Vector2(.5f, 0));
            UIKit.VList(bottom, 8, 0, TextAnchor.UpperCenter);
            // Close clears the flag and then calls HideMenus, which also locks the cursor again
            // during play.
            Select(UIKit.Button(bottom, "Close", () => { loreOpen = false; HideMenus(); }, 22, 54, primary: true));
        }

        // ------------------------------------------------------------ dialogue

        public void ShowDialogue(string speaker, string text, List<string> choices, Action<int> onChoose)
        {
            // A new line replaces any previous box. The box is parented straight to menus without
            // MakeScreen or HideMenus, so it has no dim backdrop and leaves other screens in
            // place.
            if (dialogueBox) Destroy(dialogueBox);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            var box = UIKit.Box(menus, "Dialogue", new Vector2(.5f, 0), new Vector2(0, 40), new Vector2(1300, 380), new Vector2(.5f, 0));
            dialogueBox = box.gameObject;
            UIKit.Panel(box, new Color(.03f, .035f, .065f, .94f));
            UIKit.LabelAt(box, speaker, 28, UIKit.Gold, new Vector2(0, 1), new Vector2(40, -20), new Vector2(1000, 40),
                TextAnchor.MiddleLeft, UIKit.Heading).rectTransform.pivot = new Vector2(0, 1);
            var body = UIKit.LabelAt(box, "", 22, UIKit.Bone, new Vector2(0, 1), new Vector2(40, -70), new Vector2(1220, 130), TextAnchor.UpperLeft);
            body.rectTransform.pivot = new Vector2(0, 1);
            body.lineSpacing = 1.1f;
            // Typewriter reveals the body over several frames, while the choice buttons below can
            // be clicked at once.
            StartCoroutine(Typewriter(body, text));

            var list = UIKit.Box(box, "Choices", new Vector2(0, 0), new Vector2(40, 20), new Vector2(1220, 160), new Vector2(0, 0));
            UIKit.VList(list, 6, 0, TextAnchor.LowerLeft);
            Button first = null;
            for (int i = 0; i < choices.Count; i++)
            {
                int idx = i;
                // Labels count from 1, but onChoose receives the zero-based idx copied for the
                // closure.
                var b = UIKit.Button(list, $"{i + 1}.  {choices[i]}", () => onChoose(idx), 19, 40);
                b.GetComponentInChildren<Text>().alignment = TextAnchor.MiddleLeft;
                if (first == null) first = b;
            }
            // With an empty choices list, first stays null and Select does nothing.
            Select(first);
        }

        /// <summary>
        /// Reveals full three characters per frame. If the cut lands after a '&lt;' with no '&gt;'
        /// following it, the cut moves just past that tag's '&gt;'. For "A
        /// &lt;color=#fff&gt;x&lt;/color&gt;", the first step gives n=3; the last '&lt;' is at 2
        /// with no '&gt;' after it, so n becomes 14 and "A &lt;color=#fff&gt;" is shown. The loop
        /// ends at full length or once the Text is destroyed.
        /// </summary>
        IEnumerator Typewriter(Text t, string full)
        {
            // For an empty string the loop never runs, and the body keeps its empty text.
            int n = 0;
            while (n < full.Length && t)
            {
                n = Mathf.Min(full.Length, n + 3);
                // Never stop inside a rich-text tag.
                int open = full.LastIndexOf('<', n - 1);
                int close = full.LastIndexOf('>', n - 1);
                if (open > close)
                {
                    int end = full.IndexOf('>', open);
                    // If the tag never closes, IndexOf returns -1 and n is left unchanged.
                    if (end > 0) n = end + 1;
                }
                t.text = full.Substring(0, n);
                yield return null;
            }
        }

        public void HideDialogue()
        {
            if (dialogueBox) Destroy(dialogueBox);
            dialogueBox = null;
            // The cursor is locked again only when no modal is open and the game is not paused.
            if (modal == null && !Game.Paused)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }

        public void CloseModal()
        {
            // An active dialogue is ended first, and nothing else happens on that call. A second
            // call then closes the next screen.
            if (Dialogue.Active) { Dialogue.End(); return; }
            // The death screen stays until one of its own buttons closes it.
            if (deathOpen) return;
            if (modal) Destroy(modal);
            modal = null;
            loreOpen = false;
            // Empties the whole menus layer, not only the modal, and always locks the cursor
            // afterward.
            UIKit.Clear(menus);
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
    }
}
