/*
 * Shrinks the pause-menu player rows and repositions two HUD texts, and also adjusts game input,
 * the cursor and one network call. PauseMenuPlayerRowScale records a row's rects, layout
 * components, text settings and local-only images on its first Apply. It then places each child in
 * row-local coordinates taken from a PauseMenuPlayerRowGeometry, and Restore, which also runs on
 * destroy, writes those records back. PauseMenuSteamProfileClick makes the avatar clickable so a
 * click opens the player's Steam profile. Harmony patches pin the ascent and version labels to the
 * top-right, turn buffered RemoveSkeletonRPC calls into non-buffered ones, and clear
 * CharacterInput fields or free the cursor while MenuInputCapture flags are set.
 */
using System.Collections.Generic;
using HarmonyLib;
using Peak.UI;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ExitGames.Client.Photon;
using TMPro;

namespace TelvaRen.Patches.Misc;
using Player = Photon.Realtime.Player;

/// <summary>
/// Works in two phases: Apply records original values on first use and then overrides the layout,
/// and Restore puts back everything that was recorded.
/// </summary>
internal sealed class PauseMenuPlayerRowScale : MonoBehaviour
{
    /// <summary>
    /// Holds each LayoutGroup or ContentSizeFitter found during Capture, with its original enabled
    /// flag, so Apply can switch them off and Restore can switch them back on.
    /// </summary>
    private readonly Dictionary<Behaviour, bool> _layouts = new();
    /// <summary>
    /// Holds images under the row's isLocalObject with their original enabled flags; Apply hides
    /// them all.
    /// </summary>
    private readonly Dictionary<Image, bool> _localBackgrounds = new();
    /// <summary>
    /// Holds one snapshot per RectTransform that SetRect has touched, keyed by the rect itself.
    /// </summary>
    private readonly Dictionary<RectTransform, PauseMenuRectSnapshot> _rects = new();
    private Image _avatar;
    private bool _avatarPreserveAspect;
    /// <summary>
    /// Makes Capture run only once, so a later Apply at a new scale or top reuses the first
    /// recorded values instead of recording already-modified ones.
    /// </summary>
    private bool _captured;
    private TextSnapshot _name;
    private TextSnapshot _percent;
    private RectTransform _rect;
    private AudioLevelSlider _row;
    /// <summary>
    /// Top and VisualHeight are set by Apply; VisualHeight is the on-screen height, for example
    /// RowHeight 40 at scale 0.8 gives 32.
    /// </summary>
    public float Top { get; private set; }

    public float VisualHeight { get; private set; }

    private void OnDestroy()
    {
        Restore();
    }

