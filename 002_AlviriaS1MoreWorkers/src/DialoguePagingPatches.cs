/*
 * Splits a dialogue's choice list into pages when it has more entries than fit on screen, and ends
 * each page with a synthetic "More (n/m)" entry that turns to the next page.
 * DisplayDialogueNodePrefix caches the canvas, handler, node, text and a copy of the full list in
 * static fields. It takes the page size from the last scale factor recorded by
 * CanvasScaleFactorChangedPostfix and swaps the page in for the list being shown, and the postfix
 * then puts the full list back into the handler's CurrentChoices. ChoiceSelectedPrefix and
 * IsChoiceValidPrefix treat the index just past the page's real choices as More, while
 * HandlerChoiceSelectedPrefix maps any other displayed index onto the full list. Choosing More
 * only queues a page turn; OnUpdate reads per-frame input, so it must be called every frame to
 * redraw once the selection key is released, and it also handles keys 7 and 8. TryPatch installs
 * all of this once, and EndDialoguePostfix clears the shared state.
 */
namespace Alviria.S1.MoreWorkers
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using UnityEngine;
    using HarmonyLib;

    internal static class DialoguePagingPatches
    {
        /// <summary>
        /// Starting page size, also restored by ClearPaging; the first display replaces it with the
        /// value from GetChoicesPerPage, which ranges from 3 to 7.
        /// </summary>
        private const int DefaultChoicesPerPage = 6;
        
        // Reference aspect ratio (16:9 = 1.7777778)
        // Used to convert raw scale factor to normalized scale for visual size comparison
        private const float ReferenceAspectRatio = 1.7777778f;

        /// <summary>
        /// SkipNextRollout is looked up both as a property and, below, as a field, and
        /// SetSkipNextRollout uses whichever one exists; each lookup is null when the member is
        /// absent.
        /// </summary>
        private static readonly PropertyInfo _skipNextRolloutProperty =
            typeof(ScheduleOne.UI.DialogueCanvas).GetProperty(
                "SkipNextRollout",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        private static readonly FieldInfo _skipNextRolloutField =
            typeof(ScheduleOne.UI.DialogueCanvas).GetField(
                "SkipNextRollout",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Set only after every patch in TryPatch has been applied, so later calls return at once.
        /// </summary>
        private static bool _patched;

        /// <summary>
        /// Number of real choices on a page, not counting the More entry; recomputed on every
        /// DisplayDialogueNodePrefix call.
        /// </summary>
        private static int _choicesPerPage = DefaultChoicesPerPage;
        
        // Last factor passed to CanvasScaler.SetScaleFactor; read by GetChoicesPerPage.
        private static float _currentScaleFactor = 1.0f;

        /// <summary>
        /// Canvas from the last display, kept so that OnUpdate and the scale postfix can call
        /// DisplayDialogueNode again without a caller.
        /// </summary>
        private static ScheduleOne.UI.DialogueCanvas _canvas;
        /// <summary>
        /// Shared by both failure paths in SetSkipNextRollout, so at most one warning is logged
        /// until the process restarts.
        /// </summary>
        private static bool _skipNextRolloutWarningLogged;

        /// <summary>
        /// Handler, node and text of the dialogue on screen; a redraw passes them back unchanged,
        /// which lets the prefix recognise the same node and keep the current page.
        /// </summary>
        private static ScheduleOne.Dialogue.DialogueHandler _handler;
        private static ScheduleOne.Dialogue.DialogueNodeData _node;
        private static string _text;
        /// <summary>
        /// Private copy of the node's complete choice list; null means no dialogue is tracked.
        /// </summary>
        private static List<ScheduleOne.Dialogue.DialogueChoiceData> _fullChoices;
        /// <summary>
        /// Zero-based index of the page being shown.
        /// </summary>
        private static int _pageIndex;
        /// <summary>
        /// Zero when the list fits unpaged, so PagingActive is false.
        /// </summary>
        private static int _pageCount;
        /// <summary>
        /// Page queued by a More click, or -1 when nothing is queued; OnUpdate applies it.
        /// </summary>
        private static int _pendingPageIndex = -1;
        /// <summary>
        /// Displayed index of the More entry that queued the turn, used to find which number key
        /// must be released first; -1 when none.
        /// </summary>
        private static int _pendingChoiceIndex = -1;

        /// <summary>
        /// A tracked list that fits on one page leaves _pageCount at 0, so it counts as not paging.
        /// </summary>
        private static bool PagingActive => _fullChoices != null && _pageCount > 1;
        
        /// <summary>
        /// Expects min &lt;= max; a value below min returns min before max is checked.
        /// </summary>
        private static int ClampInt(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
        
        // Compute the number of choices to display per page based on the cached
        // canvas scale factor and the screen's aspect ratio.
        private static int GetChoicesPerPage()
        {
            // A zero height would divide by zero, so the 16:9 reference ratio is used in that
            // case.
            int screenHeight = Screen.height;
            float aspectRatio = screenHeight > 0
                ? (float)Screen.width / screenHeight
                : ReferenceAspectRatio;
            
            // Convert raw scale factor to percentage (e.g., 1.25 -> 125)
            int scalePercent  = (int)Math.Round(_currentScaleFactor * 100f);
            // Example: a 16:10 screen (ratio 1.6) at factor 1.25 gives scalePercent 125, which
            // falls in the >= 120 bucket. That is 6 slots, so the method returns 5 real choices
            // per page.
            int choicesPerPage;
            
            // Wider screens display UI at smaller physical sizes at the same UI scale,
            // so each aspect-ratio range uses its own buckets.
            if (aspectRatio <= 1.45f)
            {
                // Narrow displays such as 4:3 and 5:4.
                if (scalePercent  >= 140)
                {
                    choicesPerPage = 6;
                }
                else if (scalePercent  >= 130)
                {
                    choicesPerPage = 7;
                }
                else
                {
                    choicesPerPage = 8;
                }
            }
            else if (aspectRatio <= 1.68f)
            {
                // 16:10 and similar displays.
                if (scalePercent  >= 150)
                {
                    choicesPerPage = 4;
                }
                else if (scalePercent  >= 130)
                {
                    choicesPerPage = 5;
                }
                else if (scalePercent  >= 120)
                {
                    choicesPerPage = 6;
                }
                else if (scalePercent  >= 110)
                {
                    choicesPerPage = 7;
                }
                else
                {
                    choicesPerPage = 8;
                }
            }
            else
            {
                // 16:9 and ultrawide displays (21:9, 32:9, etc.).
                // Wider than 16:9, the scale percentage is raised in proportion
                // to the aspect ratio before picking a page-size bucket.
                
                float normalizedScalePercent = scalePercent;
                
                // Example: 21:9 (about 2.333) at factor 1.0 gives 100 * 2.333 / 1.778 = 131.25,
                // rounded to 131. That lands in the >= 120 bucket, so there are 5 slots and 4 real
                // choices. At exactly 16:9 the percentage is used as is.
                if (aspectRatio > ReferenceAspectRatio)
                {
                    // Multiply by the aspect ratio relative to 16:9
                    normalizedScalePercent = (int)Math.Round(scalePercent * (aspectRatio / ReferenceAspectRatio));
                }
                
                // The value is a float but holds a whole number, either scalePercent itself or the
                // rounded product.
                if (normalizedScalePercent >= 140)
                {
                    choicesPerPage = 4;
                }
                else if (normalizedScalePercent >= 120)
                {
                    choicesPerPage = 5;
                }
                else if (normalizedScalePercent >= 110)
                {
                    choicesPerPage = 6;
                }
                else if (normalizedScalePercent >= 100)
                {
                    choicesPerPage = 7;
                }
                else
                {
                    // At 16:9 this bucket is reached only with a factor below 1.0.
                    choicesPerPage = 8;
                }
            }
            
            // Buckets range from 4 to 8 slots, so the result ranges from 3 to 7, and a page plus
            // its More entry never exceeds the bucket size.
            return choicesPerPage - 1; // Reserve one slot for the More button
        }

        /// <summary>
        /// An unpaged list needs no More entry, so it may also use the slot reserved for it.
        /// Example: 6 choices per page lets up to 7 choices show unpaged, while 8 or more are
        /// paged.
        /// </summary>
        private static int GetUnpagedChoiceLimit(int choicesPerPage)
        {
            return choicesPerPage + 1;
        }

        /// <summary>
        /// Sets the canvas's SkipNextRollout to true, through the property when it is writable and
        /// otherwise through the field. Both redraw paths call this just before
        /// DisplayDialogueNode. A missing member or a reflection failure only logs once, and the
        /// redraw still goes ahead.
        /// </summary>
        private static void SetSkipNextRollout(ScheduleOne.UI.DialogueCanvas canvas)
        {
            try
            {
                if (_skipNextRolloutProperty?.CanWrite == true)
                {
                    _skipNextRolloutProperty.SetValue(canvas, true);
                    return;
                }

                if (_skipNextRolloutField != null)
                {
                    _skipNextRolloutField.SetValue(canvas, true);
                    return;
                }

                if (!_skipNextRolloutWarningLogged)
                {
                    _skipNextRolloutWarningLogged = true;
                    Log.Warning("DialogueCanvas.SkipNextRollout was not found; continuing without rollout suppression.");
                }
            }
            catch (Exception ex)
            {
                if (!_skipNextRolloutWarningLogged)
                {
                    _skipNextRolloutWarningLogged = true;
                    Log.Warning("Failed to set DialogueCanvas.SkipNextRollout: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Resolves the six target methods by reflection and attaches the prefixes and postfixes
        /// below by name, so renaming any of those handlers breaks the lookup. Failures are logged
        /// rather than thrown.
        /// </summary>
        internal static void TryPatch(HarmonyLib.Harmony harmony)
        {
            if (_patched)
            {
                return;
            }

            try
            {
                var canvasType = typeof(ScheduleOne.UI.DialogueCanvas);
                var displayDialogueNode = canvasType.GetMethod("DisplayDialogueNode", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var choiceSelected = canvasType.GetMethod("ChoiceSelected", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // The handler's ChoiceSelected is resolved by its single int parameter, which
                // HandlerChoiceSelectedPrefix rewrites by ref.
                var handlerChoiceSelected = typeof(ScheduleOne.Dialogue.DialogueHandler).GetMethod("ChoiceSelected", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(int) }, null);
                var endDialogue = typeof(ScheduleOne.Dialogue.DialogueHandler).GetMethod("EndDialogue", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var isChoiceValid = canvasType.GetMethod("IsChoiceValid", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var setScaleFactor = typeof(ScheduleOne.UI.CanvasScaler).GetMethod("SetScaleFactor", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                // Nothing is patched unless all six targets resolve, because the patches depend on
                // one another: the display prefix hides choices that the other patches must remap
                // and validate.
                if (displayDialogueNode == null || choiceSelected == null || handlerChoiceSelected == null || endDialogue == null || isChoiceValid == null || setScaleFactor == null)
                {
                    Log.Warning("Dialogue paging methods not found; skipping paging patch.");
                    return;
                }

                var displayPrefix = new HarmonyMethod(typeof(DialoguePagingPatches).GetMethod("DisplayDialogueNodePrefix", BindingFlags.Static | BindingFlags.NonPublic));
                var displayPostfix = new HarmonyMethod(typeof(DialoguePagingPatches).GetMethod("DisplayDialogueNodePostfix", BindingFlags.Static | BindingFlags.NonPublic));
                // The prefix swaps in the page, and the postfix restores the full list on the
                // handler after the original has run.
                harmony.Patch(displayDialogueNode, prefix: displayPrefix, postfix: displayPostfix);

                var choiceSelectedPrefix = new HarmonyMethod(typeof(DialoguePagingPatches).GetMethod("ChoiceSelectedPrefix", BindingFlags.Static | BindingFlags.NonPublic));
                harmony.Patch(choiceSelected, prefix: choiceSelectedPrefix);

                var handlerChoiceSelectedPrefix = new HarmonyMethod(typeof(DialoguePagingPatches).GetMethod("HandlerChoiceSelectedPrefix", BindingFlags.Static | BindingFlags.NonPublic));
                harmony.Patch(handlerChoiceSelected, prefix: handlerChoiceSelectedPrefix);

                var endDialoguePostfix = new HarmonyMethod(typeof(DialoguePagingPatches).GetMethod("EndDialoguePostfix", BindingFlags.Static | BindingFlags.NonPublic));
                harmony.Patch(endDialogue, postfix: endDialoguePostfix);

                var isChoiceValidPrefix = new HarmonyMethod(typeof(DialoguePagingPatches).GetMethod("IsChoiceValidPrefix", BindingFlags.Static | BindingFlags.NonPublic));
                harmony.Patch(isChoiceValid, prefix: isChoiceValidPrefix);

                // Patch SetScaleFactor (static method on CanvasScaler)
                var scalePost = new HarmonyMethod(typeof(DialoguePagingPatches).GetMethod("CanvasScaleFactorChangedPostfix", BindingFlags.Static | BindingFlags.NonPublic));
                // Because the target is static and the postfix reads the new factor as __0, the
                // postfix does not depend on the parameter's name.
                harmony.Patch(setScaleFactor, postfix: scalePost);

                _patched = true;
            }
            catch (Exception ex)
            {
                Log.Warning("Failed to patch dialogue canvas paging: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies a queued page turn once the key that chose More is released; when nothing is
        /// queued, it checks keys 7 and 8 instead.
        /// </summary>
        internal static void OnUpdate()
        {
            if (_pendingPageIndex >= 0)
            {
                try
                {
                    // Refreshing the dialogue while the selection key is still
                    // held lets that held event land on whichever option is
                    // rendered underneath the cursor. Wait for the key to be
                    // released so each click produces a single page turn.
                    if (IsPendingChoiceKeyHeld())
                    {
                        return;
                    }

                    // The pending state is cleared before any early return or redraw, so a turn
                    // that cannot be applied is dropped rather than retried every frame.
                    int target = _pendingPageIndex;
                    _pendingPageIndex = -1;
                    _pendingChoiceIndex = -1;

                    if (_canvas == null || _handler == null || _node == null || _text == null || _fullChoices == null)
                    {
                        return;
                    }

                    if (_pageCount <= 1)
                    {
                        return;
                    }

                    // Clamped because the page count can change between queueing and applying, for
                    // example after a re-render with a shorter list.
                    _pageIndex = ClampInt(target, 0, _pageCount - 1);
                    SetSkipNextRollout(_canvas);
                    // The cached list is passed back by reference, so the prefix sees the same
                    // node and the same list, keeps _pageIndex, and builds that page.
                    _canvas.DisplayDialogueNode(_handler, _node, _text, _fullChoices);
                }
                catch (Exception ex)
                {
                    _pendingPageIndex = -1;
                    _pendingChoiceIndex = -1;
                    Log.Warning("Dialogue paging deferred page turn failed: " + ex.Message);
                    // Even after a failed turn, keys 7 and 8 are still checked in the same frame.
                    TrySelectMissingNumberKeys();
                }
            }
            else
            {
                TrySelectMissingNumberKeys();
            }
        }

        /// <summary>
        /// Handles only the top-row keys 7 and 8, for positions the code treats as lacking a number
        /// key. The index goes through the canvas's ChoiceSelected, so it reaches
        /// ChoiceSelectedPrefix. Example: with 6 choices per page and a full page, 7 entries are
        /// visible and key 7 selects index 6, which is More.
        /// </summary>
        private static void TrySelectMissingNumberKeys()
        {
            if (_canvas == null || _fullChoices == null)
            {
                return;
            }

            int visibleCount;
            if (PagingActive)
            {
                int start = _pageIndex * _choicesPerPage;
                int remaining = Math.Max(0, _fullChoices.Count - start);
                int displayed = Math.Min(_choicesPerPage, remaining);
                // The extra 1 counts the More entry at the end of the page.
                visibleCount = displayed + 1;
            }
            else
            {
                // An unpaged list holds at most choicesPerPage + 1 entries, which is 8 at most.
                visibleCount = _fullChoices.Count;
            }

            // Keys 7 and 8 select the seventh and eighth visible entries
            // when that many are shown.
            if (visibleCount > 6 && Input.GetKeyDown(KeyCode.Alpha7))
            {
                _canvas.ChoiceSelected(6);
            }
            else if (visibleCount > 7 && Input.GetKeyDown(KeyCode.Alpha8))
            {
                _canvas.ChoiceSelected(7);
            }
        }

        /// <summary>
        /// Display index 0 maps to key 1, so index 6 (a More entry) checks Alpha7 and Keypad7.
        /// Unity's digit key codes are consecutive, and the 0..8 range keeps the sum within keys 1
        /// to 9.
        /// </summary>
        private static bool IsPendingChoiceKeyHeld()
        {
            if (_pendingChoiceIndex < 0 || _pendingChoiceIndex > 8)
            {
                return false;
            }

            var alpha = (KeyCode)((int)KeyCode.Alpha1 + _pendingChoiceIndex);
            var keypad = (KeyCode)((int)KeyCode.Keypad1 + _pendingChoiceIndex);
            return Input.GetKey(alpha) || Input.GetKey(keypad);
        }

        /// <summary>
        /// Wraps from the last page back to the first: with 3 pages, page index 2 queues page 0.
        /// </summary>
        private static void QueueNextPage(int choiceIndex)
        {
            if (_pageCount <= 1)
            {
                return;
            }

            _pendingPageIndex = (_pageIndex + 1) % _pageCount;
            _pendingChoiceIndex = choiceIndex;
        }

        // Runs before DialogueHandler.ChoiceSelected(int) for every invocation.
        // While paging, remaps a displayed choice index (0..K) to the real full-list index.
        private static void HandlerChoiceSelectedPrefix(
            ScheduleOne.Dialogue.DialogueHandler __instance,
            ref int choiceIndex)
        {
            try
            {
                // Only the handler whose dialogue is being paged is remapped; other handlers pass
                // through unchanged.
                if (!PagingActive || __instance != _handler || _fullChoices == null)
                {
                    return;
                }

                int start = _pageIndex * _choicesPerPage;
                int remaining = Math.Max(0, _fullChoices.Count - start);
                int displayed = Math.Min(_choicesPerPage, remaining);

                // The More index, which equals displayed, and out-of-range indices are left as
                // they are.
                if (choiceIndex < 0 || choiceIndex >= displayed)
                {
                    return;
                }

                // Remap the displayed (0..K) index to the real full-list index
                // regardless of page.
                choiceIndex = start + choiceIndex;
            }
            catch (Exception ex)
            {
                Log.Warning("Dialogue paging handler choice remap failed: " + ex.Message);
            }
        }

        // Re-render the current dialogue page when scale changes.
        private static void CanvasScaleFactorChangedPostfix(float __0)
        {
            try
            {
                // Stored before the early returns, so the next GetChoicesPerPage uses it even when
                // no dialogue is open.
                _currentScaleFactor = __0;

                if (_canvas == null)
                {
                    return;
                }

                if (_handler == null || _node == null || _text == null || _fullChoices == null)
                {
                    return;
                }

                // The new factor may change _choicesPerPage, leaving _pageIndex
                // referencing a stale page layout, so force page 0.
                _pendingPageIndex = -1;
                _pendingChoiceIndex = -1;
                _pageIndex = 0;

                SetSkipNextRollout(_canvas);
                // The redraw goes through DisplayDialogueNodePrefix, which recomputes the page
                // size and page count from the new factor.
                _canvas.DisplayDialogueNode(_handler, _node, _text, _fullChoices);
            }
            catch (Exception ex)
            {
                Log.Warning("Dialogue paging scale refresh failed: " + ex.Message);
            }
        }

        // Runs before DialogueCanvas.IsChoiceValid(int) while paging.
        // The "More" entry is always valid; other displayed entries are checked
        // against their choice in the full list.
        private static bool IsChoiceValidPrefix(int choiceIndex, ref string reason, ref bool __result)
        {
            try
            {
                if (!PagingActive)
                {
                    return true;
                }

                if (_handler == null || _fullChoices == null)
                {
                    return true;
                }

                if (IsMoreIndex(choiceIndex))
                {
                    reason = string.Empty;
                    __result = true;
                    return false;
                }

                int full = _fullChoices.Count;
                int start = _pageIndex * _choicesPerPage;
                int remaining = Math.Max(0, full - start);
                int displayed = Math.Min(_choicesPerPage, remaining);

                // Any displayed index past the page's real choices, other than More, is invalid.
                if (choiceIndex < 0 || choiceIndex >= displayed)
                {
                    reason = string.Empty;
                    __result = false;
                    return false;
                }

                int fullIndex = start + choiceIndex;
                // CurrentChoices is read here because the display postfix keeps it equal to the
                // full list, so fullIndex lines up with it.
                var current = _handler.CurrentChoices;
                if (current == null || fullIndex < 0 || fullIndex >= current.Count)
                {
                    reason = string.Empty;
                    __result = false;
                    return false;
                }

                string label = current[fullIndex]?.ChoiceLabel ?? string.Empty;
                // A choice without a label cannot be checked by label, so it is reported invalid.
                if (string.IsNullOrWhiteSpace(label))
                {
                    reason = string.Empty;
                    __result = false;
                    return false;
                }

                // The handler's own label check decides, and its reason is passed through to the
                // caller.
                bool valid = _handler.CheckChoice(label, out string checkReason);
                reason = checkReason;
                __result = valid;
                return false;
            }
            catch
            {
                // On any exception the original IsChoiceValid runs with the displayed index.
                return true;
            }
        }

        // True when the index is the "More" entry of the current page.
        private static bool IsMoreIndex(int choiceIndex)
        {
            if (!PagingActive)
            {
                return false;
            }

            if (_fullChoices == null)
            {
                return false;
            }

            int full = _fullChoices.Count;
            int start = _pageIndex * _choicesPerPage;
            int remaining = Math.Max(0, full - start);
            int displayed = Math.Min(_choicesPerPage, remaining);
            return choiceIndex == displayed;
        }

        // Runs before DialogueCanvas.DisplayDialogueNode(DialogueHandler, DialogueNodeData, string, List<DialogueChoiceData>).
        // Tracks the node's full choice list and, when it does not fit on one page,
        // replaces the displayed choices with the current page plus a "More" entry.
        private static void DisplayDialogueNodePrefix(
            ScheduleOne.UI.DialogueCanvas __instance,
            ScheduleOne.Dialogue.DialogueHandler diag,
            ScheduleOne.Dialogue.DialogueNodeData node,
            string dialogueText,
            ref List<ScheduleOne.Dialogue.DialogueChoiceData> choices)
        {
            try
            {
                if (choices == null)
                {
                    // For a null list, tracked state is dropped only when the node differs, so a
                    // re-render of the same node with no list keeps the paging state.
                    ClearPagingIfNewNode(diag, node);
                    return;
                }

                // Computed before any state changes, so it can be compared with the previous page
                // size below.
                int newChoicesPerPage = GetChoicesPerPage();

                // A node counts as new when either the handler or the node reference differs from
                // the cached one.
                bool isNewNode = _handler != diag || _node != node;

                _canvas = __instance;

                if (isNewNode)
                {
                    _handler = diag;
                    _node = node;
                    _text = dialogueText;
                    _pageIndex = 0;
                    // The full list is copied so that the cache stays independent of the list
                    // object the caller owns.
                    _fullChoices = new List<ScheduleOne.Dialogue.DialogueChoiceData>(choices);
                }
                else
                {
                    // Same node being re-rendered. Refresh the full list when the caller
                    // passes a list other than our own copy, while preserving the current page.
                    _text = dialogueText;
                    // A redraw from this class passes _fullChoices itself, so no copy is made and
                    // the list is not replaced.
                    if (!ReferenceEquals(_fullChoices, choices))
                    {
                        _fullChoices = new List<ScheduleOne.Dialogue.DialogueChoiceData>(choices);
                    }
                }

                if (_fullChoices == null)
                {
                    return;
                }

                // Reset page state when scale factor changes (new or existing node)
                if (_choicesPerPage != newChoicesPerPage)
                {
                    _pageIndex = 0;
                }
                _choicesPerPage = newChoicesPerPage;

                // Dialogues that fit on one page are shown unchanged, without a More button.
                if (_fullChoices.Count <= GetUnpagedChoiceLimit(_choicesPerPage))
                {
                    _pageIndex = 0;
                    _pageCount = 0;
                    // The cached copy is shown unchanged, and a _pageCount of 0 turns the other
                    // patches off.
                    choices = _fullChoices;
                    return;
                }

                // Example: 15 choices at 6 per page give (15 + 5) / 6 = 3 pages of 6, 6 and 3.
                _pageCount = ComputePageCount(_fullChoices.Count);
                // Keeps a preserved page index in range when a re-render brings a shorter list.
                _pageIndex = ClampInt(_pageIndex, 0, Math.Max(0, _pageCount - 1));

                choices = BuildPageChoices(_fullChoices, _pageIndex, _pageCount);
            }
            catch (Exception ex)
            {
                Log.Warning("Dialogue paging DisplayDialogueNodePrefix failed: " + ex.Message);
            }
        }

        // Keep the handler's CurrentChoices as the full list so choice logic is unaffected.
        // DialogueCanvas.DisplayDialogueNode overwrites CurrentChoices with the page; we restore it.
        private static void DisplayDialogueNodePostfix(ScheduleOne.Dialogue.DialogueHandler diag)
        {
            try
            {
                // Other handlers and untracked dialogues are left alone.
                if (_handler != diag)
                {
                    return;
                }

                if (_fullChoices == null)
                {
                    return;
                }

                // diag.CurrentChoices stays as the full list so method checks still work
                diag.CurrentChoices = _fullChoices;
            }
            catch
            {
            }
        }

        // Runs before DialogueCanvas.ChoiceSelected(int).
        // Selecting the "More" entry queues the next page and skips the original.
        // Returns true to run original ChoiceSelected, false to skip it.
        private static bool ChoiceSelectedPrefix(
            ScheduleOne.UI.DialogueCanvas __instance,
            ref int choiceIndex)
        {
            try
            {
                if (!PagingActive)
                {
                    return true;
                }

                if (__instance == null)
                {
                    return true;
                }

                if (_fullChoices == null || _handler == null || _node == null || _text == null)
                {
                    return true;
                }

                int full = _fullChoices.Count;
                int start = _pageIndex * _choicesPerPage;
                int remaining = Math.Max(0, full - start);
                int displayed = Math.Min(_choicesPerPage, remaining);

                // More is not applied here: the turn is deferred to OnUpdate so the held key
                // cannot also select the entry drawn in its place.
                if (choiceIndex == displayed)
                {
                    QueueNextPage(choiceIndex);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Warning("Dialogue paging ChoiceSelectedPrefix failed: " + ex.Message);
                return true;
            }
        }

        // Runs after DialogueHandler.EndDialogue() to reset paging state.
        private static void EndDialoguePostfix()
        {
            // Every field is reset, so the next dialogue starts on page 0 with no queued turn.
            ClearPaging();
        }

        // Clear paging state when the current dialogue node changes.
        private static void ClearPagingIfNewNode(ScheduleOne.Dialogue.DialogueHandler diag, ScheduleOne.Dialogue.DialogueNodeData node)
        {
            if (_handler != diag || _node != node)
            {
                ClearPaging();
            }
        }

        // Clear all cached dialogue paging state.
        private static void ClearPaging()
        {
            _canvas = null;
            _handler = null;
            _node = null;
            _text = null;
            _fullChoices = null;
            _pageIndex = 0;
            _pageCount = 0;
            // The page size is reset as well, but the next display recomputes it from the scale
            // factor.
            _choicesPerPage = DefaultChoicesPerPage;
            _pendingPageIndex = -1;
            _pendingChoiceIndex = -1;
        }
        // Calculate the number of paging pages required for the full choice list.
        private static int ComputePageCount(int totalChoices)
        {
            if (totalChoices <= 0)
            {
                return 0;
            }

            return (totalChoices + _choicesPerPage - 1) / _choicesPerPage;
        }

        // Build the displayed choice list for the current page, including a synthetic
        // "More" choice that can be selected to advance the dialogue paging state.
        private static List<ScheduleOne.Dialogue.DialogueChoiceData> BuildPageChoices(
            List<ScheduleOne.Dialogue.DialogueChoiceData> full,
            int pageIndex,
            int pageCount)
        {
            var page = new List<ScheduleOne.Dialogue.DialogueChoiceData>();
            int total = full.Count;
            int start = pageIndex * _choicesPerPage;
            int displayedCount;
            {
                displayedCount = Math.Min(_choicesPerPage, Math.Max(0, total - start));
                for (int i = 0; i < displayedCount; i++)
                {
                    var c = full[start + i];
                    if (c != null)
                    {
                        page.Add(c);
                    }
                }
            }

            // The More entry carries the first label of the next page, and stays empty when that
            // choice is missing or has no label.
            string moreLabel = string.Empty;
            try
            {
                // On the last page this wraps to page 0, matching where QueueNextPage goes.
                var nextPage = (pageIndex + 1) % pageCount;
                int nextStart = nextPage * _choicesPerPage;
                if (nextStart >= 0 && nextStart < full.Count)
                {
                    var first = full[nextStart];
                    if (first != null && !string.IsNullOrWhiteSpace(first.ChoiceLabel))
                    {
                        moreLabel = first.ChoiceLabel;
                    }
                }
            }
            catch
            {
            }

            // Example: page index 1 of 3 reads "More (2/3)".
            page.Add(new ScheduleOne.Dialogue.DialogueChoiceData
            {
                ChoiceLabel = moreLabel,
                ChoiceText = string.Format("More ({0}/{1})", pageIndex + 1, pageCount)
            });

            return page;
        }
    }
}
