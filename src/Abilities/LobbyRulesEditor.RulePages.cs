/*
 * Lays out the lobby match-rules editor's mode, physics and ability pages as rows of button
 * entries with captions. ModePage, PhysicsPage and AbilityPage describe each control through Rule,
 * Toggle, Percent and Cell. Each control's action builds a changed rules value with With and hands
 * it to Change or Edit. Cell hands out entries from navigation in call order, using visibleEntries
 * as the next index, and creates a button when none is left to reuse. Numeric settings step
 * through Cycle, which jumps to the opposite end of their range instead of stopping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoplReborn.Core;
using UnityEngine;
using UnityEngine.UI;

namespace BoplReborn.Abilities
{
    public sealed partial class LobbyRulesEditor : MonoBehaviour
    {
        /// <summary>
        /// Draws one button per GameMode, then the settings of the selected mode, and stores a
        /// per-mode description that falls back to the Training text for any unlisted mode.
        /// </summary>
        void ModePage()
        {
            var russian = AbilitySession.Russian;
            var mode = SelectedMode;
            string description;
            switch(mode.Mode)
            {
                case GameMode.Classic:
                    description = T("Original rules and abilities", "Оригинальные правила и способности");
                    break;
                case GameMode.Reborn:
                    description = T("Reborn abilities and match rules", "Способности Reborn и правила матча");
                    break;
                case GameMode.Chaos:
                    description = T("Abilities change during the round", "Способности меняются во время раунда");
                    break;
                case GameMode.Draft:
                    description = T("Take turns choosing abilities", "Выбирайте способности по очереди");
                    break;
                case GameMode.Survival:
                    description = T("Stay above the rising hazard", "Держитесь выше опасной границы");
                    break;
                default:
                    description = T("Practice alone or with other players", "Тренируйтесь в одиночку или вместе");
                    break;
            }
            // The mode grid has three columns, so index 4 lands in column 1 of the second row at y
            // = 0.885 - 1 * 0.115 = 0.77.
            var values = (GameMode[])Enum.GetValues(typeof(GameMode));
            for(int index = 0; index < values.Length; index++)
            {
                var next = mode.With(values[index]);
                // A mode button is disabled when the room can't be edited, or when online and
                // OnlineRoomRules rejects the mode; the experiment flag is true only if onlineRoom
                // exists and has it enabled.
                Cell(next.Name(russian), delta => Change(next), index % 3, 3, 0.885f - index / 3 * 0.115f, 0.256f,
                    null, next.Mode == mode.Mode, 0.092f,
                    disabled:!CanEditRoom || online && !OnlineRoomRules.Supports(next.Mode, onlineRoom?.ExperimentEnabled == true));
            }
            if(mode.Mode == GameMode.Chaos)
            {
                // Cycle wraps the interval at its ends, so 30 + 1 becomes 5 and 5 - 1 becomes 30.
                Rule(T("Interval", "Интервал"), Seconds(mode.Interval), delta => Change(mode.With(interval:Cycle(mode.Interval + delta, 5, 30))), 1, false, true);
                // When "All" is shown, stepping left passes 3 and stepping right passes 0.
                // Otherwise the count wraps within 1..4. 4 means All, and 0 comes back to 1.
                Rule(T("Slots replaced", "Сменяемые слоты"), mode.AllSlots ? T("All", "Все") : mode.ChaosSlotCount.ToString(),
                    delta => { int slots = mode.AllSlots
                        ? delta < 0 ? 3 : 0
                        : Cycle(mode.ChaosSlotCount + delta, 1, 4);
                        // The clamp keeps the stored count within 1..3 even when All is chosen, so
                        // stepping 3 up to 4 gives All with a count of 3.
                        Change(mode.With(allSlots:slots > 3, chaosSlotCount:Math.Clamp(slots, 1, 3))); }, 2, false, true);
                Toggle(T("Keep cooldown", "Сохранять перезарядку"), mode.KeepCooldown, delta => Change(mode.With(keepCooldown:!mode.KeepCooldown)), 3);
                Toggle(T("Warning", "Предупреждение"), mode.Warning, delta => Change(mode.With(warning:!mode.Warning)), 4);
                // The last argument disables this row while the warning is off, but its value is
                // still kept.
                Rule(T("Warning time", "Время предупреждения"), Seconds(mode.ChaosWarningSeconds), delta => Change(mode.With(chaosWarningSeconds:Cycle(mode.ChaosWarningSeconds + delta, 1, 8))),
                    5, false, true, !mode.Warning);
            }
            else if(mode.Mode == GameMode.Draft)
            {
                Toggle(T("Random order", "Случайный порядок"), mode.ShuffleDraft, delta => Change(mode.With(shuffleDraft:!mode.ShuffleDraft)), 1);
                Toggle(T("Ban phase", "Фаза банов"), mode.DraftBans, delta => Change(mode.With(draftBans:!mode.DraftBans)), 2);
                // Bans per player may be 0; the row is greyed out while the ban phase is off.
                Rule(T("Bans per player", "Банов на игрока"), mode.BansPerPlayer.ToString(),
                    delta => Change(mode.With(bansPerPlayer:Cycle(mode.BansPerPlayer + delta, 0, 8))), 3, false, true, !mode.DraftBans);
                Rule(T("Pick time", "Время выбора"), Seconds(mode.PickSeconds), delta => Change(mode.With(pickSeconds:Cycle(mode.PickSeconds + delta, 5, 60))), 4, false, true);
                // Ban time also depends on the ban phase, while pick time above is always
                // editable.
                Rule(T("Ban time", "Время бана"), Seconds(mode.BanSeconds), delta => Change(mode.With(banSeconds:Cycle(mode.BanSeconds + delta, 5, 60))),
                    5, false, true, !mode.DraftBans);
            }
            else if(mode.Mode == GameMode.Survival)
            {
                Toggle(T("Rising hazard", "Подъём границы"), mode.Flood, delta => Change(mode.With(flood:!mode.Flood)), 1);
                // All hazard settings below are disabled while the rising hazard is off.
                Rule(T("Delay", "Задержка"), Seconds(mode.WaterDelay), delta => Change(mode.With(waterDelay:Cycle(mode.WaterDelay + delta, 5, 90))), 2, false, true, !mode.Flood);
                // Steps by 10 within 5..100, so 95 + 10 wraps to 5.
                Rule(T("Rise speed", "Скорость подъёма"), mode.WaterSpeed + "%", delta => Change(mode.With(waterSpeed:Cycle(mode.WaterSpeed + delta * 10, 5, 100))), 3, false, true, !mode.Flood);
                // Steps by 3 and wraps to the far end rather than by remainder, so 20 + 3 gives 2
                // and 2 - 3 gives 20.
                Rule(T("Rise limit", "Предел подъёма"), mode.WaterLimit.ToString(),
                    delta => Change(mode.With(waterLimit:Cycle(mode.WaterLimit + delta * 3, 2, 20))), 4, false, true, !mode.Flood);
                // Built with Rule rather than Toggle so it can be disabled with the hazard; any
                // step flips the flag.
                Rule(T("Warning", "Предупреждение"), mode.SurvivalWarning
                    ? T("On", "Вкл.") : T("Off", "Выкл."),
                    delta => Change(mode.With(survivalWarning:!mode.SurvivalWarning)), 5, mode.SurvivalWarning, false, !mode.Flood);
                // Disabled when either the hazard or its warning is off.
                Rule(T("Warning time", "Время предупреждения"), Seconds(mode.SurvivalWarningSeconds),
                    delta => Change(mode.With(survivalWarningSeconds:Cycle(mode.SurvivalWarningSeconds + delta, 1, 8))),
                    6, false, true, !mode.Flood || !mode.SurvivalWarning);
            }
            else if(mode.Mode == GameMode.Training)
            {
                // An empty arena name means a random arena.
                var selectedMap = rules.TrainingArena;
                Rule(T("Training arena", "Арена тренировки"),
                    selectedMap == "" ? T("Random", "Случайная") : rules.MapLabel(selectedMap),
                    delta => {
                        // The choices are the empty Random entry followed by every map that
                        // IsChineseMap does not exclude.
                        var choices = new[] { "" }
                            .Concat(rules.Maps.Where(map => !AbilitySession.IsChineseMap(map))).ToArray();
                        var index = Array.IndexOf(choices, selectedMap);
                        // An arena missing from the choices resets to Random; adding the length
                        // keeps a left step positive, e.g. index 0 with delta -1 and 5 choices
                        // gives (0 - 1 + 5) % 5 = 4.
                        index = index < 0 ? 0 : (index + delta + choices.Length) % choices.Length;
                        // The full map list goes along with the chosen arena, not only the
                        // filtered choices.
                        Change(mode.With(), maps:rules.Maps.ToArray(), selectedMap:choices[index]);
                    }, 1, hint: selectedMap == "" ? null : rules.MapLabel(selectedMap));
            }
            // The description is stored only after all controls of the page are laid out.
            modeDescription = description;
        }
        /// <summary>
        /// Shows one of three subpages chosen by movementPage and materialPage; rows build new
        /// rules from draft and pass them to edit.
        /// </summary>
        void PhysicsPage(MatchRules draft, Action<MatchRules> edit)
        {
            Cell(movementPage || materialPage ? T("General physics", "Общая физика") : T("Movement", "Управление"),
                delta => {
                    // From either subpage this returns to general physics; from general physics it
                    // opens movement.
                    movementPage = !movementPage && !materialPage;
                    materialPage = false;
                    Redraw();
                }, 0, 1, 0.051f, 0.25f, null, false, 0.07f, 0.2f);
            Cell(T("Contacts", "Контакты"), delta => {
                // Contacts toggles its own subpage and always leaves movement, so at most one flag
                // is set.
                materialPage = !materialPage;
                movementPage = false;
                Redraw();
            }, 0, 1, 0.051f, 0.23f, null, materialPage, 0.07f, 0.8f);
            if(materialPage)
            {
                Percent("Mass", "Масса", draft.Mass, 50, 200, 0, value => draft.With(mass:value),
                    T("Response to forces and collision impulses", "Отклик тел на силы и импульсы"), edit);
                Percent("Friction", "Трение", draft.Friction, 0, 200, 1, value => draft.With(friction:value),
                    T("Static and dynamic contact friction", "Статическое и динамическое трение"), edit);
                Percent("Bounce", "Отскок", draft.Restitution, 0, 200, 2, value => draft.With(restitution:value),
                    T("Collision restitution up to one", "Упругость столкновений с пределом 1"), edit);
                Percent("Pickup spawn rate", "Частота появления предметов", draft.PickupRate, 25, 300, 3, value => draft.With(pickupRate:value),
                    T("Normal arena ability spawners", "Штатные генераторы способностей"), edit);
            }
            else if(movementPage)
            {
                Percent("Acceleration", "Ускорение", draft.Acceleration, 50, 200, 0, value => draft.With(acceleration:value),
                    T("Ground acceleration", "Ускорение на поверхности"), edit);
                Percent("Braking", "Торможение", draft.Braking, 50, 200, 1, value => draft.With(braking:value),
                    T("Speed lost after releasing movement", "Потеря скорости после отпускания управления"), edit);
                Percent("Air control", "Управление в воздухе", draft.AirControl, 50, 200, 2, value => draft.With(airControl:value),
                    T("Air acceleration", "Ускорение в воздухе"), edit);
            }
            else
            {
                if(InTraining)
                {
                // Maps the cooldown to steps of 5 from 25 %, with 0 as Instant: 25 gives 27 / 5 -
                // 4 = 1 and 300 gives 302 / 5 - 4 = 56; the + 2 rounds to the nearest step.
                int index = draft.Infinite ? 0 : (draft.Cooldown + 2) / 5 - 4;
                Rule(T("Cooldown", "Перезарядка"), index == 0 ? T("Instant", "Мгновенно") : draft.Cooldown + "%",
                    delta => { int next = Cycle(index + delta, 0, 56); edit(draft.With(cooldown: next == 0 ? draft.Cooldown : 20 + next * 5, infinite: next == 0)); }, 0, false, true);
                }
                else
                {
                // Outside training the cooldown is a plain percentage without an Instant option.
                Percent("Cooldown", "Перезарядка", draft.Cooldown, 25, 300, 0, value => draft.With(cooldown:value),
                    T("Time between uses", "Время между применениями"), edit);
                }
                Percent("Gravity", "Гравитация", draft.Gravity, 25, 200, 1, value => draft.With(gravity:value),
                    T("Gravity on players, bodies and ropes", "Тяжесть для игроков, тел и верёвок"), edit);
                Percent("Movement", "Скорость", draft.Speed, 50, 200, 2, value => draft.With(speed:value),
                    T("Standard movement speed and acceleration", "Обычная скорость и ускорение"), edit);
                Percent("Jump height", "Высота прыжка", draft.Jump, 50, 200, 3, value => draft.With(jump:value),
                    T("Height from the usual jump", "Высота обычного прыжка"), edit);
                Percent("Start size", "Начальный размер", draft.Size, 50, 200, 4, value => draft.With(size:value),
                    T("Character size at the start of each round", "Размер персонажа в начале раунда"), edit);
            }
        }
        /// <summary>
        /// Shows a percentage that moves by 5 per step within min..max, e.g. a cooldown of 300
        /// stepped up gives 305, which wraps to 25.
        /// </summary>
        void Percent(string English, string Russian, int value, int min, int max, int row, Func<int, MatchRules> with, string hint, Action<MatchRules> edit)
        {
            Rule(T(English, Russian), value + "%", delta => edit(with(Cycle(value + delta * 5, min, max))), row, hint:hint, stepper:true);
        }
        /// <summary>
        /// Values inside the range are returned as given; anything below min becomes max and
        /// anything above max becomes min, so a large overshoot still lands on the opposite end.
        /// </summary>
        static int Cycle(int value, int min, int max) => value < min ? max : value > max ? min : value;
        static string Seconds(int seconds) => seconds + T(" sec.", " сек.");
        /// <summary>
        /// Shows On or Off and marks the cell when on; the toggle actions given here ignore the
        /// step direction.
        /// </summary>
        void Toggle(string title, bool value, Action<int> action, int row, string hint = null)
        {
            Rule(title, value ? T("On", "Вкл.") : T("Off", "Выкл."), action, row, marked:value, hint:hint);
        }
        void Rule(string title, string value, Action<int> action, int row,
            bool marked = false, bool stepper = false, bool disabled = false, string hint = null)
        {
            // Page 5 outside training packs rows 1 and up tighter: row 3 sits at 0.65 - 2 * 0.077
            // = 0.496 instead of 0.77 - 3 * 0.12 = 0.41.
            bool main = page == 5 && !InTraining && row > 0;
            float y = main ? 0.65f - (row - 1) * 0.077f : 0.77f - row * 0.12f;
            Caption(title, 0.339f, y, 0.5f, main ? 0.068f : 0.087f, false, null, true);
            // The caption sits at x 0.339 and the value cell at 0.758; every rule is also disabled
            // while the room can't be edited.
            Cell(value, action, 0, 1, y, 0.3f, hint, marked, main ? 0.067f : 0.086f, 0.758f, disabled || !CanEditRoom, stepper);
        }
        /// <summary>
        /// A full-width single-column cell on the standard row spacing.
        /// </summary>
        void Row(string text, Action<int> action, int row)
        {
            Cell(text, action, 0, 1, 0.77f - row * 0.12f, 0.36f, height:0.09f);
        }
        void Cell(string text, Action<int> action, int col, int columns, float y, float? width = null, string hint = null,
            bool marked = false, float height = 0.105f, float? xOverride = null, bool disabled = false, bool stepper = false, bool variableName = false)
        {
            // Without an override, x is the column centre, e.g. column 1 of 4 gives 1.5 / 4 =
            // 0.375, and the default width is 0.87 divided by the column count.
            float x = xOverride ?? (col + 0.5f) / columns, space = width ?? 0.87f / columns;
            Entry entry;
            // Creates a new button only when every pooled entry is already used in this layout.
            if(visibleEntries == navigation.Count)
            {
                entry = AddButton(Slot(panel.transform, "Match rule control", x, y, space, height), text, action, hint:hint);
            }
            else
            {
                // A reused entry is moved, shown again, refitted and given the new text, action
                // and hint, and its selection is cleared.
                entry = navigation[visibleEntries];
                var control = (RectTransform)entry.Border.rectTransform.parent;
                Place(control, x, y, space, height);
                if(!control.gameObject.activeSelf) control.gameObject.SetActive(true);
                FitButton(entry);
                SafeText(entry.Title, text, ref entry.TextSource);
                entry.Activate = action;
                entry.Hint = hint;
                entry.Selected = false;
            }
            // A reused entry may carry a thumbnail, arena or ability tile from an earlier page, so
            // every display flag is reset here.
            entry.Stepper = stepper;
            entry.VariableName = variableName;
            entry.Thumbnail = null;
            entry.Arena = null;
            entry.Border.enabled = true;
            entry.Title.enabled = true;
            entry.ShowAbilityTile = false;
            if(entry.AbilityTile)entry.AbilityTile.gameObject.SetActive(false);
            entry.Disabled = disabled;
            // Entries are inspectable only on page 6 and only when they have a hint.
            entry.Inspectable = page == 6 && hint != null;
            entry.Marked = marked;
            // Native arrows are used only for steppers and only when both source images and their
            // sprites exist.
            bool useNativeArrow = stepper && nativeLeftArrow && nativeLeftArrow.sprite && nativeRightArrow && nativeRightArrow.sprite;
            // Arrows are created once per entry and then only shown or hidden when the entry is
            // reused.
            if(useNativeArrow && !entry.LeftArrow)
            {
                entry.LeftArrow = CreateArrow(entry.Border.rectTransform, nativeLeftArrow, 0.11f);
                entry.RightArrow = CreateArrow(entry.Border.rectTransform, nativeRightArrow, 0.89f);
            }
            if(entry.LeftArrow && entry.LeftArrow.gameObject.activeSelf != useNativeArrow) entry.LeftArrow.gameObject.SetActive(useNativeArrow);
            if(entry.RightArrow && entry.RightArrow.gameObject.activeSelf != useNativeArrow) entry.RightArrow.gameObject.SetActive(useNativeArrow);
            // The tint is applied after all flags are set, because it is derived from them.
            ApplyTint(entry);
            visibleEntries++;
        }
        /// <summary>
        /// Places a copy of a native arrow inside a cell, at x 0.11 for the left arrow and 0.89 for
        /// the right.
        /// </summary>
        static Image CreateArrow(RectTransform parent, Image original, float x)
        {
            var rect = Slot(parent, "Native selector arrow", x, 0.5f, 0.082f, 0.44f);
            var image = rect.gameObject.AddComponent<Image>();
            image.sprite = original.sprite;
            image.material = original.material;
            image.type = original.type;
            image.preserveAspect = true;
            // The arrow does not take raycasts, so clicks still reach the cell under it.
            image.raycastTarget = false;
            rect.localRotation = original.rectTransform.localRotation;
            var scale = original.rectTransform.localScale;
            // Only the sign of the source scale is kept, which preserves mirroring while using the
            // slot's own size.
            rect.localScale = new Vector3(Mathf.Sign(scale.x), Mathf.Sign(scale.y), 1f);
            return image;
        }
        /// <summary>
        /// Edits either the allowed ability list or the random pool, depending on editingRandom;
        /// closures below reassign the captured draft before changed() commits it.
        /// </summary>
        void AbilityPage(MatchRules draft)
        {
            var all = rules.Abilities.ToArray();
            // While the random pool is edited, only abilities in the allowed list may be chosen,
            // when that list is set.
            var available = editingRandom && draft.Abilities != null ? draft.Abilities.ToArray() : all;
            // Holds the enabled abilities of the list being edited, falling back to the allowed
            // list and then to all; ids are compared by ordinal.
            var allowed = new HashSet<string>(editingRandom ? draft.RandomAbilities ?? draft.Abilities ?? all : draft.Abilities ?? all, StringComparer.Ordinal);
            // The intersection keeps the random pool inside the allowed abilities.
            allowed.IntersectWith(available);
            // Filter 0 shows all abilities, 1 vanilla and 2 Reborn; IsChineseAbility entries are
            // hidden from every filter.
            var choice = filter == 0 ? all : filter == 1 ? rules.VanillaAbilities.ToArray() : rules.RebornAbilities.ToArray();
            var shown = choice.Where(id => !AbilitySession.IsChineseAbility(id)).ToArray();
            var labels = new[] { T("All", "Все"), T("Vanilla", "Ваниль"), "Reborn" };
            // Wraps the filter both ways, so going left from "All" selects "Reborn"; a new filter
            // starts at the first page.
            Cell(labels[filter], delta => { int next = filter + delta; filter = next < 0 ? labels.Length - 1 : next % labels.Length; offset = 0; Redraw(); }, 0, 4, 0.77f);
            // Adds the group to the set, then rebuilds the list in the order of available, so the
            // result never depends on click order.
            Cell(T("+ Vanilla", "+ Ваниль"), delta => { foreach(var id in rules.VanillaAbilities)if(!AbilitySession.IsChineseAbility(id))allowed.Add(id); draft = draft.With(abilities:available.Where(allowed.Contains).ToArray()); Redraw(); changed(); }, 1, 4, 0.77f, disabled:!CanEditRoom);
            Cell("+ Reborn", delta => { foreach(var id in rules.RebornAbilities)if(!AbilitySession.IsChineseAbility(id))allowed.Add(id); draft = draft.With(abilities:available.Where(allowed.Contains).ToArray()); Redraw(); changed(); }, 2, 4, 0.77f, disabled:!CanEditRoom);
            // When every available ability is enabled this clears the list to an empty array;
            // otherwise it enables all of them.
            Cell(allowed.Count == available.Length ? T("Clear all", "Убрать все") : T("Enable all", "Включить все"), delta => { draft = draft.With(abilities:allowed.Count == available.Length ? Enumerable.Empty<string>().ToArray() : available); Redraw(); changed(); }, 3, 4, 0.77f, disabled:!CanEditRoom);
            // Shows one page of PageSize entries starting at offset * PageSize, in two columns.
            foreach(var row in shown.Skip(offset * PageSize).Take(PageSize).Select((id, index) => (id, index)))
            {
                // Item 3 of a page lands in column 1 at y = 0.655 - 1 * 0.104 = 0.551. Under the
                // All filter the last enabled ability can't be removed, because it is added back.
                var label = rules.AbilityLabel(row.id); Cell(label, delta => { if(!CanEditRoom)return; if(allowed.Remove(row.id)) { if(allowed.Count == 0 && filter == 0) allowed.Add(row.id); } else allowed.Add(row.id); draft = draft.With(abilities:available.Where(allowed.Contains).ToArray()); Redraw(); changed(); }, row.index % 2, 2, 0.655f - row.index / 2 * 0.104f, 0.45f, AbilitySession.AbilityDescription(row.id), allowed.Contains(row.id), 0.085f, disabled:!CanEditRoom);
            }
            // The label names the other pool, which is the one a click switches to.
            Cell(editingRandom ? T("Allowed pool", "Доступный пул") : T("Random pool", "Случайный пул"), delta => { editingRandom = !editingRandom; Redraw(); }, 0, 1, 0.238f, 0.32f, height:0.08f);
            // Page count comes from the abilities shown under the current filter, not from the
            // whole list.
            Pager(shown.Length, editingRandom ? T("Random", "Случайные") : T("Allowed", "Доступные"), PageSize);
            // The cells build each edit as abilities; the random pool commits that list as
            // randomAbilities and keeps the allowed list as it is.
            void changed() => Edit(editingRandom ? SelectedRules.With(randomAbilities:draft.Abilities) : draft);
        }
    }
}
