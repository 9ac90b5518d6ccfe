/*
 * Relates combined controller inputs to the single buttons they are made of, using the one table
 * MultiButtonInputs. Singles expands a button, CompatibleButtonsForMultiInputs lists what can
 * still be added to a partial selection, and MultiInputButtonFromSingles maps a complete set of
 * singles back to its combined button.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace CytaZo
{
    public static class ControllerButtonUtils
    {
        /// <summary>
        /// Combinations are themselves ControllerButton values, so the enum holds both kinds; any
        /// value not a key here counts as a single. Checked entry by entry, no two entries list the
        /// same set of singles.
        /// </summary>
        public static ReadOnlyDictionary<ControllerButton, ControllerButton[]> MultiButtonInputs =
            new ReadOnlyDictionary<ControllerButton, ControllerButton[]>(new Dictionary<ControllerButton, ControllerButton[]>
            {
                { ControllerButton.GRIP_AND_TRIGGER, new[] { ControllerButton.GRIP, ControllerButton.TRIGGER } },
                { ControllerButton.BUTTON_1_AND_BUTTON_2, new[] { ControllerButton.BUTTON_1, ControllerButton.BUTTON_2 } },
                { ControllerButton.GRIP_AND_BUTTON_1, new[] { ControllerButton.GRIP, ControllerButton.BUTTON_1 } },
                { ControllerButton.GRIP_AND_BUTTON_2, new[] { ControllerButton.GRIP, ControllerButton.BUTTON_2 } },
                {
                    ControllerButton.GRIP_AND_BUTTON_1_AND_BUTTON_2,
                    new[] { ControllerButton.GRIP, ControllerButton.BUTTON_1, ControllerButton.BUTTON_2 }
                },
                { ControllerButton.GRIP_AND_MENU, new[] { ControllerButton.GRIP, ControllerButton.MENU } },

                { ControllerButton.TRIGGER_AND_BUTTON_1, new[] { ControllerButton.TRIGGER, ControllerButton.BUTTON_1 } },
                { ControllerButton.TRIGGER_AND_BUTTON_2, new[] { ControllerButton.TRIGGER, ControllerButton.BUTTON_2 } },
                {
                    ControllerButton.TRIGGER_AND_BUTTON_1_AND_BUTTON_2,
                    new[] { ControllerButton.TRIGGER, ControllerButton.BUTTON_1, ControllerButton.BUTTON_2 }
                },
                { ControllerButton.TRIGGER_AND_MENU, new[] { ControllerButton.TRIGGER, ControllerButton.MENU } },

                {
                    ControllerButton.GRIP_AND_TRIGGER_AND_BUTTON_1, new[]
                        { ControllerButton.GRIP, ControllerButton.TRIGGER, ControllerButton.BUTTON_1 }
                },
                {
                    ControllerButton.GRIP_AND_TRIGGER_AND_BUTTON_2, new[]
                        { ControllerButton.GRIP, ControllerButton.TRIGGER, ControllerButton.BUTTON_2 }
                },
                {
                    ControllerButton.GRIP_AND_TRIGGER_AND_BUTTON_1_AND_BUTTON_2, new[]
                    {
                        ControllerButton.GRIP, ControllerButton.TRIGGER, ControllerButton.BUTTON_1, ControllerButton.BUTTON_2
                    }
                },

                { ControllerButton.GRIP_AND_JOYSTICK_AXES, new[] { ControllerButton.GRIP, ControllerButton.JOYSTICK_AXES } },
                { ControllerButton.TRIGGER_AND_JOYSTICK_AXES, new[] { ControllerButton.TRIGGER, ControllerButton.JOYSTICK_AXES } },

                {
                    ControllerButton.GRIP_AND_TRIGGER_AND_JOYSTICK_AXES, new[]
                        { ControllerButton.GRIP, ControllerButton.TRIGGER, ControllerButton.JOYSTICK_AXES }
                }
            });

        /// <summary>
        /// The single buttons a button stands for: a combination's singles, or the button itself.
        /// </summary>
        public static ControllerButton[] Singles(ControllerButton button) =>
            MultiButtonInputs.TryGetValue(button, out var singles) ? singles : new[] { button };

        /// <summary>
        /// Example: [GRIP] matches every combination containing GRIP and yields TRIGGER, BUTTON_1,
        /// BUTTON_2, MENU and JOYSTICK_AXES; TRIGGER appears in several matches, but the HashSet
        /// keeps one copy. [GRIP, TRIGGER, BUTTON_1, BUTTON_2] matches only an entry with nothing
        /// left to add, which the Any test drops, so the result is empty.
        /// </summary>
        public static ControllerButton[] CompatibleButtonsForMultiInputs(ControllerButton[] buttons)
        {
            // With no buttons chosen, every single button is offered. Otherwise the result is
            // every button not yet chosen of a combination that holds all the chosen ones.
            return buttons.Length is 0
                ? System.Enum.GetValues(typeof(ControllerButton)).Cast<ControllerButton>().Except(MultiButtonInputs.Keys)
                    .ToArray()
                : MultiButtonInputs
                    .Where(entry => buttons.All(entry.Value.Contains) && entry.Value.Where(x => !buttons.Contains(x)).Any())
                    .SelectMany(entry => entry.Value.Where(x => !buttons.Contains(x))).ToHashSet()
                    .ToArray();
        }

        /// <summary>
        /// Buttons are compared as sets, so order and repeats are ignored: [TRIGGER, GRIP] gives
        /// GRIP_AND_TRIGGER. A repeated button counts toward the length check but not toward the
        /// set, so [GRIP, GRIP] passes the check and then finds no match.
        /// </summary>
        public static ControllerButton MultiInputButtonFromSingles(ControllerButton[] buttons)
        {
            if (buttons.Length < 2)
                throw new System.ArgumentException($"Not enough buttons ({buttons.Length}) in {buttons} to derive multi-input.");
            
            var multiButtonInput = MultiButtonInputs
                .Where(entry => entry.Value.ToHashSet().SetEquals(buttons.ToHashSet()))
                .Select(x => x.Key)
                .ToList();
            
            if (multiButtonInput.Count == 0) throw new System.ArgumentException(
                    "No multi button configured for " + string.Join(",", buttons)
                );
            
            // Since no two table entries share a set, at most one key can match, and the first is
            // that one.
            return multiButtonInput[0];
        }
    }
}