    /// <summary>
    /// Places this row top units below the parent's top edge at the given scale, then lays out the
    /// row's children inside it.
    /// </summary>
    public void Apply(AudioLevelSlider row, float scale, float top)
    {
        _rect = transform as RectTransform;
        if (!_rect || !row)
        {
            return;
        }

        // Must run before any change below, so that every snapshot holds the row's own values
        // rather than compacted ones.
        Capture(row);
        // Layout groups and fitters are disabled so they don't move the children that SetRect
        // places by hand.
        foreach (var layout in _layouts)
        {
            if (layout.Key)
            {
                layout.Key.enabled = false;
            }
        }

        // The width is in unscaled row units, so that after localScale the row fills its parent
        // exactly; for example, a parent 400 wide at scale 0.8 gives 500 units, drawn at 400.
        var contentWidth = ((RectTransform)_rect.parent).rect.width / scale;
        // With anchors at the parent's top-centre and the pivot at the row's top edge, an
        // anchoredPosition y of -top puts that edge top units below the parent's top.
        _rect.anchorMax = _rect.anchorMin = new Vector2(.5f, 1);
        _rect.pivot = new Vector2(.5f, 1);
        _rect.sizeDelta = new Vector2(contentWidth, PauseMenuPlayerListGeometry.RowHeight);
        _rect.localScale = new Vector3(scale, scale, 1);
        _rect.localRotation = Quaternion.identity;
        _rect.anchoredPosition = new Vector2(0, -top);
        Top = top;
        VisualHeight = PauseMenuPlayerListGeometry.RowHeight * scale;

        // Bounds use a top-left origin with y growing downward, which is the convention SetRect
        // converts from.
        var rowBounds = new Rect(0, 0, contentWidth, PauseMenuPlayerListGeometry.RowHeight);
        // The child boxes are computed from the row width and from whether the row's player is
        // local and is the master client.
        var geometry = new PauseMenuPlayerRowGeometry(contentWidth, row.player?.IsLocal == true,
            row.player?.IsMasterClient == true);

        if (_avatar)
        {
            // Each parent is stretched over the full row before its child is placed, because
            // SetRect fixes a child's position through its parent's current transform.
            SetRect(_avatar.transform.parent as RectTransform, rowBounds);
            // preserveYFlip keeps the avatar mirrored vertically if it already was.
            SetRect(_avatar.rectTransform, geometry.Avatar, true);
            _avatar.preserveAspect = true;
        }

        SetRect(row.m_PlayerUI?.background?.transform as RectTransform, rowBounds);
        // The "bkg" child is inset by 2 units on every side, for example 496 by 36 in a 500 by 40
        // row.
        SetRect(_rect.Find("bkg") as RectTransform,
            new Rect(2, 2, contentWidth - 4, rowBounds.height - 4));
        if (row.playerName)
        {
            SetRect(row.playerName.transform.parent as RectTransform, rowBounds);
            SetRect(row.playerName.rectTransform, geometry.Name);
            // SetText with size 18 lets the name auto-size between 16 and 18.
            SetText(row.playerName, 18, TextAlignmentOptions.MidlineLeft);
        }

        // A missing crown, slider or icon yields null, and SetRect ignores null.
        SetRect(row.crown ? row.crown.transform as RectTransform : null, geometry.Crown);
        SetRect(row.slider ? row.slider.transform as RectTransform : null, geometry.Slider);
        SetRect(row.icon ? row.icon.rectTransform : null, geometry.Icon);
        if (row.percent)
        {
            SetRect(row.percent.rectTransform, geometry.Percent);
            SetText(row.percent, 14,
                TextAlignmentOptions.MidlineRight);
        }

        var notLocalControl = row.isNotLocalObject ? row.isNotLocalObject.transform : null;
        if (notLocalControl)
        {
            // The children are found by exact name; if a name doesn't match, Find returns null and
            // that glyph is left where it is.
            SetRect(notLocalControl.Find("Decrease Volume Glyph") as RectTransform, geometry.Decrease);
            SetRect(notLocalControl.Find("Increase Voluime Glyph") as RectTransform, geometry.Increase);
        }

        // Uses the container's kick button if there is one, and otherwise searches the row's
        // children, including inactive ones.
        var kick = row.ParentContainer?.KickButton ?? row.GetComponentInChildren<KickButton>(true);
        if (kick)
        {
            // The button and its three children all share one box; each is mapped through its own
            // parent, so all of them end up centred on the same row point.
            SetRect(kick.transform as RectTransform,
                geometry.Kick);
            SetRect(kick.transform.Find("KickIcon") as RectTransform, geometry.Kick);
            SetRect(kick.transform.Find("KickBurst") as RectTransform, geometry.Kick);
            SetRect(kick.transform.Find("Glyph") as RectTransform, geometry.Kick);
        }

        // Local-only images are hidden each time Apply runs, after the layout is done.
        foreach (var background in _localBackgrounds)
        {
            if (background.Key)
            {
                background.Key.enabled = false;
            }
        }
    }

    /// <summary>
    /// Records originals on the first call only; later calls return immediately, even for a
    /// different row.
    /// </summary>
    private void Capture(AudioLevelSlider row)
    {
        if (_captured)
        {
            return;
        }

        _captured = true;
        _row = row;
        Remember(_rect);
        // A null snapshot means the text didn't exist, and Restore skips it.
        _name = row.playerName ? new TextSnapshot(row.playerName) : null;
        _percent = row.percent ? new TextSnapshot(row.percent) : null;
        _avatar = row.m_PlayerUI?.playerAvatar;
        if (_avatar)
        {
            _avatarPreserveAspect = _avatar.preserveAspect;
        }

        // Records layout components on the row itself and on every ancestor of the name text up
        // to, but not including, the row.
        RememberLayout(_rect);
        if (row.playerName)
        {
            for (var parent = row.playerName.transform; parent && parent != _rect; parent = parent.parent)
            {
                RememberLayout(parent);
            }
        }

        // With no local object there are no backgrounds to record, so none are hidden later.
        if (!row.isLocalObject)
        {
            return;
        }

        foreach (var image in row.isLocalObject.GetComponentsInChildren<Image>(true))
        {
            _localBackgrounds[image] = image.enabled;
        }
    }

