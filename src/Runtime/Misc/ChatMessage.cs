using System.Collections.Generic;
using UnityEngine;

namespace TelvaRen.Runtime.Misc
{
    internal enum ChatMessageKind
    {
        Player,
        System,
    }

    /// <summary>
    /// A tag chip drawn after the sender's name, such as HOST or DEAD.
    /// </summary>
    internal sealed class ChatTag
    {
        public string Text = string.Empty;
        public Color Color = Color.white;
    }

    /// <summary>
    /// One line of the chat history: who sent it, what it says, and the layout measured for it, which
    /// TextChatRuntime caches here so it is not rebuilt every frame.
    /// </summary>
    internal sealed class ChatMessage
    {
        public ChatMessageKind Kind;
        public string Text = string.Empty;
        public string Timestamp = string.Empty;
        public string DisplayName = string.Empty;
        public ulong SteamId;
        public bool IsDead;
        public List<ChatTag> Tags = new List<ChatTag>();

        public GUIContent NameContent;
        public GUIContent BodyContent;
        public GUIContent TimestampContent;
        public bool BodyAllowsRichText;
        public float NameWidth;
        public float BodyHeight;
        public float TimestampWidth;
        public float LayoutTextWidth;
        public int LayoutVersion = -1;
    }
}
