/*
 * Builds and places see-through previews of where a charged throw will land, based on the throw
 * solution from ProjectileVisualRuntime. Once per frame, Tick works out a pose at the impact
 * point. For the landing preview it shows a flat ring and a transparent copy of the held item's
 * meshes there. For the activation preview it shows either a stripped copy of a magic bean's vine,
 * cut short by a raycast, or three range rings sized from a dynamite explosion radius or a beehive
 * aggro distance. All preview objects hang under one hidden root that persists across scene loads,
 * and they are cached per source item instance. Hide only deactivates them for reuse, while Clear
 * destroys them.
 */
using System;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TelvaRen.Features.Visuals
{
    internal static class ThrowPreviewRuntime
    {
        /// <summary>
        /// Records which activation preview the current item gets: a vine ghost, range rings, or
        /// nothing.
        /// </summary>
        private enum ActivationKind
        {
            None,
            Vine,
            Range,
        }

        /// <summary>
        /// The parent of every preview object; EnsureRoot creates it on demand and only Clear
        /// destroys it.
        /// </summary>
        private static GameObject _root;
        private static GameObject _staging;
        private static GameObject _itemGhost;
        /// <summary>
        /// The instance ID of the item the cached item ghost was built from, or 0 when there is
        /// none.
        /// </summary>
        private static int _itemGhostSource;
        private static GameObject _activationGhost;
        /// <summary>
        /// The instance ID of the item that BuildActivation last ran for. It is set even when the
        /// result is None, so an item with no activation preview is not inspected again every
        /// frame.
        /// </summary>
        private static int _activationSource;
        private static ActivationKind _activationKind;
        /// <summary>
        /// The transform inside the vine clone whose Y scale is set to the predicted stem length.
        /// </summary>
        private static Transform _vineOrigin;
        private static float _vineWidth;
        private static float _vineMaxLength;
        private static float _vineSnapAngle;
        private static float _rangeRadius;
        private static LineRenderer _ring;
        private static LineRenderer[] _rangeRings;
        /// <summary>
        /// The radius the range rings were last laid out for; -1 forces the first layout.
        /// </summary>
        private static float _rangeRingsRadius = -1f;
        /// <summary>
        /// The frame number of the last run, so a second Tick in the same frame returns early.
        /// </summary>
        private static int _tickedFrame = -1;
        private static Material _ringMaterial;
        /// <summary>
        /// Passed by ref, so PreviewRaycasts.Cast can replace the array.
        /// </summary>
        private static RaycastHit[] VineHitBuffer = new RaycastHit[32];
        // Hits strictly inside this radius from the origin are treated as the ghost's own geometry
        // and skipped rather than clipping the stem to zero.
        private const float VineSelfHitDistance = 0.7f;
        private const float GhostAlpha = 0.38f;
        private const float ActivationAlpha = 0.3f;
        /// <summary>
        /// The ring and item ghost are pushed this far along the surface normal so they sit just
        /// above the surface instead of inside it.
        /// </summary>
        private const float SurfaceLift = 0.03f;
        /// <summary>
        /// The number of points per circle; with 48 points, each step is 7.5 degrees.
        /// </summary>
        private const int RingSegments = 48;
        private const float RingRadius = 0.42f;
        private const float RingWidth = 0.035f;
        private const float RangeRingWidth = 0.06f;
        private static readonly Color RingColor = new Color(0.18f, 0.92f, 1f, 0.85f);
        private static readonly Color RangeColor = new Color(1f, 0.42f, 0.2f, 0.7f);

        private static Material RingMaterial
        {
            // Created on first use, and created again after it is destroyed, for example by Clear.
            get { return _ringMaterial ? _ringMaterial : (_ringMaterial = PreviewMaterialFactory.CreateUnlit("TelvaRen_ThrowPreviewRing")); }
        }

        /// <summary>Stages prefab copies. Inactive so gameplay scripts that run in Awake (or later,
        /// e.g. when parenting the ghost) never see the clone, and DontDestroyOnLoad so the prefab
        /// never leaves its scene before it is cloned.</summary>
        private static GameObject Staging
        {
            get
            {
                if (_staging) return _staging;
                _staging = new GameObject("TelvaRen_ThrowPreviewStaging") { hideFlags = HideFlags.HideAndDontSave };
                Object.DontDestroyOnLoad(_staging);
                _staging.SetActive(false);
                return _staging;
            }
        }

        public static void Tick()
        {
            // With both previews off, everything is destroyed rather than hidden.
            if (!MenuFeatures.LandingPreview && !MenuFeatures.ActivationPreview)
            {
                Clear();
                return;
            }

            // Each class calls this, so both can be on at once; compute the cast/ghost only once per
            // frame instead of once per feature.
            if (_tickedFrame == Time.frameCount) return;
            _tickedFrame = Time.frameCount;

            // Any failure is logged by its innermost message only, and the previews are hidden so
            // nothing stays half-placed. The exception does not reach the caller.
            try { TickCore(); }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[Throw Preview] " + ex.GetBaseException().Message);
                Hide();
            }
        }

        private static void TickCore()
        {
            // With no solution or no impact, the objects are hidden but kept for reuse.
            if (!ProjectileVisualRuntime.TryGetThrowSolution(out var solution, out _) ||
                !solution.HasImpact)
            {
                Hide();
                return;
            }

            EnsureRoot();
            Vector3 normal = solution.ImpactNormal;
            // The ghost faces along the throw velocity flattened onto the surface. If that is
            // zero, world forward is used; if that is zero too, normal × right is used. For
            // example, on a wall whose normal is world forward, the last fallback gives world up.
            Vector3 tangent = Vector3.ProjectOnPlane(solution.Velocity, normal);
            if (tangent.sqrMagnitude < 0.0001f)
                tangent = Vector3.ProjectOnPlane(Vector3.forward, normal);
            if (tangent.sqrMagnitude < 0.0001f)
                tangent = Vector3.Cross(normal, Vector3.right);
            Quaternion rotation = Quaternion.LookRotation(tangent.normalized, normal);
            // Only the ring and item ghost use the lifted position; the activation preview gets
            // the raw impact point.
            Vector3 position = solution.ImpactPoint + normal * SurfaceLift;

            // A disabled landing preview only hides its objects, while a disabled activation
            // preview destroys its objects.
            if (MenuFeatures.LandingPreview)
            {
                ShowRing(position, normal);
                ShowItemGhost(solution.Item, position, rotation);
            }
            else
            {
                HideRing();
                HideItemGhost();
            }

            if (MenuFeatures.ActivationPreview)
                ShowActivation(solution.Item, solution.ImpactPoint, normal);
            else
                ClearActivation();
        }

        public static void ClearActivation()
        {
            DestroyActivationGhost();
            HideRangeRings();
        }

        public static void Clear()
        {
            // The root, the staging object and the ring material are destroyed as well, so the
            // next Tick rebuilds everything from scratch.
            ClearActivation();
            HideItemGhost();
            DestroyItemGhost();
            if (_ring) Object.Destroy(_ring.gameObject);
            _ring = null;
            if (_root) Object.Destroy(_root);
            _root = null;
            if (_staging) Object.Destroy(_staging);
            _staging = null;
            if (_ringMaterial) Object.Destroy(_ringMaterial);
            _ringMaterial = null;
            // Shared with ProjectileVisualRuntime; keep it while either view still uses it.
            if (!MenuFeatures.ProjectilePath)
                PreviewMaterialFactory.Clear();
        }

        private static void Hide()
        {
            HideRing();
            HideItemGhost();
            HideActivationGhost();
            HideRangeRings();
        }

        private static void ShowItemGhost(Item item, Vector3 position, Quaternion rotation)
        {
            if (!item)
            {
                HideItemGhost();
                return;
            }

            int sourceId = item.GetInstanceID();
            // The ghost is rebuilt when the item instance changes or the cached ghost was
            // destroyed. A failed build stores 0, so the next frame tries again.
            if (_itemGhostSource != sourceId || !_itemGhost)
            {
                DestroyItemGhost();
                _itemGhost = BuildItemGhost(item);
                _itemGhostSource = _itemGhost ? sourceId : 0;
            }

            if (!_itemGhost) return;
            _itemGhost.transform.SetPositionAndRotation(position, rotation);
            _itemGhost.SetActive(true);
        }

        private static GameObject BuildItemGhost(Item item)
        {
            // Only mesh data and materials are copied, not the item itself, so none of its scripts
            // or colliders come along.
            var ghost = new GameObject("TelvaRen_ThrowLandingGhost") { hideFlags = HideFlags.HideAndDontSave };
            ghost.transform.SetParent(_root.transform, false);

            Transform sourceRoot = item.transform;
            int parts = 0;
            // Only renderers that are active in the hierarchy, enabled and have a mesh are copied.
            // Skinned meshes are not MeshRenderers, so they are left out.
            foreach (MeshRenderer renderer in item.GetComponentsInChildren<MeshRenderer>(false))
            {
                if (!renderer || !renderer.enabled) continue;
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (!filter || !filter.sharedMesh) continue;

                AddGhostPart(ghost.transform, sourceRoot, renderer.transform, filter.sharedMesh,
                    renderer.sharedMaterials, GhostAlpha);
                parts++;
            }

            // An item with nothing to copy gives null, and no empty ghost is kept.
            if (parts > 0) return ghost;
            Object.Destroy(ghost);
            return null;
        }

        private static void AddGhostPart(Transform parent, Transform sourceRoot, Transform source,
            Mesh mesh, Material[] materials, float alpha)
        {
            var part = new GameObject(source.name);
            part.transform.SetParent(parent, false);
            // Each part keeps its current offset and rotation relative to the item root, so the
            // ghost keeps the item's layout; the ghost root is posed later.
            part.transform.localPosition = sourceRoot.InverseTransformPoint(source.position);
            part.transform.localRotation = Quaternion.Inverse(sourceRoot.rotation) * source.rotation;
            // For example, a part at world scale 0.5 under a root at world scale 2 gets a local
            // scale of 0.25.
            part.transform.localScale = DivideScale(source.lossyScale, sourceRoot.lossyScale);

            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = part.AddComponent<MeshRenderer>();
            // Shadows and probes are turned off so the ghost neither shades nor takes light the
            // way a real object does.
            renderer.sharedMaterials = PreviewMaterialFactory.BuildTransparent(materials, alpha);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        /// <summary>
        /// Any axis whose divisor is zero keeps its original value instead of being divided.
        /// </summary>
        private static Vector3 DivideScale(Vector3 value, Vector3 divisor)
        {
            return new Vector3(
                Mathf.Approximately(divisor.x, 0f) ? value.x : value.x / divisor.x,
                Mathf.Approximately(divisor.y, 0f) ? value.y : value.y / divisor.y,
                Mathf.Approximately(divisor.z, 0f) ? value.z : value.z / divisor.z);
        }

        private static void ShowRing(Vector3 position, Vector3 normal)
        {
            EnsureRing();
            // LookRotation(normal) turns local Z onto the normal, so the circle drawn in local XY
            // lies flat on the surface.
            _ring.transform.SetPositionAndRotation(position, Quaternion.LookRotation(normal));
            _ring.gameObject.SetActive(true);
        }

        private static void EnsureRing()
        {
            if (_ring) return;
            var holder = new GameObject("TelvaRen_ThrowImpactRing") { hideFlags = HideFlags.HideAndDontSave };
            holder.transform.SetParent(_root.transform, false);
            _ring = holder.AddComponent<LineRenderer>();
            ConfigureCircle(_ring, RingRadius, RingWidth, RingColor);
        }

        private static void ShowActivation(Item item, Vector3 point, Vector3 normal)
        {
            if (!item)
            {
                ClearActivation();
                return;
            }

            int sourceId = item.GetInstanceID();
            // A rebuild happens for a new item, or when a vine ghost has been destroyed. Range and
            // None hold no ghost object, so a missing ghost does not trigger a rebuild for them.
            if (_activationSource != sourceId ||
                (!_activationGhost && _activationKind == ActivationKind.Vine))
            {
                DestroyActivationGhost();
                _activationKind = BuildActivation(item);
                _activationSource = sourceId;
            }

            switch (_activationKind)
            {
                case ActivationKind.Vine:
                    ShowVine(point, normal);
                    HideRangeRings();
                    break;
                case ActivationKind.Range:
                    HideActivationGhost();
                    ShowRangeRings(point, _rangeRadius);
                    break;
                default:
                    HideActivationGhost();
                    HideRangeRings();
                    break;
            }
        }

        private static ActivationKind BuildActivation(Item item)
        {
            // The bean is checked first, then dynamite, then beehive, and the first one that
            // applies wins. Inactive children are searched too.
            MagicBean bean = item.GetComponentInChildren<MagicBean>(true);
            if (bean && bean.plantPrefab)
            {
                // A bean whose vine ghost cannot be built gives None, even if the item also has
                // dynamite or a beehive.
                return BuildVineGhost(bean) ? ActivationKind.Vine : ActivationKind.None;
            }

            var dynamite = item.GetComponentInChildren<Dynamite>(true);
            if (dynamite && dynamite.explosionPrefab)
            {
                var effect = dynamite.explosionPrefab.GetComponentInChildren<ExplosionEffect>(true);
                // Dynamite without a positive radius falls through to the beehive check.
                if (effect && effect.explosionRadius > 0f)
                {
                    _rangeRadius = effect.explosionRadius;
                    return ActivationKind.Range;
                }
            }

            var beehive = item.GetComponentInChildren<Beehive>(true);
            if (beehive && beehive.beeSwarmPrefab && beehive.beeSwarmPrefab.hiveAggroDistance > 0f)
            {
                _rangeRadius = beehive.beeSwarmPrefab.hiveAggroDistance;
                return ActivationKind.Range;
            }

            return ActivationKind.None;
        }

        private static bool BuildVineGhost(MagicBean bean)
        {
            var prefab = bean.plantPrefab;
            // The path is taken on the prefab before cloning so the same node can be found in the
            // clone. Null means the origin is missing or not under the prefab.
            string relativePath = GetRelativePath(prefab.transform, prefab.vineOriginTransform);
            if (relativePath == null) return false;

            // The width is the full width at the end of growth, at least 0.01; the length is at
            // least 0.5.
            _vineWidth = Mathf.Max(0.01f, EvaluateFullWidth(prefab));
            _vineMaxLength = Mathf.Max(0.5f, prefab.maxLength);
            _vineSnapAngle = bean.snapToVerticalAngle;

            // Stage first and reparent once: never instantiate straight into the preview root, where
            // Wall.Awake(), VineCrawler.Awake() and friends already run against the ghost.
            GameObject clone = Object.Instantiate(prefab.gameObject, Staging.transform);
            // Every component except transforms and the mesh drawing parts is removed while the
            // clone is still under the inactive staging object.
            StripForPreview(clone);
            ApplyPreviewMaterials(clone, ActivationAlpha);

            // An empty path means the vine origin is the prefab root itself.
            _vineOrigin = relativePath.Length == 0 ? clone.transform : clone.transform.Find(relativePath);
            if (!_vineOrigin)
            {
                Object.Destroy(clone);
                return false;
            }

            clone.name = "TelvaRen_ThrowVineGhost";
            clone.transform.SetParent(_root.transform, false);
            // Its own active flag is turned off here so it stays hidden until ShowVine poses and
            // scales it.
            clone.SetActive(false);
            _activationGhost = clone;
            return true;
        }

        private static float EvaluateFullWidth(MagicBeanVine prefab)
        {
            // The curve's value at 1 is multiplied by maxWidth; a missing curve counts as 1, and
            // an exception falls back to maxWidth alone.
            try { return (prefab.xzScaleCurve?.Evaluate(1f) ?? 1f) * prefab.maxWidth; }
            catch { return prefab.maxWidth; }
        }

        private static void ShowVine(Vector3 point, Vector3 normal)
        {
            if (!_activationGhost || !_vineOrigin) return;

            // Surfaces whose normal is within the bean's snap angle of straight up grow the vine
            // upward; steeper ones grow it along the normal. For example, with a 30-degree snap
            // angle, a 20-degree slope grows upward and a wall grows sideways.
            Vector3 direction = Vector3.Angle(normal, Vector3.up) < _vineSnapAngle ? Vector3.up : normal;
            // This is only a forward vector perpendicular to the growth direction for
            // LookRotation. If the growth direction is along world right, world forward is crossed
            // instead.
            Vector3 side = Vector3.Cross(direction, Vector3.right);
            if (side.sqrMagnitude < 0.0001f) side = Vector3.Cross(direction, Vector3.forward);

            float length = MeasureVineLength(point, direction);
            _activationGhost.transform.SetPositionAndRotation(point, Quaternion.LookRotation(side, direction));
            // The stem is stretched along its local Y to the measured length and given the full
            // width on X and Z.
            _vineOrigin.localScale = new Vector3(_vineWidth, length, _vineWidth);
            _activationGhost.SetActive(true);
        }

        /// <summary>Predicts how far the vine stem the landing would grow reaches.
        /// This is upper-bounded by <see cref="_vineMaxLength"/>.</summary>
        private static float MeasureVineLength(Vector3 start, Vector3 direction)
        {
            float measured = _vineMaxLength;
            try
            {
                int count = PreviewRaycasts.Cast(start, direction, _vineMaxLength, ref VineHitBuffer);
                for (int i = 0; i < count; i++)
                {
                    float distance = VineHitBuffer[i].distance;
                    // The nearest hit beyond the self-hit radius wins. For example, hits at 0.3
                    // and 2.4 with a maximum of 6 give 2.4; with no usable hit, the maximum is
                    // returned.
                    if (VineHitBuffer[i].collider && distance > VineSelfHitDistance && distance < measured)
                        measured = distance;
                }
            }
            catch { return _vineMaxLength; }
            return measured;
        }

        private static void ShowRangeRings(Vector3 point, float radius)
        {
            if (radius <= 0f)
            {
                HideRangeRings();
                return;
            }

            EnsureRangeRings(radius);
            // Three rings on perpendicular planes (one horizontal, two vertical) outline a sphere
            // of the radius around the unlifted impact point.
            _rangeRings[0].transform.SetPositionAndRotation(point, Quaternion.LookRotation(Vector3.up));
            _rangeRings[1].transform.SetPositionAndRotation(point, Quaternion.LookRotation(Vector3.forward));
            _rangeRings[2].transform.SetPositionAndRotation(point, Quaternion.LookRotation(Vector3.right));
            for (int i = 0; i < _rangeRings.Length; i++) _rangeRings[i].gameObject.SetActive(true);
        }

        private static void EnsureRangeRings(float radius)
        {
            // The rings are recreated only if any of them is gone, and laid out again only when
            // the radius changes, for example when switching from dynamite to a beehive.
            bool valid = _rangeRings != null && _rangeRings[0] && _rangeRings[1] && _rangeRings[2];
            if (valid && Mathf.Approximately(_rangeRingsRadius, radius)) return;
            if (!valid)
            {
                _rangeRings = new LineRenderer[3];
                for (int i = 0; i < 3; i++)
                {
                    var holder = new GameObject("TelvaRen_ThrowRangeRing" + i) { hideFlags = HideFlags.HideAndDontSave };
                    holder.transform.SetParent(_root.transform, false);
                    _rangeRings[i] = holder.AddComponent<LineRenderer>();
                }
            }
            for (int i = 0; i < 3; i++) ConfigureCircle(_rangeRings[i], radius, RangeRingWidth, RangeColor);
            _rangeRingsRadius = radius;
        }

        private static void EnsureRoot()
        {
            if (_root) return;
            _root = new GameObject("TelvaRen_ThrowPreview") { hideFlags = HideFlags.HideAndDontSave };
            // Hidden from the hierarchy and from saving, and kept across scene loads; only Clear
            // removes it.
            Object.DontDestroyOnLoad(_root);
        }

        private static void StripForPreview(GameObject clone)
        {
            foreach (var component in clone.GetComponentsInChildren<Component>(true))
            {
                // Components are destroyed immediately instead of at the end of the frame, so none
                // of them is still present when the clone is reparented under the active root
                // later in the same call.
                if (!component || component is Transform || component is MeshFilter || component is MeshRenderer) continue;
                try { Object.DestroyImmediate(component); } catch { /* component destroyed earlier */ }
            }
        }

        private static void ApplyPreviewMaterials(GameObject clone, float alpha)
        {
            // Inactive renderers are included because the whole clone is still inactive under the
            // staging object at this point.
            foreach (MeshRenderer renderer in clone.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!renderer) continue;
                renderer.sharedMaterials = PreviewMaterialFactory.BuildTransparent(
                    renderer.sharedMaterials, alpha);
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            }
        }

        /// <summary>Walks from the target up to the root; returns null when the target is not
        /// below the root.</summary>
        private static string GetRelativePath(Transform root, Transform target)
        {
            if (!root || !target) return null;
            if (target == root) return string.Empty;

            string path = target.name;
            Transform node = target.parent;
            while (node && node != root)
            {
                path = node.name + "/" + path;
                node = node.parent;
            }
            // For example, root R with target R/Stem/Origin gives "Stem/Origin", the form that
            // Transform.Find takes.
            return node == root ? path : null;
        }

        private static void ConfigureCircle(LineRenderer line, float radius, float width, Color color)
        {
            if (!line) return;
            // The points are in local space, so the circle follows its transform and lies in the
            // local XY plane.
            line.useWorldSpace = false;
            line.loop = true;
            line.positionCount = RingSegments;
            line.widthMultiplier = width;
            line.numCornerVertices = 2;
            line.numCapVertices = 2;
            // View alignment keeps the line facing the camera from any angle.
            line.alignment = LineAlignment.View;
            line.textureMode = LineTextureMode.Stretch;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.material = RingMaterial;
            line.startColor = color;
            line.endColor = color;
            for (int i = 0; i < RingSegments; i++)
            {
                // The points are spaced evenly around the circle, and loop joins the last point
                // back to the first.
                float angle = i / (float)RingSegments * Mathf.PI * 2f;
                line.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, 0f));
            }
        }

        private static void HideRing() { if (_ring) _ring.gameObject.SetActive(false); }
        private static void HideItemGhost() { if (_itemGhost) _itemGhost.SetActive(false); }

        private static void DestroyItemGhost()
        {
            if (_itemGhost) Object.Destroy(_itemGhost);
            _itemGhost = null;
            _itemGhostSource = 0;
        }

        private static void HideActivationGhost() { if (_activationGhost) _activationGhost.SetActive(false); }

        private static void DestroyActivationGhost()
        {
            if (_activationGhost) Object.Destroy(_activationGhost);
            _activationGhost = null;
            _activationSource = 0;
            // The kind and source are reset too, so the next ShowActivation builds again.
            _activationKind = ActivationKind.None;
            _vineOrigin = null;
        }

        private static void HideRangeRings()
        {
            if (_rangeRings == null) return;
            for (int i = 0; i < _rangeRings.Length; i++) if (_rangeRings[i]) _rangeRings[i].gameObject.SetActive(false);
        }
    }

    /// <summary>Shows where the currently charged item will come to rest if you throw now.</summary>
    public class LandingPreview : Core.Feature
    {
        public LandingPreview()
        {
            Name = "Landing Preview";
            Description = "Shows a see-through copy of the item resting where your throw will land.";
        }

        protected override void OnEnable() { MenuFeatures.LandingPreview = true; }

        protected override void OnDisable()
        {
            MenuFeatures.LandingPreview = false;
            // Clear also destroys the activation preview even if it is still enabled; the next
            // Tick rebuilds whatever remains on.
            ThrowPreviewRuntime.Clear();
        }

        public override void OnTick() { ThrowPreviewRuntime.Tick(); }
    }
}
