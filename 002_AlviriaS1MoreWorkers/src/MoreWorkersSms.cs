/*
 * Each public notifier passes through one shared cooldown gate and then posts its text into the
 * Fixer's message conversation. The Fixer is found once per scene and cached, and any failure in
 * lookup or sending is swallowed, so callers never see an exception.
 */
using System;
using FishNet;
using ScheduleOne.Messaging;
using ScheduleOne.NPCs;
using ScheduleOne.NPCs.CharacterClasses;
using ScheduleOne.Employees;
using ScheduleOne.EntityFramework;
using UnityEngine;

namespace Alviria.S1.MoreWorkers
{
    // Sends a throttled in-game SMS from the Fixer to the local player to
    // surface feedback about idle-point authoring rejections.
    internal static class MoreWorkersSms
    {
        /// <summary>
        /// Minimum gap between any two messages, shared by all three notifiers.
        /// </summary>
        private const float SmsCooldownSeconds = 2.5f;

        /// <summary>
        /// Next Time.time at which a message may go out; for example, a send at 10.0 s blocks every
        /// other message until 12.5 s.
        /// </summary>
        private static float _nextAllowedTime;
        private static Fixer _cachedFixer;

        /// <summary>
        /// Drops the Fixer cached from the previous scene and resolves the new one eagerly.
        /// </summary>
        internal static void OnSceneLoaded()
        {
            _cachedFixer = null;
            try { ResolveFixer(); } catch { }
        }

        internal static void NotifyIdlePointTooClose(string propertyName)
        {
            if (!ShouldSend()) return;
            TrySendFixerSms("Idle point not added at " + propertyName + ". Move at least 0.25 meters from existing idle points.");
        }

        internal static void NotifyIdlePointInUse(string propertyName)
        {
            if (!ShouldSend()) return;
            TrySendFixerSms("You can't remove that idle point at " + propertyName + "; an employee is still using it.");
        }

        internal static void NotifyHostOnlyAuthoring()
        {
            if (!ShouldSend()) return;
            TrySendFixerSms("Authoring is host-only in multiplayer; ask the host to make changes for you.");
        }

        /// <summary>
        /// Returns false while AuthoringMode is off or missing. The cooldown is reserved here,
        /// before sending, so a send that later fails still blocks other messages for 2.5 s.
        /// </summary>
        private static bool ShouldSend()
        {
            try
            {
                if (MoreWorkersPreferences.AuthoringMode?.Value != true) return false;
                float now = Time.time;
                if (now < _nextAllowedTime) return false;
                _nextAllowedTime = now + SmsCooldownSeconds;
                return true;
            }
            catch { return false; }
        }

        private static void TrySendFixerSms(string message)
        {
            try
            {
                Fixer fixer = ResolveFixer();
                if (fixer == null) return;

                MSGConversation conversation = fixer.MSGConversation;
                if (conversation == null) return;

                // The last argument is a random integer from int.MinValue up to, but not
                // including, int.MaxValue.
                Message sms = new Message(
                    message,
                    Message.ESenderType.Other,
                    true,
                    UnityEngine.Random.Range(int.MinValue, int.MaxValue));

                conversation.SendMessage(sms, true, true);
            }
            catch { }
        }

        /// <summary>
        /// The cached reference is tested with Unity's overloaded null check, so a destroyed Fixer
        /// counts as null and triggers a fresh search. The search includes inactive objects and
        /// takes the first one found.
        /// </summary>
        private static Fixer ResolveFixer()
        {
            // Cache the last-resolved Fixer. Find the first
            // instance in the scene as our canonical Fixer reference.
            if (_cachedFixer != null) return _cachedFixer;
            try
            {
                var arr = UnityEngine.Object.FindObjectsOfType<Fixer>(true);
                if (arr == null || arr.Length == 0) return null;
                _cachedFixer = arr[0];
                return _cachedFixer;
            }
            catch { return null; }
        }
    }
}
