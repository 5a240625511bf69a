using System;

namespace TelvaRen.UI;

/// <summary>
/// Why the menu holds input. Flag bits: a capture stays active while any bit is set.
/// </summary>
[Flags]
public enum MenuInputCaptureReason
{
    None = 0,
    ListMenu = 1,
    ClickGui = 2,
    TextInput = 4,
    ColorPicker = 8,
    KeybindCapture = 16,
    Prompt = 32,
    Tutorial = 64,
    Overlay = 128
}
