/*
 * Immutable value that pairs a display name with a Unity color, both fixed at construction.
 */
using UnityEngine;

namespace TelvaRen.UI
{
    public struct ColorPreset
    {
        public readonly string Name;
        public readonly Color Color;

        public ColorPreset(string name, Color color)
        {
            Name = name;
            Color = color;
        }
    }
}
