/*
 * Tints one material's color-like properties toward a single color and can undo it. The
 * constructor records the starting value of every Color-typed property whose name contains "Color"
 * or "Tint", taken from a renderer's property block for one slot when given, else from the
 * material. Set writes scaled tints through that property block, or directly onto the material
 * when no renderer was given, and restores the recorded state when turned off.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelvaRen.Runtime.Visuals;

internal sealed class LocalMaterialTint
{
    private static readonly int VertexGhost = Shader.PropertyToID("_VertexGhost");
    private readonly bool _hasVertexGhost;
    private readonly Material? _material;
    private readonly int _materialIndex;
    /// <summary>
    /// Snapshot of the slot's block at construction, reapplied unchanged on deactivation.
    /// </summary>
    private readonly MaterialPropertyBlock? _originalProperties;
    private readonly float _originalVertexGhost;
    private readonly MaterialPropertyBlock? _properties;
    private readonly Renderer? _renderer;
    private readonly List<(int ID, Color Color)> _tints = [];
    private bool _applied;
    private Color _lastColor;

    public LocalMaterialTint(
        Material? material,
        Renderer? renderer = null,
        int materialIndex = 0,
        bool vertexGhost = false)
    {
        _material = material;
        _renderer = renderer;
        _materialIndex = materialIndex;
        if (!material || !material.shader)
        {
            return;
        }

        if (renderer)
        {
            _originalProperties = new MaterialPropertyBlock();
            _properties = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(_originalProperties, materialIndex);
            renderer.GetPropertyBlock(_properties, materialIndex);
            // When the per-slot block is empty, the renderer-wide block is read as the source of
            // current values instead.
            if (_properties.isEmpty)
            {
                renderer.GetPropertyBlock(_properties);
            }
        }

        _hasVertexGhost = vertexGhost && material.HasProperty(VertexGhost);
        if (_hasVertexGhost)
        {
            // The starting value comes from the property block when it overrides the float,
            // otherwise from the material.
            _originalVertexGhost = _properties is not null && _properties.HasFloat(VertexGhost)
                ? _properties.GetFloat(VertexGhost)
                : material.GetFloat(VertexGhost);
        }

        Shader shader = material.shader;
        for (int index = 0; index < shader.GetPropertyCount(); index++)
        {
            if (shader.GetPropertyType(index) != UnityEngine.Rendering.ShaderPropertyType.Color)
            {
                continue;
            }

            string name = shader.GetPropertyName(index);
            // Matching ignores case, so _BaseColor and _TintColor qualify while a Color-typed
            // _Specular is skipped.
            if (name.IndexOf("Color", StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf("Tint", StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }

            int id = Shader.PropertyToID(name);
            _tints.Add((
                id,
                _properties is not null && _properties.HasColor(id)
                    ? _properties.GetColor(id)
                    : material.GetColor(id)));
        }
    }

    public bool Matches(Material? material)
    {
        return _material == material;
    }

    public void Set(bool active, Color color)
    {
        // Nothing to change: turning off when not applied, or reapplying the color already set.
        if (!_material || (!active && !_applied) ||
            (active && _applied && color == _lastColor))
        {
            return;
        }

        if (_properties is not null)
        {
            if (!_renderer)
            {
                return;
            }

            // With a renderer, deactivation reapplies the saved block, or clears the slot's block
            // with null when none existed, instead of writing colors back.
            if (!active)
            {
                _renderer.SetPropertyBlock(
                    _originalProperties!.isEmpty ? null : _originalProperties,
                    _materialIndex);
                _applied = false;
                return;
            }

            // Re-reads the current block so per-renderer values set since construction are kept
            // when the tint is written.
            _renderer.GetPropertyBlock(_properties, _materialIndex);
            if (_properties.isEmpty)
            {
                _renderer.GetPropertyBlock(_properties);
            }
        }

        if (_hasVertexGhost)
        {
            if (_properties is not null)
            {
                // On this path ghosting is only ever set to 0; restoring relies on reapplying the
                // saved block.
                _properties.SetFloat(VertexGhost, 0f);
            }
            else
            {
                _material.SetFloat(VertexGhost, active ? 0f : _originalVertexGhost);
            }
        }

        foreach ((int ID, Color Color) tint in _tints)
        {
            Color tintColor = tint.Color;
            // When inactive, each recorded color passes through unchanged, which is how the
            // material path restores itself.
            if (active)
            {
                // The tint keeps the original's brightness: the brightest channel over 0.35,
                // clamped to 1, or used as is above 1. Example: original (0.2, 0.1, 0.1) gives 0.2
                // / 0.35 ≈ 0.57, so red (1, 0, 0) becomes (0.57, 0, 0); an original channel of 3
                // triples the tint. Alpha stays the original's.
                float intensity = Mathf.Max(tintColor.r, Mathf.Max(tintColor.g, tintColor.b));
                float scale = intensity > 1f
                    ? intensity
                    : Mathf.Clamp01(intensity / 0.35f);
                tintColor = color * scale;
                tintColor.a = tint.Color.a;
            }

            if (_properties is not null)
            {
                _properties.SetColor(tint.ID, tintColor);
            }
            else
            {
                _material.SetColor(tint.ID, tintColor);
            }
        }

        if (_properties is not null)
        {
            _renderer!.SetPropertyBlock(_properties, _materialIndex);
        }

        _applied = active;
        _lastColor = color;
    }
}
