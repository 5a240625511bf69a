namespace TelvaRen.Runtime.Network;

/// <summary>
/// The local name colour that ProfileNameColorRuntime last published: none (the game default), one
/// colour for the whole name, or one colour per letter.
/// </summary>
public enum ProfileNameColorMode
{
    None,
    Uniform,
    PerLetter,
}
