/*
 * Builds and caches two textures for a color picker: a one-pixel-wide hue strip and a square
 * saturation/value field for one hue. Prepare creates each texture on first use and fills the
 * strip once. It redraws the square only when the requested hue differs from the last drawn hue by
 * more than 0.001. Dispose destroys both textures and resets the cached hue, so the next Prepare
 * rebuilds everything.
 */
using UnityEngine;

namespace TelvaRen.UI
{
    internal sealed class ColorPickerTextures : System.IDisposable
    {
        internal Texture2D Hue { get; private set; }
        internal Texture2D SaturationValue { get; private set; }

        private int _size;
        private float _hue;
        private Color[] _pixels;

        public ColorPickerTextures(int size)
        {
            _size = size;
            // -1 lies outside the 0..1 hue range, so the first Prepare with any hue in that range
            // draws the square.
            _hue = -1f;
        }

        public void Dispose()
        {
            if (Hue != null) Object.Destroy(Hue);
            if (SaturationValue != null) Object.Destroy(SaturationValue);
            Hue = null;
            SaturationValue = null;
            _pixels = null;
            _hue = -1f;
        }

        internal void Prepare(float hue)
        {
            if (Hue == null)
            {
                Hue = Create(1, _size);
                var pix = new Color[_size];
                for (var y = 0; y < _size; y++)
                    pix[y] = Color.HSVToRGB(1f - y / (_size - 1f), 1f, 1f);
                Hue.SetPixels(pix);
                Hue.Apply(false, false);
            }

            if (SaturationValue == null)
            {
                SaturationValue = Create(_size, _size);
                _pixels = new Color[_size * _size];
                // The new pixel buffer holds nothing drawn yet, so the cached hue is reset to
                // force the redraw below.
                _hue = -1f;
            }

            if (Mathf.Abs(_hue - hue) <= 0.001f) return;
            for (var v = 0; v < _size; v++)
            {
                // Value rises with the row and saturation with the column, stored at v * size + s
                // to match the left-to-right, bottom-to-top layout of SetPixels.
                var value = v / (_size - 1f);
                for (var s = 0; s < _size; s++)
                    _pixels[v * _size + s] = Color.HSVToRGB(hue, s / (_size - 1f), value);
            }
            SaturationValue.SetPixels(_pixels);
            SaturationValue.Apply(false, false);
            _hue = hue;
        }

        private static Texture2D Create(int width, int height)
        {
            return new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
        }
    }
}
