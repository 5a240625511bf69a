/*
 * Overrides the field of view of every active camera with a slider value and can put each camera's
 * own starting value back. Enabling, each tick and every slider change run through
 * ApplyToAllCameras. The first time that loop sees a camera, it records the camera's FOV, and then
 * it applies either that recorded default or the clamped slider value. Disabling runs the same
 * loop but only restores the recorded defaults. The applied value is mirrored into FovRuntime, and
 * ZoomiesRuntime is reset whenever the value or the enabled state changes.
 */
using System.Collections.Generic;
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.Features.Visuals;

public class Fov : NumberBoolFeature
{
    /// <summary>
    /// Set when the first camera's FOV is recorded; that first value becomes the slider minimum
    /// and, if untouched, its starting value.
    /// </summary>
    private bool _capturedDefault;
    /// <summary>
    /// Stays false until the slider is first changed; until then ApplyFov leaves each camera at its
    /// recorded default.
    /// </summary>
    private bool _hasExplicitValue;
    /// <summary>
    /// Keyed by Unity instance ID and never cleared, so a camera keeps the FOV it had when first
    /// seen.
    /// </summary>
    private readonly Dictionary<int, float> _defaultFovs = new();

    /// <summary>
    /// Reused between calls; EnsureCameraBuffer grows it by doubling from 8.
    /// </summary>
    private Camera[] _cameraBuffer = new Camera[8];

    private float _defaultFov = 60f;

    private const float MaxFov = 130f;

    public Fov()
    {
        Name = "FOV";
        Description = "Toggle custom camera field of view and adjust it from the game's default up to 130 degrees.";
        Min = _defaultFov;
        Max = MaxFov;
        Value = _defaultFov;
        Step = 1;
        Decimals = 0;
        Unit = " deg";
    }

    protected override void OnEnable()
    {
        FovRuntime.Enabled = true;
        FovRuntime.Value = Mathf.Clamp(Value, Min, Max);
        ZoomiesRuntime.Reset();
        ApplyToAllCameras(true);
    }

    protected override void OnDisable()
    {
        FovRuntime.Enabled = false;
        ZoomiesRuntime.Reset();
        ApplyToAllCameras(false);
    }

    public override void OnTick()
    {
        ApplyToAllCameras(true);
    }

    protected override void OnValueChanged(float newValue)
    {
        _hasExplicitValue = true;
        FovRuntime.Value = Mathf.Clamp(newValue, Min, Max);
        ZoomiesRuntime.Reset();

        if (Enabled) ApplyToAllCameras(true);
    }

    private void CaptureDefaultIfNeeded(Camera cam)
    {
        var id = cam.GetInstanceID();
        if (_defaultFovs.ContainsKey(id)) return;

        // Clamped to 1–130 so a recorded default always fits inside the slider range.
        var defaultFov = Mathf.Clamp(cam.fieldOfView, 1f, MaxFov);
        _defaultFovs[id] = defaultFov;

        if (!_capturedDefault)
        {
            _capturedDefault = true;
            _defaultFov = defaultFov;
            Min = defaultFov;

            // Start the slider at the game's real camera FOV.
            if (!_hasExplicitValue) Value = defaultFov;
        }
        else
        {
            // Later cameras can only lower the minimum: defaults of 70 then 60 leave Min at 60.
            Min = Mathf.Min(Min, defaultFov);
        }
    }

    private void ApplyFov(Camera cam)
    {
        if (!_hasExplicitValue && _defaultFovs.TryGetValue(cam.GetInstanceID(), out var defaultFov))
        {
            cam.fieldOfView = defaultFov;
            return;
        }

        // Min may have dropped below the stored Value, so the value is clamped again at apply
        // time.
        cam.fieldOfView = Mathf.Clamp(Value, Min, Max);
        FovRuntime.Value = cam.fieldOfView;
    }

    private void RestoreFov(Camera cam)
    {
        if (_defaultFovs.TryGetValue(cam.GetInstanceID(), out var defaultFov))
            cam.fieldOfView = defaultFov;
    }

    private void ApplyToAllCameras(bool applyConfigured)
    {
        var count = Camera.allCamerasCount;
        if (count <= 0) return;
        EnsureCameraBuffer(count);

        // The fill count from GetAllCameras bounds the loop, not the earlier count.
        count = Camera.GetAllCameras(_cameraBuffer);
        for (var i = 0; i < count; i++)
        {
            var cam = _cameraBuffer[i];
            if (!cam || !cam.isActiveAndEnabled) continue;

            if (applyConfigured)
            {
                CaptureDefaultIfNeeded(cam);
                ApplyFov(cam);
            }
            else
            {
                RestoreFov(cam);
            }
        }
    }

    private void EnsureCameraBuffer(int count)
    {
        if (_cameraBuffer.Length >= count) return;
        var size = _cameraBuffer.Length;
        while (size < count) size *= 2;
        _cameraBuffer = new Camera[size];
    }
}
