// Stand-in for the game: the Fixer's hiring dialogue (choice data, DialogueController_Fixer,
// DialogueHandler), the dialogue canvas and CanvasScaler, the Fixer NPC and its text conversation.
// The canvas, scaler and Fixer are Mono-named only: in the Il2Cpp flavour the Il2Cpp handler hands
// its choices to the Mono canvas through a Mono-named handler (see the IL2CPP part below).
#if IL2CPP
namespace Il2CppScheduleOne.Dialogue
#else
namespace ScheduleOne.Dialogue
#endif
{
    using System;
    using System.Runtime.CompilerServices;
    using UnityEngine;
#if IL2CPP
    using Il2CppScheduleOne.Property;
    using ChoiceList = Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Dialogue.DialogueChoiceData>;
#else
    using ScheduleOne.Property;
    using ScheduleOne.UI;
    using ChoiceList = System.Collections.Generic.List<ScheduleOne.Dialogue.DialogueChoiceData>;
#endif

    public class DialogueChoiceData
    {
        public string ChoiceText;
        public string ChoiceLabel;
    }

    public class DialogueNodeData
    {
        public string DialogueNodeLabel;
        public string DialogueText;
    }

    public class DialogueController_Fixer : MonoBehaviour
    {
        public const string CancelLabel = "NEVERMIND";

        // The controller's hook on every node's choices; the Fixer adds a way out of the location list.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ModifyChoiceList(string dialogueLabel, ref ChoiceList existingChoices)
        {
            if (dialogueLabel == DialogueHandler.SelectLocation)
                existingChoices.Add(new DialogueChoiceData { ChoiceText = "Never mind", ChoiceLabel = CancelLabel });
        }
    }

    public class DialogueHandler : MonoBehaviour
    {
        public const string SelectLocation = "SELECT_LOCATION";
        public ChoiceList CurrentChoices = new ChoiceList();
        public string EmployeeType = "Botanist";

        // The hiring dialogue's location node: owned properties with room, except lodgings (motel
        // room, RV), which the Fixer does not offer; then the controller's changes.
        public void ShowSelectLocation()
        {
            var choices = new ChoiceList();
            foreach (var p in Property.OwnedProperties)
            {
                if (p == null || p is MotelRoom || p is RV || string.IsNullOrEmpty(p.PropertyName) || !p.HasRoom) continue;
                choices.Add(new DialogueChoiceData { ChoiceText = p.PropertyName, ChoiceLabel = p.PropertyCode });
            }
            GetComponent<DialogueController_Fixer>()?.ModifyChoiceList(SelectLocation, ref choices);
            var node = new DialogueNodeData { DialogueNodeLabel = SelectLocation, DialogueText = "Where should the new " + EmployeeType.ToLowerInvariant() + " work?" };
            CurrentChoices = choices;
#if IL2CPP
            ShowOnMonoCanvas(node, choices);
#else
            var canvas = DialogueCanvas.Find();
            if (canvas == null) Console.WriteLine("[Dialogue] No dialogue canvas in the scene.");
            else canvas.DisplayDialogueNode(this, node, node.DialogueText, choices);
#endif
        }

        public virtual bool CheckChoice(string choiceLabel, out string reason)
        {
            reason = string.Empty;
            if (choiceLabel == DialogueController_Fixer.CancelLabel) return true;
            var p = Property.FindOwned(choiceLabel);
            if (p == null) { reason = "no owned property '" + choiceLabel + "'"; return false; }
            if (!p.HasRoom) { reason = p.PropertyName + " is full (" + p.Employees.Count + "/" + p.EmployeeCapacity + ")"; return false; }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChoiceSelected(int choiceIndex)
        {
            if (CurrentChoices == null || choiceIndex < 0 || choiceIndex >= CurrentChoices.Count)
            {
                Console.WriteLine("[Dialogue] There is no choice " + (choiceIndex + 1) + ".");
                return;
            }
            ChoiceChosen(CurrentChoices[choiceIndex].ChoiceLabel);
            EndDialogue();
        }

        public virtual void ChoiceChosen(string choiceLabel)
        {
            if (choiceLabel == DialogueController_Fixer.CancelLabel) { Console.WriteLine("[Dialogue] Never mind."); return; }
            var p = Property.FindOwned(choiceLabel);
            if (p == null) { Console.WriteLine("[Hire] No owned property '" + choiceLabel + "'."); return; }
            var e = p.Hire(EmployeeType);
            if (e == null) Console.WriteLine("[Hire] Refused: " + p.PropertyName + " is full (" + p.Employees.Count + "/" + p.EmployeeCapacity + ").");
            else Console.WriteLine("[Hire] Hired " + EmployeeType + " at " + p.PropertyName + " (" + p.Employees.Count + "/" + p.EmployeeCapacity + ")");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EndDialogue()
        {
#if !IL2CPP
            DialogueCanvas.Find()?.StopDialogue(this);
#endif
            CurrentChoices = new ChoiceList();
            Console.WriteLine("[Dialogue] Dialogue ended.");
        }

#if IL2CPP
        // Hand-off: copy the Il2Cpp choices into Mono-named ones and show them on the Mono canvas
        // through a Mono-named handler that forwards checks and picks back here.
        void ShowOnMonoCanvas(DialogueNodeData node, ChoiceList choices)
        {
            var canvas = ScheduleOne.UI.DialogueCanvas.Find();
            if (canvas == null) { Console.WriteLine("[Dialogue] No dialogue canvas in the scene."); return; }
            var front = GetComponent<MonoFront>() ?? gameObject.AddComponent<MonoFront>();
            front.Inner = this;
            var list = new System.Collections.Generic.List<ScheduleOne.Dialogue.DialogueChoiceData>();
            foreach (var c in choices) list.Add(new ScheduleOne.Dialogue.DialogueChoiceData { ChoiceText = c.ChoiceText, ChoiceLabel = c.ChoiceLabel });
            var monoNode = new ScheduleOne.Dialogue.DialogueNodeData { DialogueNodeLabel = node.DialogueNodeLabel, DialogueText = node.DialogueText };
            canvas.DisplayDialogueNode(front, monoNode, node.DialogueText, list);
        }

        class MonoFront : ScheduleOne.Dialogue.DialogueHandler
        {
            public DialogueHandler Inner;
            public override bool CheckChoice(string choiceLabel, out string reason) => Inner.CheckChoice(choiceLabel, out reason);
            public override void ChoiceChosen(string choiceLabel) => Inner.ChoiceChosen(choiceLabel);
        }
#endif
    }
}

#if !IL2CPP
namespace ScheduleOne.UI
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using UnityEngine;
    using ScheduleOne.Dialogue;

    // Shows a node's text and numbered choices on the console; ChoiceSelected is the player's pick.
    public class DialogueCanvas : MonoBehaviour
    {
        public bool SkipNextRollout;
        DialogueHandler handler;

        public static DialogueCanvas Find()
        {
            var all = FindObjectsOfType<DialogueCanvas>(true);
            return all.Length > 0 ? all[0] : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DisplayDialogueNode(DialogueHandler diag, DialogueNodeData node, string dialogueText, List<DialogueChoiceData> choices)
        {
            handler = diag;
            diag.CurrentChoices = choices;
            Console.WriteLine("[Dialogue] " + diag.gameObject.name + ": " + dialogueText + (SkipNextRollout ? " (no rollout)" : ""));
            SkipNextRollout = false;
            for (int i = 0; i < (choices?.Count ?? 0); i++) Console.WriteLine("  " + (i + 1) + ". " + choices[i]?.ChoiceText);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChoiceSelected(int choiceIndex)
        {
            if (handler == null) { Console.WriteLine("[Dialogue] No dialogue is open."); return; }
            if (!IsChoiceValid(choiceIndex, out string reason))
            {
                Console.WriteLine("[Dialogue] Choice " + (choiceIndex + 1) + " is not available" + (string.IsNullOrEmpty(reason) ? "." : ": " + reason + "."));
                return;
            }
            handler.ChoiceSelected(choiceIndex);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsChoiceValid(int choiceIndex, out string reason)
        {
            reason = string.Empty;
            var list = handler?.CurrentChoices;
            if (list == null || choiceIndex < 0 || choiceIndex >= list.Count || list[choiceIndex] == null) return false;
            return handler.CheckChoice(list[choiceIndex].ChoiceLabel, out reason);
        }

        // The game's canvas answers the number keys 1 to 6.
        void Update()
        {
            if (handler == null) return;
            for (int i = 0; i < 6; i++)
                if (Input.GetKeyDown((KeyCode)((int)KeyCode.Alpha1 + i)) || Input.GetKeyDown((KeyCode)((int)KeyCode.Keypad1 + i))) { ChoiceSelected(i); return; }
        }

        public void StopDialogue(DialogueHandler diag)
        {
            if (handler == diag) handler = null;
        }
    }

    public class CanvasScaler
    {
        public static float ScaleFactor { get; private set; } = 1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetScaleFactor(float scaleFactor) => ScaleFactor = scaleFactor;
    }
}

namespace ScheduleOne.NPCs
{
    using UnityEngine;
    using ScheduleOne.Messaging;

    public class NPC : MonoBehaviour
    {
        public MSGConversation MSGConversation;
        protected virtual void Awake() => MSGConversation = new MSGConversation(this);
    }
}

namespace ScheduleOne.NPCs.CharacterClasses
{
    public class Fixer : ScheduleOne.NPCs.NPC { }
}

namespace ScheduleOne.Messaging
{
    using System;
    using ScheduleOne.NPCs;

    public class Message
    {
        public enum ESenderType { Player, Other }
        public string text;
        public ESenderType sender;

        public Message(string _text, ESenderType _type, bool _endOfGroup = false, int _messageId = -1)
        {
            text = _text;
            sender = _type;
        }
    }

    // The phone conversation with an NPC; a sent message shows on the console.
    public class MSGConversation
    {
        readonly NPC npc;
        public MSGConversation(NPC npc) { this.npc = npc; }

        public void SendMessage(Message message, bool notify = true, bool network = true)
            => Console.WriteLine("[SMS] " + (message.sender == Message.ESenderType.Player ? "You" : npc.name) + ": " + message.text);
    }
}
#endif
