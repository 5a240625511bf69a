namespace TelvaRen.Runtime.Misc
{
    /// <summary>
    /// TelvaRen chat limits and formatting values.
    /// </summary>
    internal static class ChatConfig
    {
        public static float FontSize = 14f;
        public static float PanelOpacity = 0.82f;
        public static float Scale = 1f;
        public static float FadeDelay = 12f;

        // These are safety limits for locally rendered state.
        public const int MaxMessageLength = 300;
        public const int MaxSenderLength = 64;
        public static int MaxHistory = 100;
        public static int ClampHistory(int value)
        {
            // Keeps history between 10 and 500. For example, 5 becomes 10 and 800 becomes 500.
            return value < 10 ? 10 : (value > 500 ? 500 : value);
        }
    }
}
