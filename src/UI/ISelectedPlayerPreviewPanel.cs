using System;
using UnityEngine;

namespace TelvaRen.UI;

/// <summary>
/// The live preview of the player selected in the menu. MenuUI ticks it every frame, and the side
/// panel draws its texture.
/// </summary>
public interface ISelectedPlayerPreviewPanel : IDisposable
{
    bool HasPreview { get; }
    Texture GetTexture();
    void Tick();
    void SetVisible(bool visible);
}
