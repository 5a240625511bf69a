/*
 * Holds a single shared toggle with two modes. Its enabled state and selected mode are read from
 * PlayerPrefs at construction and written back on every change.
 */
using System;
using System.Collections.Generic;
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.Features.Player
{
    public class AccurateCarryWeight : VectorBoolFeature, IMenuRowProvider
    {
        public static readonly AccurateCarryWeight Instance = new AccurateCarryWeight();

        private const string EnabledPrefKey = "TelvaRen_carry_weight_enabled";
        private const string ModePrefKey = "TelvaRen_carry_weight_mode";
        /// <summary>
        /// Stays false while the constructor applies saved values, so any Persist call triggered
        /// during loading does nothing; it is set last.
        /// </summary>
        private readonly bool _loaded;

        private AccurateCarryWeight()
        {
            Name = "Accurate Carry Weight";
            Description = "Carrying a player adds their real load to your weight instead of the flat vanilla amount: the passenger, their item slots, and held items - optionally including backpack contents.";
            ConfigureOptions(new[] { "Items + Backpack", "Items Only" });
            // A stored mode outside 0..1, such as 5, is clamped to 1 ("Items Only").
            Value = Mathf.Clamp(PlayerPrefs.GetInt(ModePrefKey, 0), 0, 1);
            SetEnabledSilently(PlayerPrefs.GetInt(EnabledPrefKey, 0) == 1);
            _loaded = true;
        }

        /// <summary>
        /// Index 0 is "Items + Backpack"; index 1 leaves backpack contents out.
        /// </summary>
        public bool IncludeBackpackContents => SelectedIndex == 0;

        public IEnumerable<object> GetRows(string category)
        {
            return Array.Empty<object>();
        }

        protected override void OnEnable()
        {
            Persist();
        }

        protected override void OnDisable()
        {
            Persist();
        }

        protected override void OnValueChanged(float newValue)
        {
            Persist();
        }

        private void Persist()
        {
            if (!_loaded)
                return;

            // Prefs write failures are swallowed, and the in-memory settings stay as set.
            try
            {
                PlayerPrefs.SetInt(EnabledPrefKey, Enabled ? 1 : 0);
                PlayerPrefs.SetInt(ModePrefKey, SelectedIndex);
                PlayerPrefs.Save();
            }
            catch
            {
            }
        }
    }
}
