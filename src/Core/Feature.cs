using System.Globalization;
using UnityEngine;

namespace TelvaRen.Core
{
    /// <summary>
    /// One menu row. Enabled fires OnEnable/OnDisable on a real change and marks the config dirty;
    /// SetEnabledSilently only mirrors a stored state.
    /// </summary>
    public abstract class Feature
    {
        private bool _enabled;
        private bool _defaultEnabled;
        private object? _defaultValue;

        public string Name { get; protected set; } = string.Empty;
        public string Description { get; protected set; } = string.Empty;
        /// <summary>
        /// The category path the row lives in: the page name, then "/child" per submenu.
        /// </summary>
        public string Category { get; internal set; } = string.Empty;
        public virtual string? KeybindId => null;
        public string KeybindDisplayName => Name;
        /// <summary>
        /// Ticked by the manager even while disabled.
        /// </summary>
        public virtual bool TickWhenDisabled => false;

        public bool Enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                    return;
                _enabled = value;
                if (value)
                    OnEnable();
                else
                    OnDisable();
                ConfigService.MarkDirty();
            }
        }

        protected void SetEnabledSilently(bool enabled) => _enabled = enabled;

        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        public virtual void OnTick() { }
        public virtual void OnFixedTick() { }
        public virtual void OnRender() { }

        /// <summary>
        /// Taken once, when the page that owns the row is built.
        /// </summary>
        internal void CaptureDefaults()
        {
            _defaultEnabled = Enabled;
            _defaultValue = this switch
            {
                NumberFeature number => number.Value,
                ColorFeature color => color.Value,
                TextFeature text => text.Value,
                _ => null
            };
        }

        public void ResetToCapturedDefaults()
        {
            switch (this)
            {
                case NumberFeature number when _defaultValue is float value:
                    number.SetValue(value);
                    break;
                case ColorFeature color when _defaultValue is Color value:
                    color.SetColor(value);
                    break;
                case TextFeature text when _defaultValue is string value:
                    text.SetText(value);
                    break;
            }

            Enabled = _defaultEnabled;
        }
    }

    public abstract class ButtonFeature : Feature
    {
        public string ButtonLabel { get; protected set; } = string.Empty;
        public string ButtonLabelUpper => (ButtonLabel ?? string.Empty).ToUpperInvariant();

        public abstract void Execute();
    }

    /// <summary>
    /// Values are clamped to Min..Max; OnValueChanged runs only when the value changes.
    /// </summary>
    public class NumberFeature : Feature
    {
        public float Value { get; protected set; }
        public float Min { get; protected set; }
        public float Max { get; protected set; } = 1f;
        public float Step { get; protected set; } = 1f;
        public int Decimals { get; protected set; }
        public string Unit { get; protected set; } = string.Empty;
        public virtual bool AllowTextInput => true;

        public virtual string GetDisplayValue() =>
            Value.ToString("F" + Mathf.Max(0, Decimals), CultureInfo.InvariantCulture) + Unit;

        public void SetValue(float value)
        {
            value = Mathf.Clamp(value, Min, Max);
            if (value == Value)
                return;
            Value = value;
            OnValueChanged(value);
            ConfigService.MarkDirty();
        }

        /// <summary>
        /// One Step up (+1) or down (-1), rounded to Decimals so repeated steps do not drift.
        /// </summary>
        public void Adjust(int direction)
        {
            SetValue((float)System.Math.Round(Value + direction * Step, Mathf.Clamp(Decimals, 0, 6)));
        }

        protected virtual void OnValueChanged(float newValue) { }
    }

    /// <summary>
    /// A number row that is also toggled through Enabled.
    /// </summary>
    public class NumberBoolFeature : NumberFeature
    {
    }

    /// <summary>
    /// A number row whose value picks an option with Left/Right.
    /// </summary>
    public class VectorFeature : NumberFeature
    {
    }

    /// <summary>
    /// A toggled option selector: Value is the index of the selected option.
    /// </summary>
    public class VectorBoolFeature : NumberBoolFeature
    {
        private string[] _options = System.Array.Empty<string>();

        public int SelectedIndex => Mathf.Clamp(Mathf.RoundToInt(Value), 0, Mathf.Max(0, _options.Length - 1));
        public override bool AllowTextInput => false;

        protected void ConfigureOptions(params string[] options)
        {
            _options = options ?? System.Array.Empty<string>();
            Min = 0f;
            Max = Mathf.Max(0, _options.Length - 1);
            Step = 1f;
            Decimals = 0;
        }

        public override string GetDisplayValue() =>
            _options.Length == 0 ? string.Empty : _options[SelectedIndex];
    }

    /// <summary>
    /// Text is cut to MaxLength when MaxLength is above 0.
    /// </summary>
    public class TextFeature : Feature
    {
        public string Value { get; protected set; } = string.Empty;
        public int MaxLength { get; protected set; } = 64;
        public string EmptyDisplayText { get; protected set; } = string.Empty;
        public virtual bool RefreshRowsWhileEditing => false;

        public virtual string GetDisplayValue() =>
            string.IsNullOrEmpty(Value) ? EmptyDisplayText : Value;

        public void SetText(string value)
        {
            value ??= string.Empty;
            if (MaxLength > 0 && value.Length > MaxLength)
                value = value.Substring(0, MaxLength);
            if (string.Equals(value, Value, System.StringComparison.Ordinal))
                return;
            Value = value;
            OnTextChanged(value);
            ConfigService.MarkDirty();
        }

        protected virtual void OnTextChanged(string newValue) { }
    }

    /// <summary>
    /// Setting the colour it already holds counts as a reapply, not a change.
    /// </summary>
    public class ColorFeature : Feature
    {
        public Color Value { get; protected set; } = Color.white;
        public virtual int PresetCount => 0;

        public virtual string GetDisplayValue() => "#" + ColorUtility.ToHtmlStringRGB(Value);
        public virtual string GetPresetName(int index) => string.Empty;
        public virtual Color GetPresetColor(int index) => Color.white;

        public virtual void ApplyPreset(int index)
        {
            if (index >= 0 && index < PresetCount)
                SetColor(GetPresetColor(index));
        }

        public void SetColor(Color color)
        {
            if (color == Value)
            {
                OnColorReapplied(color);
                return;
            }

            Value = color;
            OnColorChanged(color);
            ConfigService.MarkDirty();
        }

        protected virtual void OnColorChanged(Color newColor) { }
        protected virtual void OnColorReapplied(Color color) { }
    }

    /// <summary>
    /// Rows whose state lives only for the session; they are never saved.
    /// </summary>
    public interface ITransientFeature
    {
    }
}