    /// <summary>
    /// Records at most one LayoutGroup and one ContentSizeFitter per transform, together with their
    /// current enabled flags.
    /// </summary>
    private void RememberLayout(Transform target)
    {
        var group = target.GetComponent<LayoutGroup>();
        if (group)
        {
            _layouts[group] = group.enabled;
        }

        var fitter = target.GetComponent<ContentSizeFitter>();
        if (fitter)
        {
            _layouts[fitter] = fitter.enabled;
        }
    }

    /// <summary>
    /// The first snapshot of a rect is kept, so values written by SetRect never replace the
    /// originals.
    /// </summary>
    private void Remember(RectTransform target)
    {
        if (!_rects.ContainsKey(target))
        {
            _rects.Add(target, new PauseMenuRectSnapshot(target));
        }
    }

    /// <summary>
    /// Places target so that it covers bounds, which are given in the row's top-left, y-down units;
    /// null targets and the row itself are skipped.
    /// </summary>
    private void SetRect(RectTransform target, Rect bounds, bool preserveYFlip = false)
    {
        if (!target || target == _rect)
        {
            return;
        }

        Remember(target);
        var flipY = preserveYFlip && target.localScale.y < 0;
        // With zero anchors and a centred pivot, only localPosition and sizeDelta decide where the
        // target sits.
        target.anchorMax = target.anchorMin = Vector2.zero;
        target.pivot = new Vector2(.5f, .5f);
        target.sizeDelta = bounds.size;
        target.localScale = new Vector3(1, flipY ? -1 : 1, 1);
        target.localRotation = Quaternion.identity;
        // Converts the centre of bounds into a point in the row; for bounds (10,5,20,30) the
        // centre is (20,20), and with a row rect xMin of -250 and yMax of 0 the local point is
        // (-230,-20).
        var rowPoint = _rect.TransformPoint(new Vector3(
            _rect.rect.xMin + bounds.center.x,
            _rect.rect.yMax - bounds.center.y, 0));
        // Passing through world space lets this work at any nesting depth, since the point is
        // mapped into whatever parent the target has.
        target.localPosition = target.parent.InverseTransformPoint(rowPoint);
    }

    /// <summary>
    /// Sets single-line text that auto-sizes from fontSize-2 to fontSize, cuts overflow with an
    /// ellipsis, has no margin and doesn't block raycasts.
    /// </summary>
    private static void SetText(TMP_Text text, float fontSize, TextAlignmentOptions alignment)
    {
        text.enableAutoSizing = true;
        text.fontSize = fontSize;
        text.fontSizeMin = fontSize - 2;
        text.fontSizeMax = fontSize;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.alignment = alignment;
        text.margin = Vector4.zero;
        text.raycastTarget = false;
    }

    /// <summary>
    /// Writes back every recorded value whose object still exists; destroyed entries are skipped.
    /// </summary>
    public void Restore()
    {
        // Reads the avatar's current vertical flip before the rect snapshots overwrite its scale,
        // so that flip can be reapplied afterwards.
        var avatarFlipped = _avatar && _avatar.rectTransform.localScale.y < 0;
        foreach (var snapshot in _rects)
        {
            if (snapshot.Key)
            {
                snapshot.Value.Restore(snapshot.Key);
            }
        }

        foreach (var layout in _layouts)
        {
            if (layout.Key)
            {
                layout.Key.enabled = layout.Value;
            }
        }

        foreach (var background in _localBackgrounds)
        {
            if (background.Key)
            {
                background.Key.enabled = background.Value;
            }
        }

        // Text settings are put back only while the row object is still alive.
        if (_row)
        {
            _name?.Restore(_row.playerName);
            _percent?.Restore(_row.percent);
        }

        if (!_avatar)
        {
            return;
        }

        _avatar.preserveAspect = _avatarPreserveAspect;
        var scale = _avatar.rectTransform.localScale;
        // Keeps the restored magnitude and applies the flip read earlier; for example, a snapshot
        // y of 1 with the avatar currently flipped becomes -1.
        scale.y = Mathf.Abs(scale.y) * (avatarFlipped ? -1 : 1);
        _avatar.rectTransform.localScale = scale;
    }

