/*
 * A draggable, resizable overlay window that shows the PiP texture under a title bar with a close
 * button. Its rectangle is kept in a static field in screen pixels with a top-left origin, so
 * position and size carry over when the window is rebuilt. The drag handlers edit that rectangle,
 * and RefreshLayout clamps it and maps it onto the canvas. SpectatePipRuntime reads PreviewSize,
 * IsDragging and FieldOfView each tick and passes the texture and player name through SetPreview.
 */
using TelvaRen.Features.Visuals;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TelvaRen.Features.Player
{

    internal sealed class SpectatePipWindow : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        /// <summary>
        /// Title bar height in pixels, used by the layout, the drag hit test and PreviewSize.
        /// </summary>
        private const float Header = 28f;
        /// <summary>
        /// The most recently enabled instance, which OwnsPointer reads.
        /// </summary>
        private static SpectatePipWindow _active;
        private static Rect _saved = new Rect(20, 28, 400, 253);
        private Rect _dragStart;
        private string _lastName;
        private int _pointerId;
        private Vector2 _pointerStart;
        private RawImage _preview;
        private bool _resize;
        private TextMeshProUGUI _title;
        private RectTransform _window;

        public bool IsDragging { get; private set; }
        public float FieldOfView { get; private set; } = 70f;
        /// <summary>
        /// The window size minus the title bar, with the height kept at least 1; the default
        /// 400×253 gives 400×225.
        /// </summary>
        public Vector2 PreviewSize => new(_saved.width, Mathf.Max(1f, _saved.height - Header));

        /// <summary>
        /// Mouse y is flipped to match the top-left origin used by _saved, and a locked or hidden
        /// cursor never counts as over the window.
        /// </summary>
        internal static bool OwnsPointer => _active && _active.isActiveAndEnabled && Cursor.visible && Cursor.lockState != CursorLockMode.Locked
            && (_active.IsDragging || _saved.Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y)));

        private void OnEnable() => _active = this;

        private void OnDisable()
        {
            IsDragging = false;
            if (_active == this)
                _active = null;
        }

        private void OnApplicationFocus(bool focused)
        {
            if (!focused)
                IsDragging = false;
        }

        public void OnBeginDrag(PointerEventData e)
        {
            // Only the left button can start a drag.
            if (e.button != 0)
                return;
            var p = new Vector2(e.pressPosition.x, Screen.height - e.pressPosition.y);
            // A press within 24 pixels of the bottom-right corner starts a resize. Otherwise only
            // presses on the title bar move the window, and other presses are not consumed.
            _resize = p.x >= _saved.xMax - 24 && p.y >= _saved.yMax - 24;
            if (!_resize && p.y > _saved.y + Header)
                return;
            IsDragging = true;
            _pointerId = e.pointerId;
            _pointerStart = p;
            _dragStart = _saved;
            e.Use();
        }

        public void OnDrag(PointerEventData e)
        {
            if (!IsDragging || e.pointerId != _pointerId)
                return;
            var now = new Vector2(e.position.x, Screen.height - e.position.y);
            var delta = now - _pointerStart;
            // Each event rebuilds the rectangle from its drag-start copy plus the total pointer
            // offset, so per-event rounding does not build up.
            _saved = _dragStart;
            if (_resize)
            {
                // A resize is capped at the screen edge; for example, at x 20 on a 1920-wide
                // screen the window can be at most 1900 wide.
                _saved.width = Mathf.Min(Screen.width - _saved.x, _saved.width + delta.x);
                _saved.height = Mathf.Min(Screen.height - _saved.y, _saved.height + delta.y);
            }
            else
                _saved.position += delta;
            RefreshLayout();
            e.Use();
        }

        public void OnEndDrag(PointerEventData e)
        {
            // A pointer other than the one that started the drag does not end it.
            if (e.pointerId == _pointerId)
                IsDragging = false;
        }

        public void OnScroll(PointerEventData e)
        {
            // Each +1 of scroll lowers the field of view by 3 degrees within 30 to 110, so 70
            // becomes 67.
            FieldOfView = Mathf.Clamp(FieldOfView - e.scrollDelta.y * 3f, 30f, 110f);
            e.Use();
        }

        public void Initialize()
        {
            _active = this;
            _window = Image((RectTransform)transform, "Window", new Color(.04f, .045f, .06f, .96f)).rectTransform;
            _window.anchorMin = _window.anchorMax = _window.pivot = new Vector2(0, 1);
            RectTransform title = Image(_window, "Title", new Color(.10f, .12f, .16f, 1f)).rectTransform;
            title.anchorMin = new Vector2(0, 1);
            title.anchorMax = Vector2.one;
            title.pivot = new Vector2(.5f, 1);
            title.sizeDelta = new Vector2(0, Header);
            _title = NativeOverlayCanvas.Text(title, "Target", 14f);
            _title.text = "Spectate PiP";
            NativeOverlayCanvas.Stretch(_title.rectTransform);
            _title.rectTransform.offsetMin = new Vector2(8, 0);
            _title.rectTransform.offsetMax = new Vector2(-32, 0);
            _title.alignment = TextAlignmentOptions.Left;
            RectTransform closeRect = Image(title, "Close", Color.clear).rectTransform;
            closeRect.anchorMin = closeRect.anchorMax = new Vector2(1, 1);
            closeRect.pivot = new Vector2(1, 1);
            closeRect.sizeDelta = new Vector2(Header, Header);
            // Turns the whole spectate feature off, not just this window.
            closeRect.gameObject.AddComponent<Button>().onClick.AddListener(delegate { PlayerSpectate.Instance.Enabled = false; });
            TextMeshProUGUI cross = NativeOverlayCanvas.Text(closeRect, "Close label", 18f);
            NativeOverlayCanvas.Stretch(cross.rectTransform);
            cross.text = "×";
            cross.alignment = TextAlignmentOptions.Center;
            var pov = new GameObject("Player POV", typeof(RectTransform), typeof(RawImage))
            {
                layer = _window.gameObject.layer
            };
            pov.transform.SetParent(_window, false);
            _preview = pov.GetComponent<RawImage>();
            NativeOverlayCanvas.Stretch(_preview.rectTransform);
            // The preview fills the window apart from a one-pixel border and the title bar.
            _preview.rectTransform.offsetMax = new Vector2(-1, -Header);
            _preview.rectTransform.offsetMin = Vector2.one;
            TextMeshProUGUI grip = NativeOverlayCanvas.Text(_window, "Resize", 18f);
            grip.rectTransform.anchorMin = grip.rectTransform.anchorMax = new Vector2(1, 0);
            grip.rectTransform.pivot = new Vector2(1, 0);
            grip.rectTransform.sizeDelta = new Vector2(22, 22);
            grip.text = "◢";
            grip.alignment = TextAlignmentOptions.BottomRight;
            RefreshLayout();
        }

        public void RefreshLayout()
        {
            // Ends a drag whose end event never arrived, such as after the button was released,
            // focus was lost or the cursor was hidden.
            if (IsDragging && (!Input.GetMouseButton(0) || !Application.isFocused || !Cursor.visible))
                IsDragging = false;
            float x = _saved.x, y = _saved.y, width = _saved.width, height = _saved.height;
            SpectatePipGeometry.Clamp(ref x, ref y, ref width, ref height, Screen.width, Screen.height);
            _saved = new Rect(x, y, width, height);
            var canvas = (RectTransform)transform;
            NativeOverlayCanvas.PixelMapping(canvas, out var origin, out var scale);
            // Converts the top-left pixel position into canvas units, negating y because canvas y
            // grows upward.
            _window.anchoredPosition = origin - new Vector2(canvas.rect.xMin, canvas.rect.yMax) + new Vector2(_saved.x * scale.x, -_saved.y * scale.y);
            // The size stays in pixels, and localScale maps it to canvas units.
            _window.sizeDelta = _saved.size;
            _window.localScale = new Vector3(scale.x, scale.y, 1);
        }

        public void SetPreview(Texture texture, string playerName, bool black)
        {
            _preview.texture = black ? Texture2D.blackTexture : texture;
            // The title is rewritten only when the name changes, and both null and empty names
            // show the plain title.
            if (_lastName == playerName)
                return;
            _lastName = playerName;
            _title.text = string.IsNullOrEmpty(playerName)? "Spectate PiP" : "Spectate | " + playerName;
        }

        private static Image Image(RectTransform parent, string name, Color color)
        {
            // Each child takes its parent's layer so it renders with the overlay canvas.
            var go = new GameObject(name, typeof(RectTransform), typeof(Image))
            {
                layer = parent.gameObject.layer
            };
            go.transform.SetParent(parent, false);
            var image = go.GetComponent<Image>();
            image.color = color;
            return image;
        }
    }
}
