using System.Collections.Generic;
using UnityEngine;

namespace TelvaRen.Patches.Misc;

/// <summary>
/// Lays the pause-menu roster out on the AudioLevels object: every active row is compacted by its
/// PauseMenuPlayerRowScale at the scale PauseMenuPlayerListGeometry fits to the parent, stacked from
/// the top with the geometry's padding and gap. Above MaxVisiblePlayers the rows scroll by the mouse
/// wheel. RequestRefresh has the runtime refresh the roster on the next frame; Restore undoes the rows.
/// </summary>
internal sealed class PauseMenuPlayerListState : MonoBehaviour
{
    private readonly List<AudioLevelSlider> _rows = new();
    private RectTransform _root;
    private bool _refresh;
    private float _scroll;

    public void Apply(RectTransform root, List<AudioLevelSlider> sliders)
    {
        _root = root;
        _rows.Clear();
        if (sliders != null)
            _rows.AddRange(sliders);
        _refresh = false;
        Layout();
    }

    public void RequestRefresh() => _refresh = true;

    public void Restore()
    {
        foreach (var row in _rows)
            if (row)
            {
                row.GetComponent<PauseMenuPlayerRowScale>()?.Restore();
                var binding = row.GetComponent<PauseMenuPlayerRowBinding>();
                if (binding && binding.LayoutOwner == this) binding.LayoutOwner = null;
            }
        _rows.Clear();
        _root = null;
        _refresh = false;
        _scroll = 0f;
    }

    private void LateUpdate()
    {
        if (_rows.Count > PauseMenuPlayerListGeometry.MaxVisiblePlayers && _root)
        {
            var wheel = Input.mouseScrollDelta.y;
            if (wheel != 0f) { _scroll -= wheel * PauseMenuPlayerListGeometry.RowHeight; Layout(); }
        }
        if (!_refresh) return;
        _refresh = false;
        // The runtime binds the rows, orders them and calls Apply with the active ones.
        if (PauseMenuPlayerListRuntime.IsEnabled) PauseMenuPlayerListRuntime.Refresh(GetComponent<AudioLevels>());
    }

    private void Layout()
    {
        if (!_root) return;
        _rows.RemoveAll(row => !row);
        var rect = _root.rect;
        float scale = Mathf.Max(.01f, PauseMenuPlayerListGeometry.FitScale(rect.width, rect.height, _rows.Count));
        float content = PauseMenuPlayerListGeometry.ContentHeight(_rows.Count) * scale;
        _scroll = Mathf.Clamp(_scroll, 0f, Mathf.Max(0f, content - rect.height));
        float step = (PauseMenuPlayerListGeometry.RowHeight + PauseMenuPlayerListGeometry.RowGap) * scale;
        for (int i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            var rowScale = row.GetComponent<PauseMenuPlayerRowScale>() ?? row.gameObject.AddComponent<PauseMenuPlayerRowScale>();
            rowScale.Apply(row, scale, PauseMenuPlayerListGeometry.Padding * scale + i * step - _scroll);
            var binding = row.GetComponent<PauseMenuPlayerRowBinding>();
            if (binding) binding.LayoutOwner = this;
        }
    }
}