    /// <summary>
    /// Holds the TMP settings that SetText changes, so Restore can undo them.
    /// </summary>
    private sealed class TextSnapshot
    {
        private readonly TextAlignmentOptions _alignment;
        private readonly bool _autoSize;
        private readonly bool _raycast;
        private readonly Vector4 _margin;
        private readonly TextOverflowModes _overflow;
        private readonly float _size;
        private readonly float _min;
        private readonly float _max;
        private readonly TextWrappingModes _wrapping;
        public TextSnapshot(TMP_Text text)
        {
            _alignment = text.alignment;
            _autoSize = text.enableAutoSizing;
            _raycast = text.raycastTarget;
            _margin = text.margin;
            _overflow = text.overflowMode;
            _size = text.fontSize;
            _min = text.fontSizeMin;
            _max = text.fontSizeMax;
            _wrapping = text.textWrappingMode;
        }

        /// <summary>
        /// Null texts are skipped; font sizes are written before auto-size is switched back.
        /// </summary>
        public void Restore(TMP_Text text)
        {
            if (!text)
            {
                return;
            }

            text.fontSize = _size;
            text.fontSizeMin = _min;
            text.fontSizeMax = _max;
            text.enableAutoSizing = _autoSize;
            text.raycastTarget = _raycast;
            text.textWrappingMode = _wrapping;
            text.overflowMode = _overflow;
            text.alignment = _alignment;
            text.margin = _margin;
        }
    }
}

/// <summary>
/// Records a RectTransform's anchors, pivot, size, position, rotation, scale, parent and sibling
/// index.
/// </summary>
internal sealed class PauseMenuRectSnapshot
{
    private readonly Vector2 _anchorMin, _anchorMax, _pivot, _size, _position;
    private readonly Transform _parent;
    private readonly Quaternion _rotation;
    private readonly Vector3 _scale;
    private readonly int _sibling;

    public PauseMenuRectSnapshot(RectTransform rect)
    {
        _anchorMin = rect.anchorMin;
        _anchorMax = rect.anchorMax;
        _pivot = rect.pivot;
        _size = rect.sizeDelta;
        _position = rect.anchoredPosition;
        _parent = rect.parent;
        _rotation = rect.localRotation;
        _scale = rect.localScale;
        _sibling = rect.GetSiblingIndex();
    }

    /// <summary>
    /// Re-parenting and sibling order are restored only when restoreParent is true and the recorded
    /// parent still exists; the parent is set with worldPositionStays false, and the local values
    /// are written afterwards.
    /// </summary>
    public void Restore(RectTransform rect, bool restoreParent = false)
    {
        if (restoreParent && _parent)
        {
            rect.SetParent(_parent, false);
            rect.SetSiblingIndex(_sibling);
        }

        rect.anchorMin = _anchorMin;
        rect.anchorMax = _anchorMax;
        rect.pivot = _pivot;
        rect.sizeDelta = _size;
        rect.anchoredPosition = _position;
        rect.localScale = _scale;
        rect.localRotation = _rotation;
    }
}

/// <summary>
/// Turns a left click on a row's avatar into opening that player's Steam profile, but only while
/// the player-list feature is enabled.
/// </summary>
internal sealed class PauseMenuSteamProfileClick : MonoBehaviour, IPointerClickHandler
{
    private bool _capturedRaycastTarget;
    private bool _originalRaycastTarget;
    private AudioLevelSlider _row;

    public void OnPointerClick(PointerEventData eventData)
    {
        if (!PauseMenuPlayerListRuntime.IsEnabled || eventData == null ||
            eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }

        var player = _row?.player;
        if (player == null)
        {
            return;
        }

        // Players whose platform property doesn't allow a Steam identity are ignored.
        if (!IsSteamPlayer(player))
        {
            return;
        }

        var steamId = TelvaRen.Features.Player.RecentPlayersStore.TryGetSteamId(player);
        // A Steam id of 0 is treated as not found, and nothing is opened.
        if (steamId != 0)
        {
            TelvaRen.Runtime.Player.SteamPlayerActions.OpenProfile(steamId);
        }
    }

    /// <summary>
    /// Records the avatar's raycastTarget on the first Bind only, so a later Bind doesn't record
    /// the forced true value.
    /// </summary>
    public void Bind(AudioLevelSlider row, Image avatar)
    {
        if (!_capturedRaycastTarget)
        {
            _originalRaycastTarget = avatar.raycastTarget;
            _capturedRaycastTarget = true;
        }

        // The avatar has to receive raycasts for OnPointerClick to fire.
        avatar.raycastTarget = true;
        _row = row;
    }

