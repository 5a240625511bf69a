/*
 * Keybind targets. Cheat is an alias with Menu's value 0, so the two cannot be told apart at
 * runtime.
 */
namespace TelvaRen.Features.Settings;

public enum KeybindTarget
{
    Menu = 0,
    Cheat = Menu,
}
