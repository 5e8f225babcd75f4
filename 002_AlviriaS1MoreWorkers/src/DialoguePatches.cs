/*
 * Adds the owned Motel Room and, unless MoreWorkersPreferences.SkipRVEffective is set, the owned
 * RV to the choice list built for the SELECT_LOCATION dialogue. A Harmony prefix on
 * DialogueController_Fixer.ModifyChoiceList edits the caller's list in place before the original
 * runs. TryPatch installs it once and returns quietly when the method is not found.
 */
namespace Alviria.S1.MoreWorkers
{
    using HarmonyLib;
    using ScheduleOne.Dialogue;
    using ScheduleOne.Property;
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using UnityEngine;

    internal static class DialoguePatches
    {
        private static bool _patched;

        internal static void TryPatch(HarmonyLib.Harmony harmony)
        {
            if (_patched)
            {
                return;
            }

            try
            {
                var mi = typeof(DialogueController_Fixer).GetMethod(
                    "ModifyChoiceList",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (mi == null)
                {
                    return;
                }

                var pre = new HarmonyMethod(typeof(DialoguePatches).GetMethod(
                    nameof(ModifyChoiceListPrefix),
                    BindingFlags.Static | BindingFlags.NonPublic));
                harmony.Patch(mi, prefix: pre);
                _patched = true;
            }
            catch (Exception ex)
            {
                Log.Warning($"Failed to patch dialogue ModifyChoiceList: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns true on every path, including errors, so the original ModifyChoiceList always
        /// runs after the list has been extended.
        /// </summary>
        private static bool ModifyChoiceListPrefix(string dialogueLabel, ref List<DialogueChoiceData> existingChoices)
        {
            try
            {
                if (!string.Equals(dialogueLabel, "SELECT_LOCATION", StringComparison.Ordinal))
                {
                    return true;
                }

                // With no owned properties there is nothing to add, so the list is left as it is.
                var owned = Property.OwnedProperties;
                if (owned == null || owned.Count == 0)
                {
                    return true;
                }

                TryAddLocationChoice("Motel Room", owned, existingChoices);
                if (!MoreWorkersPreferences.SkipRVEffective)
                {
                    TryAddLocationChoice("RV", owned, existingChoices);
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"Dialogue ModifyChoiceListPrefix failed: {ex.Message}");
            }

            return true;
        }

        /// <summary>
        /// Finds the first non-null owned property whose name matches exactly, then adds a choice
        /// for it unless one already carries its code as label (ignoring case), so repeated calls
        /// do not add duplicates.
        /// </summary>
        private static void TryAddLocationChoice(string targetName, List<Property> owned, List<DialogueChoiceData> choices)
        {
            try
            {
                Property found = null;
                for (int i = 0; i < owned.Count; i++)
                {
                    var p = owned[i];
                    if (p == null)
                    {
                        continue;
                    }
                    if (string.Equals(p.PropertyName, targetName, StringComparison.Ordinal))
                    {
                        found = p;
                        break;
                    }
                }

                if (found == null)
                {
                    return;
                }

                string code = found.PropertyCode;
                for (int i = 0; i < choices.Count; i++)
                {
                    var c = choices[i];
                    if (c == null)
                    {
                        continue;
                    }
                    if (string.Equals(c.ChoiceLabel, code, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                }

                // The choice displays the property name and uses the property code as its label.
                var entry = new DialogueChoiceData
                {
                    ChoiceText = found.PropertyName,
                    ChoiceLabel = found.PropertyCode,
                };
                choices.Add(entry);
            }
            catch (Exception ex)
            {
                Log.Warning($"TryAddLocationChoice('{targetName}') failed: {ex.Message}");
            }
        }
    }
}