    /// <summary>
    /// Puts the recorded raycastTarget back on the Image of this GameObject and unbinds the row.
    /// </summary>
    public void Restore()
    {
        if (_capturedRaycastTarget && TryGetComponent(out Image avatar))
        {
            avatar.raycastTarget = _originalRaycastTarget;
        }

        _row = null;
    }

    /// <summary>
    /// Reads the platform custom property as a string; any exception during the lookup counts as a
    /// Steam player.
    /// </summary>
    private static bool IsSteamPlayer(Player player)
    {
        try
        {
            var platform = player.CustomProperties?[TelvaRen.Features.Player.PlayerPlatform.Key]?.ToString();
            return TelvaRen.Features.Player.PlayerPlatform.AllowsSteamIdentity(platform);
        }
        catch
        {
            return true;
        }
    }
}

/// <summary>
/// Moves a text's horizontal anchor and pivot to the right edge while leaving its vertical
/// placement alone.
/// </summary>
internal static class TopRightGameHudTextPositioner
{
    public static void Apply(TextMeshProUGUI text, float rightPadding)
    {
        if (!text)
        {
            return;
        }

        var rect = text.rectTransform;
        if (!rect)
        {
            return;
        }

        var anchorMin = rect.anchorMin;
        var anchorMax = rect.anchorMax;
        var pivot = rect.pivot;
        var position = rect.anchoredPosition;
        anchorMin.x = 1;
        anchorMax.x = 1;
        pivot.x = 1;
        // Abs makes any padding move the text inward; for example, 12 or -12 both give an x of
        // -12.
        position.x = -Mathf.Abs(rightPadding);
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.pivot = pivot;
        rect.anchoredPosition = position;
        text.alignment = TextAlignmentOptions.Right;
    }
}

[HarmonyPatch(typeof(AscentUI), "Start")]
internal static class AscentUiStartPositionPatch
{
    /// <summary>
    /// Repositions the ascent text with 12 units of right padding once AscentUI has started.
    /// </summary>
    private static void Postfix(AscentUI __instance)
    {
        TopRightGameHudTextPositioner.Apply(__instance ? __instance.text : null, 12);
    }
}

internal static class TopRightGameHudTextPatches
{
    /// <summary>
    /// Finds the first TextMeshProUGUI under the version string, including inactive ones, and
    /// passes its text (or null) to GameVersionState before pinning it to the top-right.
    /// </summary>
    public static void VersionStringPositionTick(VersionString versionString)
    {
        var text = versionString
            ? versionString.GetComponentInChildren<TextMeshProUGUI>(true)
            : null;
        TelvaRen.Features.Game.GameVersionState.CaptureDisplayText(text ? text.text : null);
        TopRightGameHudTextPositioner.Apply(text,
            12);
    }
}

/// <summary>
/// Repeats the version-label positioning every frame for as long as its VersionString exists.
/// </summary>
internal sealed class VersionStringUpdateDriver : MonoBehaviour
{
    private VersionString _versionString;

    private void Update()
    {
        if (!_versionString)
        {
            // Destroy(this) removes only this component, not the GameObject.
            Destroy(this);
            return;
        }

        TopRightGameHudTextPatches.VersionStringPositionTick(_versionString);
    }

    /// <summary>
    /// Adds at most one driver per VersionString; null inputs and objects that already have one are
    /// skipped.
    /// </summary>
    public static void Attach(VersionString versionString)
    {
        if (!versionString ||
            versionString.GetComponent<VersionStringUpdateDriver>())
        {
            return;
        }

        versionString.gameObject.AddComponent<VersionStringUpdateDriver>()._versionString =
            versionString;
    }
}

[HarmonyPatch(typeof(VersionString), "Start")]
internal static class VersionStringStartPositionPatch
{
    /// <summary>
    /// Positions the label as soon as Start finishes, then attaches the driver for the frames that
    /// follow.
    /// </summary>
    private static void Postfix(VersionString __instance)
    {
        TopRightGameHudTextPatches.VersionStringPositionTick(__instance);
        VersionStringUpdateDriver.Attach(__instance);
    }
}

