// Stand-in for the game's chat (the game is not available here): broadcast messages built from language tokens,
// delivered into the chat log (on a listen server the host is also the client that shows them).
// Stand-in only: Chat.onMessage hands each new line to whoever listens (the host prints them).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static partial class Chat
    {
        static readonly List<string> log = new();
        public static readonly ReadOnlyCollection<string> readOnlyLog = log.AsReadOnly();
        public static event Action onChatChanged;
        public static event Action<string> onMessage;

        public abstract partial class ChatMessageBase { public abstract string ConstructChatString(); }
        public partial class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public string[] paramTokens;
            public override string ConstructChatString()
            {
                var text = Language.GetString(baseToken);
                if (paramTokens == null || paramTokens.Length == 0) return text;
                try { return string.Format(text, Array.ConvertAll(paramTokens, t => (object)Language.GetString(t))); } catch (FormatException) { return text; }
            }
        }
        public partial class PlayerPickupChatMessage : ChatMessageBase
        {
            public string subjectName, pickupToken;
            public Color pickupColor;
            public uint pickupQuantity;
            public override string ConstructChatString() =>
                $"{subjectName} picked up <color=#{ColorUtility.ToHtmlStringRGB(pickupColor)}>{Language.GetString(pickupToken)}{(pickupQuantity > 1 ? $"({pickupQuantity})" : "")}</color>";
        }

        public static void AddMessage(string message)
        {
            log.Add(message);
            if (log.Count > 64) log.RemoveAt(0);
            onMessage?.Invoke(message);
            onChatChanged?.Invoke();
        }
        public static void AddMessage(ChatMessageBase message) => AddMessage(message.ConstructChatString());
        // Server only, as in the game: every player's chat shows the line.
        public static void SendBroadcastChat(ChatMessageBase message) { if (NetworkServer.active) AddMessage(message); }
    }
}
