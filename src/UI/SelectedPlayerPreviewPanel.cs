using System;
using System.Runtime.CompilerServices;
using TelvaRen.Features.Game;
using TelvaRen.Features.Player;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace TelvaRen.UI
{
    internal sealed class SelectedPlayerPreviewPanel : ISelectedPlayerPreviewPanel, IDisposable
    {
        private const int TextureWidth = 384;
        private const int TextureHeight = 512;
        private const int InventorySlotCount = 4;
        private const int CarriedItemSlotCount = InventorySlotCount - 1;
        private const float RenderInterval = 1f / 12f;
        private const float MissingReferenceRetryInterval = 0.5f;
        private const float MissingCameraRetryInterval = 1f;
        private const float InventorySignatureInterval = 0.2f;
        private static readonly Color BackgroundColor = new Color(0.015f, 0.016f, 0.018f, 1f);
        private static readonly Renderer[] NoRenderers = Array.Empty<Renderer>();
        private static readonly int VertexGhost = Shader.PropertyToID("_VertexGhost");
        private readonly Texture[] _inventoryIcons = new Texture[InventorySlotCount];
        private readonly bool[] _inventoryOccupied = new bool[InventorySlotCount];
        private readonly Item[] _observedInventoryPrefabs = new Item[CarriedItemSlotCount];
        private Camera _camera;
        private Character _character;
        private PlayerGhost _ghost;
        private PlayerDirectory.SelectedPlayerInfo _lastSelectionSnapshot;
        private Camera _mainCamera;
        private Renderer _mouthRenderer;
        private float _nextCameraRetryAt;
        private float _nextInventorySignatureAt;
        private float _nextReferenceRetryAt;
        private float _nextRenderAt;
        private bool _observedBackpack;
        private Renderer[] _eyeRenderers = NoRenderers;
        private Player _player;
        private int _lastReferenceCheckFrame = -1;
        private Transform _previewRoot;
        private bool _renderCallbacksSubscribed;
        private GameObject _root;
        private MaterialPropertyBlock[] _previewRendererBlocks = Array.Empty<MaterialPropertyBlock>();
        private MaterialPropertyBlock[] _originalRendererBlocks = Array.Empty<MaterialPropertyBlock>();
        private Renderer[] _renderers = NoRenderers;
        private int _sceneHandle = int.MinValue;
        private string _selectedPlayerId;
        private int _selectedActorNumber = -1;
        private RenderTexture _target;
        private bool _inventoryDirty = true;
        private bool _targetCleared = true;
        private bool[] _temporarilyEnabledRenderers = Array.Empty<bool>();
        private bool[] _temporarilyOverriddenRenderers = Array.Empty<bool>();
        private bool _usingGhost;
        private bool _visible;

        public bool SupportsInventory => true;

        /// <summary>
        /// Reading this property refreshes cached references as a side effect.
        /// </summary>
        public bool HasPreview
        {
            get
            {
                RefreshCachedReferences();
                return !string.IsNullOrEmpty(_selectedPlayerId);
            }
        }

        public Texture GetTexture()
        {
            SetVisible(true);
            EnsureResources();
            RefreshCachedReferences();
            // With no preview root, the target is wiped once so the panel does not show the last
            // character.
            if ((_previewRoot == null || !_previewRoot) && !_targetCleared)
                ClearTarget();

            return _target;
        }

        public bool IsInventorySlotOccupied(int slotIndex)
        {
            if (slotIndex < 0 || slotIndex >= InventorySlotCount)
                return false;

            RefreshCachedReferences();
            RefreshInventoryIfNeeded();
            return _inventoryOccupied[slotIndex];
        }

        public Texture GetInventorySlotIcon(int slotIndex)
        {
            if (slotIndex < 0 || slotIndex >= InventorySlotCount)
                return null;

            RefreshCachedReferences();
            RefreshInventoryIfNeeded();
            var icon = _inventoryIcons[slotIndex];
            // A destroyed texture is turned into a real null for callers that compare with ==.
            return icon ? icon : null;
        }

        /// <summary>
        /// The preview camera is switched on for exactly one frame per render. Each Tick first
        /// undoes the previous frame's renderer changes and turns the camera off again, so the
        /// camera never stays on longer than the frame Tick enabled it in.
        /// </summary>
        public void Tick()
        {
            RestoreTemporarilyEnabledRenderers();
            if (_camera != null && _camera.enabled)
                _camera.enabled = false;

            if (!_visible)
                return;

            EnsureResources();
            RefreshCachedReferences();
            RefreshInventoryIfNeeded();
            if (_camera == null)
                return;

            var now = Time.unscaledTime;
            if (now < _nextRenderAt)
                return;

            if (!TryGetRendererBounds(out Bounds bounds))
            {
                // When there is nothing to frame, retries are slowed to every 0.5 s and the last
                // image is wiped so no stale portrait remains.
                _nextRenderAt = now + MissingReferenceRetryInterval;
                if (!_targetCleared)
                    ClearTarget();
                return;
            }

            ConfigureCamera(bounds);
            // The camera is enabled and left for the pipeline to draw during this frame. The next
            // Tick disables it, so renders happen at most every RenderInterval (1/12 s, about 83
            // ms).
            _camera.enabled = true;
            _targetCleared = false;
            _nextRenderAt = now + RenderInterval;
        }

        public void SetVisible(bool visible)
        {
            if (_visible == visible)
                return;

            _visible = visible;
            if (visible)
                return;

            RestoreTemporarilyEnabledRenderers();
            if (_camera != null)
                _camera.enabled = false;
            // Resetting the timer makes the preview render on the first Tick after it is shown
            // again.
            _nextRenderAt = 0f;
        }

        /// <summary>
        /// Renderers are restored while the arrays still exist. The pipeline events are static, so
        /// unsubscribing is what stops callbacks into this disposed instance.
        /// </summary>
        public void Dispose()
        {
            RestoreTemporarilyEnabledRenderers();
            BindPlayer(null);
            if (_renderCallbacksSubscribed)
            {
                RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
                RenderPipelineManager.endCameraRendering -= OnEndCameraRendering;
                _renderCallbacksSubscribed = false;
            }
            if (_camera != null)
                _camera.enabled = false;
            if (_target)
            {
                _target.Release();
                UnityEngine.Object.Destroy(_target);
                _target = null;
            }
            if (_root)
            {
                UnityEngine.Object.Destroy(_root);
                _root = null;
            }
            _camera = null;
            _mainCamera = null;
            ClearVisualTarget();
        }

        /// <summary>
        /// The camera stays disabled here and only draws when Tick enables it. HideAndDontSave and
        /// DontDestroyOnLoad keep the root across scene loads and out of the hierarchy.
        /// </summary>
        private void EnsureResources()
        {
            if (!_root)
            {
                _root = new GameObject("TelvaRen Selected Player Live Preview") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(_root);
                _camera = _root.AddComponent<Camera>();
                _camera.enabled = false;
                _camera.clearFlags = CameraClearFlags.SolidColor;
                _camera.backgroundColor = BackgroundColor;
                _camera.orthographic = true;
                _camera.nearClipPlane = 0.02f;
                _camera.farClipPlane = 18f;
                _camera.allowHDR = false;
                _camera.allowMSAA = false;
                _camera.useOcclusionCulling = false;
                _camera.depthTextureMode = DepthTextureMode.None;
                _camera.renderingPath = RenderingPath.Forward;
                // A low depth places the preview camera before the other cameras in the draw
                // order.
                _camera.depth = -100f;
            }

            if (!_renderCallbacksSubscribed)
            {
                RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
                RenderPipelineManager.endCameraRendering += OnEndCameraRendering;
                _renderCallbacksSubscribed = true;
            }

            if (!_target)
            {
                _target = new RenderTexture(TextureWidth, TextureHeight, 16, RenderTextureFormat.ARGB32)
                {
                    name = "TelvaRen Selected Player Live Preview",
                    hideFlags = HideFlags.HideAndDontSave,
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    antiAliasing = 1,
                    useMipMap = false,
                    autoGenerateMips = false
                };
                _target.Create();
                ClearTarget();
            }
            else if (!_target.IsCreated())
            {
                _target.Create();
                ClearTarget();
            }

            if (_camera != null && _camera.targetTexture != _target)
                _camera.targetTexture = _target;
        }

        /// <summary>
        /// Resolution is memoised per frame and per selection object, since the public getters each
        /// call this several times a frame. Actor numbers above zero resolve through PlayerHandler.
        /// Otherwise the selection's own Character is used.
        /// </summary>
        private void RefreshCachedReferences()
        {
            RefreshSceneState();
            var selected = PlayerDirectory.SelectedPlayer;
            var frame = Time.frameCount;
            if (_lastReferenceCheckFrame == frame && ReferenceEquals(_lastSelectionSnapshot, selected))
                return;

            _lastReferenceCheckFrame = frame;
            _lastSelectionSnapshot = selected;
            var selectedId = selected?.Id;
            var actorNumber = ParseActorNumber(selected?.ActorText);
            Player player = null;
            Character character = null;
            if (selected != null)
            {
                if (actorNumber > 0)
                {
                    TryGetRegisteredPlayerAndCharacter(actorNumber, out player, out character);
                }
                else
                {
                    character = selected.Character;
                    if (!character)
                        character = null;
                    player = TryGetCharacterPlayer(character);
                }
            }

            var selectionChanged = !string.Equals(_selectedPlayerId, selectedId, StringComparison.Ordinal) || _selectedActorNumber != actorNumber;
            var characterChanged = !ReferenceEquals(_character, character);
            var playerChanged = !ReferenceEquals(_player, player);
            // A new selection or character rebinds inventory and forces a full visual refresh. The
            // cheaper checks below then do not apply.
            if (selectionChanged || characterChanged)
            {
                _selectedPlayerId = selectedId;
                _selectedActorNumber = actorNumber;
                _character = character;
                BindPlayer(player);
                RefreshVisualTarget(true);
                return;
            }

            if (playerChanged)
                BindPlayer(player);

            RefreshVisualTarget(false);
            // Retries for a missing player or preview root run at most every 0.5 s.
            if (_player && _previewRoot || Time.unscaledTime < _nextReferenceRetryAt)
                return;

            _nextReferenceRetryAt = Time.unscaledTime + MissingReferenceRetryInterval;
            if (!_player && _character)
                BindPlayer(TryGetCharacterPlayer(_character));
            if (_previewRoot && RendererCacheNeedsRefresh())
                CacheRendererReferences();
        }

        /// <summary>
        /// The scene's hash code serves as a scene identity, with int.MinValue when no scene is
        /// valid. A change drops every cached reference, because objects from the old scene are
        /// gone.
        /// </summary>
        private void RefreshSceneState()
        {
            var sceneHandle = SceneManager.GetActiveScene().IsValid() ? SceneManager.GetActiveScene().GetHashCode() : int.MinValue;
            if (sceneHandle == _sceneHandle)
                return;

            _sceneHandle = sceneHandle;
            _mainCamera = null;
            _nextCameraRetryAt = 0f;
            _lastReferenceCheckFrame = -1;
            _lastSelectionSnapshot = null;
            _selectedPlayerId = null;
            _selectedActorNumber = -1;
            _character = null;
            BindPlayer(null);
            ClearVisualTarget();
        }

        /// <summary>
        /// A dead character without an active ghost gets a null preview root, so nothing is drawn
        /// rather than the body.
        /// </summary>
        private void RefreshVisualTarget(bool force)
        {
            var character = _character;
            if (!character || character.gameObject == null || !character.gameObject.activeInHierarchy)
            {
                if (force || _previewRoot || _ghost)
                    ClearVisualTarget();
                return;
            }

            var dead = character.data?.dead == true;
            var ghost = dead ? character.Ghost : null;
            if (!ghost || ghost.gameObject == null || !ghost.gameObject.activeInHierarchy)
                ghost = null;

            var useGhost = dead && ghost;
            Transform previewRoot = useGhost ? ghost.transform : !dead ? GetCharacterPreviewRoot(character) : null;
            if (!previewRoot)
                previewRoot = null;

            if (!force && _usingGhost == useGhost && ReferenceEquals(_ghost, ghost) && ReferenceEquals(_previewRoot, previewRoot) && !RendererCacheNeedsRefresh())
                return;

            // Temporary renderer changes are undone before the renderer arrays are replaced,
            // because the flags are index-based.
            RestoreTemporarilyEnabledRenderers();
            _usingGhost = useGhost;
            _ghost = ghost;
            _previewRoot = previewRoot;
            CacheFaceRenderers();
            CacheRendererReferences();
            ResolveMainCamera(true);
            _nextRenderAt = 0f;
            if (!_targetCleared)
                ClearTarget();
        }

        private void ClearVisualTarget()
        {
            RestoreTemporarilyEnabledRenderers();
            _ghost = null;
            _previewRoot = null;
            _renderers = NoRenderers;
            _temporarilyEnabledRenderers = Array.Empty<bool>();
            _temporarilyOverriddenRenderers = Array.Empty<bool>();
            _originalRendererBlocks = Array.Empty<MaterialPropertyBlock>();
            _previewRendererBlocks = Array.Empty<MaterialPropertyBlock>();
            _mouthRenderer = null;
            _eyeRenderers = NoRenderers;
            _usingGhost = false;
            _nextRenderAt = 0f;
            if (_camera != null)
                _camera.enabled = false;
            if (!_targetCleared)
                ClearTarget();
        }

        private void CacheRendererReferences()
        {
            _renderers = _previewRoot ? _previewRoot.GetComponentsInChildren<Renderer>(true) : NoRenderers;
            _temporarilyEnabledRenderers = _renderers.Length > 0 ? new bool[_renderers.Length] : Array.Empty<bool>();
            _temporarilyOverriddenRenderers = _renderers.Length > 0 ? new bool[_renderers.Length] : Array.Empty<bool>();
            _originalRendererBlocks = Array.Empty<MaterialPropertyBlock>();
            _previewRendererBlocks = Array.Empty<MaterialPropertyBlock>();
            if (_renderers.Length == 0)
                _nextReferenceRetryAt = Time.unscaledTime + MissingReferenceRetryInterval;
        }

        /// <summary>
        /// A refresh is needed when any cached renderer has been destroyed, or when the cache is
        /// empty and the retry delay has passed. Without a root, it is needed only if renderers are
        /// still cached.
        /// </summary>
        private bool RendererCacheNeedsRefresh()
        {
            if (!_previewRoot)
                return _renderers.Length > 0;

            if (_renderers == null || _renderers.Length == 0)
                return Time.unscaledTime >= _nextReferenceRetryAt;

            foreach (var renderer in _renderers)
            {
                if (!renderer)
                    return true;
            }

            return false;
        }

        private void CacheFaceRenderers()
        {
            _mouthRenderer = null;
            _eyeRenderers = NoRenderers;
            if (_usingGhost && _ghost)
            {
                _mouthRenderer = _ghost.mouthRenderer;
                _eyeRenderers = _ghost.EyeRenderers ?? NoRenderers;
                return;
            }

            var refs = _character && _character.refs?.customization ? _character.refs.customization.refs : null;
            if (!refs)
                return;

            _mouthRenderer = refs.mouthRenderer;
            _eyeRenderers = refs.EyeRenderers ?? NoRenderers;
        }

        /// <summary>
        /// The old subscription is removed whenever the C# reference is non-null, even if the Unity
        /// object is destroyed, so the handler is not left attached. Any rebind discards the
        /// inventory snapshot.
        /// </summary>
        private void BindPlayer(Player player)
        {
            if (ReferenceEquals(_player, player))
                return;

            if (!ReferenceEquals(_player, null))
            {
                try
                {
                    _player.itemsChangedAction -= OnInventoryChanged;
                }
                catch
                {
                }
            }

            _player = player;
            if (_player)
            {
                try
                {
                    _player.itemsChangedAction += OnInventoryChanged;
                }
                catch
                {
                }
            }

            ClearInventorySnapshot();
        }

        private void OnInventoryChanged(ItemSlot[] _)
        {
            _inventoryDirty = true;
        }

        /// <summary>
        /// Inventory is polled at most every 0.2 s unless itemsChangedAction marked it dirty. Slots
        /// 0 to 2 mirror the first three item slots, and slot 3 is the backpack.
        /// </summary>
        private void RefreshInventoryIfNeeded()
        {
            var now = Time.unscaledTime;
            if (!_inventoryDirty && now < _nextInventorySignatureAt)
                return;

            _nextInventorySignatureAt = now + InventorySignatureInterval;
            var hasBackpack = HasBackpack(_player);
            var changed = _inventoryDirty || hasBackpack != _observedBackpack;
            for (var i = 0; i < CarriedItemSlotCount; i++)
            {
                if (!ReferenceEquals(GetInventoryPrefab(_player, i), _observedInventoryPrefabs[i]))
                    changed = true;
                // An icon whose reference is non-null but whose Unity object is destroyed forces a
                // rebuild.
                if (!ReferenceEquals(_inventoryIcons[i], null) && !_inventoryIcons[i])
                    changed = true;
            }

            var backpackIcon = _inventoryIcons[InventorySlotCount - 1];
            // Holding a backpack with no icon keeps triggering a rebuild on every poll until the
            // icon resolves.
            if (hasBackpack && (backpackIcon == null || !backpackIcon))
                changed = true;

            if (!changed)
                return;

            for (var i = 0; i < CarriedItemSlotCount; i++)
            {
                var prefab = GetInventoryPrefab(_player, i);
                _observedInventoryPrefabs[i] = prefab;
                _inventoryOccupied[i] = prefab;
                _inventoryIcons[i] = prefab ? GetItemIcon(prefab) : null;
            }

            _observedBackpack = hasBackpack;
            _inventoryOccupied[InventorySlotCount - 1] = hasBackpack;
            _inventoryIcons[InventorySlotCount - 1] = hasBackpack ? GetBackpackIcon(_player) : null;
            _inventoryDirty = false;
        }

        private void ClearInventorySnapshot()
        {
            Array.Clear(_observedInventoryPrefabs, 0, _observedInventoryPrefabs.Length);
            Array.Clear(_inventoryIcons, 0, _inventoryIcons.Length);
            Array.Clear(_inventoryOccupied, 0, _inventoryOccupied.Length);
            _observedBackpack = false;
            _inventoryDirty = true;
            _nextInventorySignatureAt = 0f;
        }

        private static Item GetInventoryPrefab(Player player, int index)
        {
            try
            {
                if (!player || player.itemSlots == null || index < 0 || index >= player.itemSlots.Length)
                    return null;
                var slot = player.itemSlots[index];
                if (slot == null || slot.IsEmpty())
                    return null;
                var prefab = slot.prefab;
                return prefab ? prefab : null;
            }
            catch
            {
                return null;
            }
        }

        private static bool HasBackpack(Player player)
        {
            try
            {
                return player && player.backpackSlot != null && !player.backpackSlot.IsEmpty();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// When the slot has no prefab, one is loaded by the slot's prefab name, or by "Backpack"
        /// if there is no slot.
        /// </summary>
        private static Texture GetBackpackIcon(Player player)
        {
            try
            {
                var slot = player ? player.backpackSlot : null;
                var prefab = slot?.prefab;
                if (!prefab)
                    prefab = GameActions.LoadItemPrefab(slot?.GetPrefabName() ?? "Backpack");
                return prefab ? GetItemIcon(prefab) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The icon from GetIcon is tried first, then the icon field. Each step is guarded
        /// separately so a failure in one still allows the other.
        /// </summary>
        private static Texture GetItemIcon(Item item)
        {
            if (!item)
                return null;
            try
            {
                var icon = item.UIData?.GetIcon();
                if (icon)
                    return icon;
            }
            catch
            {
            }
            try
            {
                var fallback = item.UIData?.icon;
                return fallback ? fallback : null;
            }
            catch
            {
                return null;
            }
        }

        private bool TryGetRendererBounds(out Bounds bounds)
        {
            bounds = default;
            if (!_previewRoot || _renderers == null || _renderers.Length == 0)
                return false;

            var allowDisabled = ShouldTemporarilyRevealGhost();
            var found = false;
            foreach (var renderer in _renderers)
            {
                if (!ShouldUseRenderer(renderer, allowDisabled))
                    continue;

                if (!found)
                {
                    bounds = renderer.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }

            // Bounds with almost no size (squared size 0.0001 or less) are treated as nothing
            // found.
            return found && bounds.size.sqrMagnitude > 0.0001f;
        }

        private void ConfigureCamera(Bounds bounds)
        {
            var main = ResolveMainCamera(false);
            // Layer 5 (Unity's built-in UI layer) is always excluded, so UI never appears in the
            // portrait. Other layers follow the main camera's mask when one exists.
            _camera.cullingMask = main && main != _camera ? main.cullingMask & ~(1 << 5) : ~(1 << 5);
            _camera.backgroundColor = BackgroundColor;

            // Worked example for bounds 0.6 wide and 1.8 tall. bodyCenter is min.y + 0.936 and
            // distance is clamp(2.34, 1.5, 4) = 2.34. The camera sits 0.036 above bodyCenter along
            // the view direction.
            var center = bounds.center;
            var height = Mathf.Max(0.75f, bounds.size.y);
            var width = Mathf.Max(0.45f, bounds.size.x);
            var bodyCenter = new Vector3(center.x, bounds.min.y + height * 0.52f, center.z);
            var viewDirection = GetFrontViewDirection(center, main);
            var distance = Mathf.Clamp(height * 1.3f, 1.5f, 4f);
            var cameraPosition = bodyCenter + viewDirection * distance + Vector3.up * (height * 0.02f);

            _camera.orthographic = true;
            _camera.transform.position = cameraPosition;
            _camera.transform.rotation = Quaternion.LookRotation(bodyCenter - cameraPosition, Vector3.up);

            // 0.75 is the 384/512 aspect, so dividing a width by it gives the matching vertical
            // half-size. With the example above, vertical is 0.954 and horizontal is 0.6 / 0.75 *
            // 0.68 = 0.544, so orthographicSize is 0.954. The 0.45 floors keep tiny bounds from
            // zooming in too far.
            var verticalSize = Mathf.Max(0.45f, height * 0.53f);
            var horizontalSize = Mathf.Max(0.45f, width / Mathf.Max(0.1f, 0.75f) * 0.68f);
            _camera.orthographicSize = Mathf.Max(verticalSize, horizontalSize);
            _camera.nearClipPlane = 0.02f;
            // The far plane must reach past the camera-to-target distance, with room for the
            // model's depth behind the centre.
            _camera.farClipPlane = Mathf.Max(8f, distance + 8f);
        }

        private Vector3 GetFrontViewDirection(Vector3 bodyCenter, Camera main)
        {
            if (!TryGetFaceDirection(bodyCenter, out var direction))
                direction = _previewRoot ? (_usingGhost ? _previewRoot.forward : -_previewRoot.forward) : Vector3.forward;

            // The direction is flattened to the horizontal plane so the camera stays level. If it
            // collapses, the main camera's reversed view is used, then world forward.
            direction = Vector3.ProjectOnPlane(direction, Vector3.up);
            if (direction.sqrMagnitude < 0.0001f)
            {
                direction = main ? Vector3.ProjectOnPlane(-main.transform.forward, Vector3.up) : Vector3.forward;
                if (direction.sqrMagnitude < 0.0001f)
                    direction = Vector3.forward;
            }

            return direction.normalized;
        }

        /// <summary>
        /// The facing is taken from the averaged centre of the mouth and eye renderers relative to
        /// the head, or the bounds centre for ghosts. This gives a front view even when the root
        /// transform's forward does not match the face.
        /// </summary>
        private bool TryGetFaceDirection(Vector3 bodyCenter, out Vector3 direction)
        {
            direction = Vector3.zero;
            var center = Vector3.zero;
            var count = 0;
            var allowDisabled = ShouldTemporarilyRevealGhost();
            AddRendererCenter(_mouthRenderer, allowDisabled, ref center, ref count);
            foreach (var renderer in _eyeRenderers)
                AddRendererCenter(renderer, allowDisabled, ref center, ref count);

            if (count <= 0)
                return false;

            center /= count;
            var head = !_usingGhost && _character && IsFinite(_character.Head) ? _character.Head : bodyCenter;
            direction = Vector3.ProjectOnPlane(center - head, Vector3.up);
            return direction.sqrMagnitude > 0.0001f;
        }

        private static void AddRendererCenter(Renderer renderer, bool allowDisabled, ref Vector3 center, ref int count)
        {
            if (!ShouldUseRenderer(renderer, allowDisabled))
                return;

            center += renderer.bounds.center;
            count++;
        }

        /// <summary>
        /// Particle, line and trail renderers are excluded, along with anything named "shadow", so
        /// they do not stretch the framing bounds. The type test is an exact match, so subclasses
        /// are not excluded.
        /// </summary>
        private static bool ShouldUseRenderer(Renderer renderer, bool allowDisabled)
        {
            if (!renderer || renderer.gameObject == null || !renderer.gameObject.activeInHierarchy)
                return false;
            if (!allowDisabled && !renderer.enabled)
                return false;

            var type = renderer.GetType();
            if (type == typeof(ParticleSystemRenderer) || type == typeof(LineRenderer) || type == typeof(TrailRenderer))
                return false;

            var rendererName = renderer.name ?? string.Empty;
            var objectName = renderer.gameObject.name ?? string.Empty;
            return rendererName.IndexOf("shadow", StringComparison.OrdinalIgnoreCase) < 0
                   && objectName.IndexOf("shadow", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Camera.main is looked up at most once per second unless forced. The preview camera
        /// itself is never returned.
        /// </summary>
        private Camera ResolveMainCamera(bool force)
        {
            if (!force && _mainCamera && _mainCamera != _camera)
                return _mainCamera;

            var now = Time.unscaledTime;
            if (!force && now < _nextCameraRetryAt)
                return _mainCamera && _mainCamera != _camera ? _mainCamera : null;

            _nextCameraRetryAt = now + MissingCameraRetryInterval;
            _mainCamera = Camera.main;
            if (_mainCamera == _camera)
                _mainCamera = null;

            return _mainCamera;
        }

        /// <summary>
        /// This runs for every camera the pipeline draws, so anything other than the preview camera
        /// is ignored. All changes made here must be undone in OnEndCameraRendering, or they leak
        /// into the main view.
        /// </summary>
        private void OnBeginCameraRendering(ScriptableRenderContext _, Camera renderingCamera)
        {
            if (renderingCamera != _camera)
                return;

            // For a local character shown as a ghost, disabled ghost renderers are switched on
            // just for this render. Each index is flagged so that only the renderers switched on
            // here are switched off again.
            var revealGhost = ShouldTemporarilyRevealGhost();
            if (revealGhost)
            {
                for (var i = 0; i < _renderers.Length; i++)
                {
                    var renderer = _renderers[i];
                    if (!ShouldUseRenderer(renderer, true) || renderer.enabled)
                        continue;

                    _temporarilyEnabledRenderers[i] = true;
                    renderer.enabled = true;
                }
            }

            // For a local, living, not passed-out character, each usable renderer's _VertexGhost
            // is forced to 0 through a property block. The block read before the override is kept
            // per index so it can be put back afterwards.
            if (!ShouldTemporarilyRevealLocalCharacter())
                return;

            EnsureRendererPropertyBlockCache();
            for (var i = 0; i < _renderers.Length; i++)
            {
                var renderer = _renderers[i];
                if (!ShouldUseRenderer(renderer, false))
                    continue;

                var original = _originalRendererBlocks[i];
                var preview = _previewRendererBlocks[i];
                // Clear is needed because the same blocks are reused every render.
                // GetPropertyBlock merges into whatever they already hold.
                original.Clear();
                preview.Clear();
                renderer.GetPropertyBlock(original);
                renderer.GetPropertyBlock(preview);
                preview.SetFloat(VertexGhost, 0f);
                renderer.SetPropertyBlock(preview);
                _temporarilyOverriddenRenderers[i] = true;
            }
        }

        private void OnEndCameraRendering(ScriptableRenderContext _, Camera renderingCamera)
        {
            if (renderingCamera != _camera)
                return;

            RestoreTemporarilyEnabledRenderers();
        }

        private bool ShouldTemporarilyRevealGhost()
        {
            try
            {
                return _usingGhost && _character && _character.IsLocal;
            }
            catch
            {
                return false;
            }
        }

        private bool ShouldTemporarilyRevealLocalCharacter()
        {
            try
            {
                return !_usingGhost && _character && _character.IsLocal && _character.data?.dead != true && _character.data?.fullyPassedOut != true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Property blocks are allocated lazily, one pair per renderer. They are rebuilt only when
        /// the renderer count changes, and CacheRendererReferences empties them to force that.
        /// </summary>
        private void EnsureRendererPropertyBlockCache()
        {
            if (_originalRendererBlocks.Length == _renderers.Length && _previewRendererBlocks.Length == _renderers.Length)
                return;

            _originalRendererBlocks = new MaterialPropertyBlock[_renderers.Length];
            _previewRendererBlocks = new MaterialPropertyBlock[_renderers.Length];
            for (var i = 0; i < _renderers.Length; i++)
            {
                _originalRendererBlocks[i] = new MaterialPropertyBlock();
                _previewRendererBlocks[i] = new MaterialPropertyBlock();
            }
        }

        /// <summary>
        /// The loops are bounded by the shortest array because the arrays can be replaced
        /// independently. Indices past a shorter array were never flagged. This must run before
        /// _renderers is replaced, or the flags would point at the wrong renderers.
        /// </summary>
        private void RestoreTemporarilyEnabledRenderers()
        {
            var enabledCount = Mathf.Min(_renderers?.Length ?? 0, _temporarilyEnabledRenderers?.Length ?? 0);
            for (var i = 0; i < enabledCount; i++)
            {
                if (_temporarilyEnabledRenderers == null || !_temporarilyEnabledRenderers[i])
                    continue;

                if (_renderers != null)
                {
                    var renderer = _renderers[i];
                    if (renderer)
                        renderer.enabled = false;
                }

                if (_temporarilyEnabledRenderers != null)
                    _temporarilyEnabledRenderers[i] = false;
            }

            var overriddenCount = Mathf.Min(_renderers?.Length ?? 0, _temporarilyOverriddenRenderers?.Length ?? 0);
            overriddenCount = Mathf.Min(overriddenCount, _originalRendererBlocks?.Length ?? 0);
            for (var i = 0; i < overriddenCount; i++)
            {
                if (_temporarilyOverriddenRenderers == null || !_temporarilyOverriddenRenderers[i])
                    continue;

                if (_renderers != null)
                {
                    var renderer = _renderers[i];
                    if (renderer && _originalRendererBlocks != null)
                        renderer.SetPropertyBlock(_originalRendererBlocks[i]);
                }

                if (_temporarilyOverriddenRenderers != null)
                    _temporarilyOverriddenRenderers[i] = false;
            }
        }

        /// <summary>
        /// RenderTexture.active is restored in finally so other drawing code is not left targeting
        /// the preview texture. Both depth and colour are cleared.
        /// </summary>
        private void ClearTarget()
        {
            if (!_target)
                return;

            var active = RenderTexture.active;
            try
            {
                RenderTexture.active = _target;
                GL.Clear(true, true, BackgroundColor);
                _targetCleared = true;
            }
            finally
            {
                RenderTexture.active = active;
            }
        }

        /// <summary>
        /// The customization refs transform is preferred, then animationPositionTransform, then the
        /// character's own transform.
        /// </summary>
        private static Transform GetCharacterPreviewRoot(Character character)
        {
            if (!character)
                return null;

            var customization = character.refs?.customization ? character.refs.customization.refs : null;
            if (customization)
                return customization.transform;
            return character.refs?.animationPositionTransform ? character.refs.animationPositionTransform : character.transform;
        }

        private static Player TryGetCharacterPlayer(Character character)
        {
            if (!character)
                return null;
            try
            {
                var player = character.player;
                return player ? player : null;
            }
            catch
            {
                return null;
            }
        }

        private static void TryGetRegisteredPlayerAndCharacter(int actorNumber, out Player player, out Character character)
        {
            player = null;
            character = null;
            try
            {
                player = PlayerHandler.GetPlayer(actorNumber);
                if (!player)
                {
                    player = null;
                    return;
                }

                if (!PlayerHandler.TryGetCharacter(actorNumber, out character) || !character)
                    character = null;
            }
            catch
            {
                player = null;
                character = null;
            }
        }

        /// <summary>
        /// Unparsable or non-positive text becomes -1, which is treated as having no actor number.
        /// </summary>
        private static int ParseActorNumber(string actorText)
        {
            return int.TryParse(actorText, out var actorNumber) && actorNumber > 0 ? actorNumber : -1;
        }

        private static bool IsFinite(Vector3 value)
        {
            return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
        }
    }
}