/// <summary>
/// Affects only RemoveSkeletonRPC calls: buffered targets become their non-buffered equivalents, so
/// Photon doesn't keep these calls in the room buffer for players who join later.
/// </summary>
[HarmonyPatch(typeof(PhotonNetwork), "RPC", typeof(PhotonView), typeof(string),
    typeof(RpcTarget), typeof(Player), typeof(bool), typeof(object[]))]
internal static class PhotonBufferedRpcStabilityPatch
{
    private static void Prefix(string methodName, ref RpcTarget target)
    {
        // The name comparison is exact and case-sensitive; any other RPC keeps its target
        // unchanged.
        if (!string.Equals(methodName, "RemoveSkeletonRPC", System.StringComparison.Ordinal))
        {
            return;
        }

        if (target == RpcTarget.AllBuffered)
        {
            target = RpcTarget.All;
        }
        else if (target == RpcTarget.AllBufferedViaServer)
        {
            target = RpcTarget.AllViaServer;
        }
    }
}

[HarmonyPatch(typeof(CharacterInput), "Sample")]
internal static class MenuInputCapturePatch
{
    /// <summary>
    /// Runs after Sample has filled in this frame's input and clears the fields that the active
    /// menu flags block.
    /// </summary>
    private static void Postfix(CharacterInput __instance)
    {
        if (__instance == null)
        {
            return;
        }

        // Emote suppression is checked separately from the camera and movement blocks.
        if (TelvaRen.UI.MenuInputCapture.SuppressesMenuEmoteInput)
        {
            __instance.emoteIsPressed = false;
        }

        // Camera, scroll and use inputs are cleared when camera input is blocked or when the
        // spectate picture-in-picture window owns the pointer.
        if (!TelvaRen.UI.MenuInputCapture.BlocksCameraInput &&
            !Features.Player.SpectatePipWindow.OwnsPointer)
        {
            return;
        }

        __instance.lookInput = Vector2.zero;
        __instance.scrollInput = 0f;
        __instance.scrollBackwardWasPressed = false;
        __instance.scrollForwardWasPressed = false;
        __instance.scrollBackwardIsPressed = false;
        __instance.scrollForwardIsPressed = false;
        __instance.usePrimaryWasPressed = false;
        __instance.usePrimaryIsPressed = false;
        __instance.usePrimaryWasReleased = false;
        __instance.useSecondaryWasPressed = false;
        __instance.useSecondaryIsPressed = false;
        __instance.useSecondaryWasReleased = false;

        // Movement is cleared only when BlocksCharacterMovement is set, and only after passing the
        // camera check above, so blocking movement alone clears nothing here.
        if (!TelvaRen.UI.MenuInputCapture.BlocksCharacterMovement)
        {
            return;
        }

        __instance.movementInput = Vector2.zero;
        __instance.crouchIsPressed = false;
        __instance.crouchWasPressed = false;
        __instance.crouchToggleWasPressed = false;
        __instance.sprintIsPressed = false;
        __instance.sprintToggleIsPressed = false;
        __instance.sprintWasPressed = false;
        __instance.sprintToggleWasPressed = false;
        __instance.jumpWasPressed = false;
        __instance.jumpIsPressed = false;
        __instance.interactWasPressed = false;
        __instance.interactIsPressed = false;
        __instance.interactWasReleased = false;
        __instance.dropWasPressed = false;
        __instance.dropIsPressed = false;
        __instance.dropWasReleased = false;
        __instance.pingWasPressed = false;
        __instance.selectSlotForwardWasPressed = false;
        __instance.selectSlotBackwardWasPressed = false;
        __instance.unselectSlotWasPressed = false;
        __instance.selectBackpackWasPressed = false;
        __instance.emoteIsPressed = false;
        __instance.spectateLeftWasPressed = false;
        __instance.spectateRightWasPressed = false;
    }
}

[HarmonyPatch(typeof(CursorHandler), "Update")]
internal static class CursorHandlerPatch
{
    /// <summary>
    /// While camera input is blocked, this keeps the cursor unlocked and visible and skips the
    /// original Update so it can't lock the cursor again.
    /// </summary>
    private static bool Prefix()
    {
        if (!TelvaRen.UI.MenuInputCapture.BlocksCameraInput)
        {
            return true;
        }

        // Cursor properties are written only when they differ from the wanted state.
        if (Cursor.lockState != CursorLockMode.None)
        {
            Cursor.lockState = CursorLockMode.None;
        }

        if (!Cursor.visible)
        {
            Cursor.visible = true;
        }

        return false;
    }
}
