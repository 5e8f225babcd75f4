/*
 * Hooks the fixer dialogue's choice-list method with a Harmony prefix that, for the
 * location-selection dialogue, appends choices for the owned "Motel Room" and, unless the RV is
 * skipped, the owned "RV". These are added before the game's own method runs. TryPatch must be
 * called with a Harmony instance to install the hook. The prefix returns true on every path, so
 * the original method always runs afterwards. Errors are logged as warnings instead of being
 * thrown.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Property;
using Il2CppSystem.Collections.Generic;

namespace Alviria.S1.MoreWorkers;

internal static class DialoguePatches
{
    private static bool _patched;

    internal static void TryPatch(Harmony harmony)
    {
        // The flag is set only after Patch succeeds, so a missing target or an exception lets a
        // later call try again.
        if (_patched) return;
        try
        {
            MethodInfo target = typeof(DialogueController_Fixer).GetMethod(
                "ModifyChoiceList",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // If the game type has no method by this name, patching is skipped without a warning.
            if (target == null) return;

            var prefix = new HarmonyMethod(
                typeof(DialoguePatches).GetMethod(
                    nameof(ModifyChoiceListPrefix),
                    BindingFlags.Static | BindingFlags.NonPublic));

            harmony.Patch(target, prefix: prefix);
            _patched = true;
        }
        catch (Exception ex)
        {
            Log.Warning("Failed to patch dialogue ModifyChoiceList: " + ex.Message);
        }
    }

    // Runs before the game's ModifyChoiceList.
    // Adds static location choices using property names: ["Motel Room"], plus ["RV"]
    // unless the user has opted in to skip the RV.
    private static bool ModifyChoiceListPrefix(
        string dialogueLabel,
        ref List<DialogueChoiceData> existingChoices)
    {
        try
        {
            // Only the location-selection dialogue is changed, and the label must match exactly,
            // case included.
            if (!string.Equals(dialogueLabel, "SELECT_LOCATION", StringComparison.Ordinal)) return true;

            List<Property> owned = Property.OwnedProperties;
            // With no owned properties no name can match, so the method leaves early.
            if (owned == null || owned.Count == 0) return true;

            TryAddLocationChoice("Motel Room", owned, existingChoices);
            if (!MoreWorkersPreferences.SkipRVEffective)
            {
                TryAddLocationChoice("RV", owned, existingChoices);
            }
        }
        catch (Exception ex)
        {
            Log.Warning("Dialogue ModifyChoiceListPrefix failed: " + ex.Message);
        }
        return true;
    }

    // Adds a choice for the owned property whose PropertyName matches `targetName`.
    // Skips appending a duplicate if a choice with that property's code already exists.
    private static void TryAddLocationChoice(
        string targetName,
        List<Property> owned,
        List<DialogueChoiceData> choices)
    {
        try
        {
            Property target = null;
            for (int i = 0; i < owned.Count; i++)
            {
                Property p = owned[i];
                if (p == null) continue;
                if (!string.Equals(p.PropertyName, targetName, StringComparison.Ordinal)) continue;
                target = p;
                break;
            }
            // Only the first owned property whose name matches exactly is used, and no match adds
            // nothing.
            if (target == null) return;

            string code = target.PropertyCode;
            for (int i = 0; i < choices.Count; i++)
            {
                DialogueChoiceData c = choices[i];
                if (c == null) continue;
                // Existing labels are compared with the property code, ignoring case, so a
                // property the list already offers is not added twice.
                if (string.Equals(c.ChoiceLabel, code, StringComparison.OrdinalIgnoreCase)) return;
            }

            var data = new DialogueChoiceData
            {
                ChoiceText = target.PropertyName,
                ChoiceLabel = target.PropertyCode
            };
            // The choice is added to the same list object that the original method goes on to
            // receive.
            choices.Add(data);
        }
        catch (Exception ex)
        {
            Log.Warning("TryAddLocationChoice('" + targetName + "') failed: " + ex.Message);
        }
    }
}
