/*
 * Holds the profile rows for the username and the name color, which hand their work to
 * ProfileNameColorRuntime. Text typed into UsernameValue is copied into the shared static Pending
 * field, and SetUsername sends that field, not the row, to SetRawNickname. A result or error is
 * toasted either way. SetUsernameColor stages a color whenever one is picked, and the Apply and
 * Reset buttons go through NameColorFeedback.Run, which turns an exception into a warning toast.
 * NameColorStatus re-reads the local mode description on every tick, even while disabled.
 */
using System;
using TelvaRen.Core;
using TelvaRen.Runtime.Network;
using TelvaRen.UI;
using Photon.Pun;
using UnityEngine;

namespace TelvaRen.Features.Actions;

/// <summary>
/// The nickname typed for Set Username. Blank shows the current Photon nickname; the typed text is
/// kept for the session only.
/// </summary>
public class UsernameValue : TextFeature, ITransientFeature
{
    /// <summary>
    /// Static, so it is shared by every UsernameValue instance; it is only written from
    /// OnTextChanged, so it holds the last text that actually changed through SetText.
    /// </summary>
    internal static string Pending = string.Empty;

    public UsernameValue()
    {
        Name = "Username";
        Description = "Nickname to use in the room. Set applies it; Reset returns to the game's own name.";
        // No limit here: the runtime cuts the sanitized name at whole text elements.
        MaxLength = 0;
    }

    /// <summary>
    /// For example, a blank Value with the nickname "Scout" shows "Scout"; with no local player it
    /// shows an empty string.
    /// </summary>
    public override string GetDisplayValue() =>
        string.IsNullOrEmpty(Value) ? PhotonNetwork.LocalPlayer?.NickName ?? string.Empty : Value;

    /// <summary>
    /// SetText calls this only when the new text differs ordinally from the old, so SetUsername
    /// sends the last distinct text typed.
    /// </summary>
    protected override void OnTextChanged(string newValue) => Pending = newValue;
}

public class SetUsername : ButtonFeature
{
    public SetUsername()
    {
        Name = "Set Username";
        Description = "Apply the typed username as your Photon nickname. Name colors are republished for the new name.";
        ButtonLabel = "Set";
    }

    public override void Execute()
    {
        // SetRawNickname sanitizes the text; the notice shows the name actually applied.
        if (ProfileNameColorRuntime.SetRawNickname(UsernameValue.Pending, out string applied, out string? error))
            NotificationSystem.Push("Username Set", applied, NotificationKind.Success);
        else
            NotificationSystem.Push("Username Not Set", error ?? string.Empty, NotificationKind.Warning);
    }
}

public class ResetUsername : ButtonFeature
{
    public ResetUsername()
    {
        Name = "Reset Username";
        Description = "Return to the game's own nickname.";
        ButtonLabel = "Reset";
    }

    public override void Execute()
    {
        if (ProfileNameColorRuntime.ResetRawNickname(out string applied, out string? error))
            NotificationSystem.Push("Username Reset", applied, NotificationKind.Success);
        else
            NotificationSystem.Push("Username Not Reset", error ?? string.Empty, NotificationKind.Warning);
    }
}

/// <summary>
/// Shows which name color is published: the game default, one color, or per-letter colors.
/// </summary>
public class NameColorStatus : InfoFeature
{
    public NameColorStatus()
        : base("Current Name Color", ProfileNameColorRuntime.LocalModeDescription,
            "The name color other TelvaRen users see for you.")
    {
    }

    public override bool TickWhenDisabled => true;

    public override void OnTick() => ValueText = ProfileNameColorRuntime.LocalModeDescription;
}

/// <summary>
/// Picks the uniform name color. Picking only stages it; Apply publishes it.
/// </summary>
public class SetUsernameColor : ColorFeature
{
    public SetUsernameColor()
    {
        Name = "Name Color";
        Description = "Color for your whole name. Select Apply to publish it.";
        // Assigned directly rather than through SetColor, so construction neither stages a color
        // nor marks the config dirty; the row starts from whatever the runtime has staged.
        Value = ProfileNameColorRuntime.StagedUniform;
    }

    /// <summary>
    /// Presets come from MenuConfig.Presets; an out-of-range index gives an empty name or white,
    /// although ApplyPreset already skips such indices.
    /// </summary>
    public override int PresetCount => MenuConfig.Presets.Length;
    public override string GetPresetName(int index) => index >= 0 && index < MenuConfig.Presets.Length ? MenuConfig.Presets[index].Name : string.Empty;
    public override Color GetPresetColor(int index) => index >= 0 && index < MenuConfig.Presets.Length ? MenuConfig.Presets[index].Color : Color.white;
    protected override void OnColorChanged(Color newColor) => ProfileNameColorRuntime.StageUniform(newColor);
    /// <summary>
    /// SetColor skips OnColorChanged when the color is unchanged, so this also stages a pick of the
    /// color the row already holds.
    /// </summary>
    protected override void OnColorReapplied(Color color) => ProfileNameColorRuntime.StageUniform(color);
}

public class ApplyUniformNameColor : ButtonFeature
{
    public ApplyUniformNameColor()
    {
        Name = "Apply Name Color";
        Description = "Publish the chosen color for your whole name to the room.";
        ButtonLabel = "Apply";
    }

    public override void Execute() =>
        NameColorFeedback.Run(ProfileNameColorRuntime.ApplyUniform, "Name Color Applied", () => "#" + ColorUtility.ToHtmlStringRGB(ProfileNameColorRuntime.StagedUniform), "Name Color Not Applied");
}

public class ApplyPerLetterNameColors : ButtonFeature
{
    public ApplyPerLetterNameColors()
    {
        Name = "Apply Per-Letter Colors";
        Description = "Publish one color per letter of your name to the room.";
        ButtonLabel = "Apply";
    }

    public override void Execute() =>
        NameColorFeedback.Run(ProfileNameColorRuntime.ApplyPerLetter, "Name Colors Applied", () => ProfileNameColorRuntime.LocalModeDescription, "Name Colors Not Applied");
}

public class ResetUsernameColor : ButtonFeature
{
    public ResetUsernameColor()
    {
        Name = "Reset Name Color";
        Description = "Remove your published name color and return to the game default.";
        ButtonLabel = "Reset";
    }

    public override void Execute() =>
        NameColorFeedback.Run(ProfileNameColorRuntime.ResetToGameDefault, "Name Color Reset", () => ProfileNameColorRuntime.LocalModeDescription, "Name Color Not Reset");
}

/// <summary>
/// Runs a name-color change and toasts its outcome: the message on success, the error on failure.
/// </summary>
internal static class NameColorFeedback
{
    /// <summary>
    /// doneMessage is evaluated only after change returns, so it describes the new state; an
    /// exception from change or doneMessage skips the success toast and shows the innermost
    /// exception's message instead.
    /// </summary>
    public static void Run(Action change, string doneTitle, Func<string> doneMessage, string failedTitle)
    {
        try
        {
            change();
            NotificationSystem.Push(doneTitle, doneMessage(), NotificationKind.Success);
        }
        catch (Exception exception)
        {
            NotificationSystem.Push(failedTitle, exception.GetBaseException().Message, NotificationKind.Warning);
        }
    }
}
