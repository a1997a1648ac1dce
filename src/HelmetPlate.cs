/*
 * Builds and maintains one textured quad parented to a head bone of a player or Masked model, and
 * reports whether its objects still exist. Attach creates the quad from the shared mesh and
 * material with a per-renderer texture. UpdateVisibility, called repeatedly, copies the model's
 * layer and shows or hides the quad. For Masked enemies, it also pushes the quad in front of the
 * worn mask. Remove hides and destroys the quad.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace HelmetAvatars
{
    internal sealed class HelmetPlate
    {
        internal const string ObjectName = "HelmetAvatars.ProfilePhoto";
        private const string HeadPath = "ScavengerModel/metarig/spine/spine.001/spine.002/spine.003/spine.004";
        private const int HiddenEnemyLayer = 23;

        private readonly GameObject plate;
        private readonly SkinnedMeshRenderer model;
        private readonly MaskedPlayerEnemy masked;
        private readonly Vector3 configuredPosition;
        private GameObject visibleMask;

        private HelmetPlate(GameObject plate, SkinnedMeshRenderer model, ulong ownerId, ulong steamId, MaskedPlayerEnemy masked)
        {
            this.plate = plate;
            this.model = model;
            this.masked = masked;
            // Captured after Attach set the configured offset, so mask adjustments always restart
            // from it.
            configuredPosition = plate.transform.localPosition;
            OwnerId = ownerId;
            SteamId = steamId;
        }

        public ulong OwnerId { get; }
        public ulong SteamId { get; }
        /// <summary>
        /// Unity's equality treats destroyed objects as null, so this turns false once the plate or
        /// the model is destroyed.
        /// </summary>
        public bool IsAlive => plate != null && model != null;

        public static HelmetPlate Attach(PlayerControllerB player, ulong steamId, Texture2D texture, Mesh mesh, Material material, int mapId, Vector3 position, Vector3 euler, float width) =>
            Attach(player.transform, player.thisPlayerModel, player.OwnerClientId, steamId, texture, mesh, material, mapId, position, euler, width, null);

        public static HelmetPlate Attach(MaskedPlayerEnemy masked, ulong steamId, Texture2D texture, Mesh mesh, Material material, int mapId, Vector3 position, Vector3 euler, float width) =>
            Attach(masked.transform, masked.rendererLOD0, masked.OwnerClientId, steamId, texture, mesh, material, mapId, position, euler, width, masked);

        private static HelmetPlate Attach(Transform root, SkinnedMeshRenderer model, ulong ownerId, ulong steamId, Texture2D texture, Mesh mesh, Material material, int mapId, Vector3 position, Vector3 euler, float width, MaskedPlayerEnemy masked)
        {
            Transform head = root.Find(HeadPath);
            // Returns null when the head bone path or the model is missing, and callers then keep
            // no plate.
            if (head == null || model == null) return null;

            // Sharing the model's layer lets cameras that cull the model cull the photo too.
            GameObject plate = new(ObjectName) { layer = model.gameObject.layer };
            plate.transform.SetParent(head, false);
            plate.transform.localPosition = position;
            plate.transform.localRotation = Quaternion.Euler(euler);
            // The unit quad becomes a width × width square; the default 0.13 gives a 0.13-unit
            // square in head space, and Z stays 1 because the quad is flat.
            plate.transform.localScale = new Vector3(width, width, 1f);
            plate.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = plate.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // A property block sets the texture per renderer, so all plates share one material
            // without copying it.
            MaterialPropertyBlock properties = new();
            properties.SetTexture(mapId, texture);
            renderer.SetPropertyBlock(properties);

            return new HelmetPlate(plate, model, ownerId, steamId, masked);
        }

        public void UpdateVisibility(bool firstPerson)
        {
            if (!IsAlive) return;

            int layer = model.gameObject.layer;
            // Player plates show only outside first person and while the model draws more than
            // shadows.
            bool show = !firstPerson && CanRender(model);
            if (masked != null)
            {
                // The base renderer is hidden while Mirage owns the visual; choose its active wearable renderer.
                SkinnedMeshRenderer visibleRenderer = VisibleEnemyRenderer(model) ?? VisibleEnemyRenderer(masked.rendererLOD1) ?? VisibleEnemyRenderer(masked.rendererLOD2);
                // For Masked, whether any of the three LOD renderers is visible replaces both
                // firstPerson and the base model's state, and the first visible one supplies the
                // layer.
                show = visibleRenderer != null;
                if (visibleRenderer != null)
                {
                    layer = visibleRenderer.gameObject.layer;
                    UpdateMaskOffset(masked.maskTypes);
                }
            }

            plate.layer = layer;
            if (plate.activeSelf != show)
            {
                plate.SetActive(show);
            }
        }

        // enabled is too coarse a visibility predicate: Unity's shadow-only state must hide the quad.
        private static bool CanRender(SkinnedMeshRenderer renderer) =>
            renderer.enabled && renderer.shadowCastingMode != ShadowCastingMode.ShadowsOnly;

        private static SkinnedMeshRenderer VisibleEnemyRenderer(SkinnedMeshRenderer renderer)
        {
            // Treats a renderer as not visible when it is missing, inactive, disabled,
            // shadow-only, or on layer 23.
            if (renderer == null || !renderer.gameObject.activeInHierarchy || renderer.gameObject.layer == HiddenEnemyLayer || !CanRender(renderer)) return null;
            return renderer;
        }

        // Moves the photo forward so it sits in front of the active mask's bounds.
        private void UpdateMaskOffset(GameObject[] masks)
        {
            GameObject current = null;
            if (masks is not null) foreach (GameObject mask in masks) if (mask != null && mask.activeInHierarchy) { current = mask; break; }
            // Geometry is re-measured only when the active mask changes, and the first active mask
            // in the array wins.
            if (ReferenceEquals(current, visibleMask)) return;
            visibleMask = current;
            Transform plateTransform = plate.transform;
            plateTransform.localPosition = configuredPosition;
            if (current == null) return;

            // Head-local space differs by wearable, so project each measured mesh onto the avatar's facing axis.
            Vector3 facing = plateTransform.localRotation * Vector3.forward;
            float standoff = Vector3.Dot(configuredPosition, facing);
            float required = standoff;
            foreach (MeshRenderer meshRenderer in current.GetComponentsInChildren<MeshRenderer>())
            {
                if (!meshRenderer.enabled) continue;
                Matrix4x4 toPlateParent = plateTransform.parent.worldToLocalMatrix * meshRenderer.localToWorldMatrix;
                Bounds bounds = meshRenderer.localBounds;
                Vector3 extents = bounds.extents;
                // Projects each mask renderer's local box onto facing by summing each box axis's
                // absolute alignment with facing times its half-size; the matrix carries scale. A
                // box centred 0.19 along facing with projected half-depth 0.02 needs 0.19 + 0.02 +
                // 0.004 = 0.214.
                float projectedExtent = Mathf.Abs(Vector3.Dot(toPlateParent.MultiplyVector(Vector3.right), facing)) * extents.x +
                    Mathf.Abs(Vector3.Dot(toPlateParent.MultiplyVector(Vector3.up), facing)) * extents.y +
                    Mathf.Abs(Vector3.Dot(toPlateParent.MultiplyVector(Vector3.forward), facing)) * extents.z;
                float center = Vector3.Dot(toPlateParent.MultiplyPoint3x4(bounds.center), facing);
                required = Mathf.Max(required, center + projectedExtent + 0.004f);
            }
            // Moves only along facing, by the shortfall: with standoff 0.198 and required 0.214,
            // the quad shifts 0.016 forward. If no mask reaches past the standoff, it stays put.
            plateTransform.localPosition += facing * (required - standoff);
        }

        public void Remove()
        {
            if (plate != null)
            {
                // Deactivated first because Destroy takes effect later in the frame, so the photo
                // vanishes immediately.
                plate.SetActive(false);
                Object.Destroy(plate);
            }
        }

        public static Mesh CreateMesh()
        {
            Mesh mesh = new() { name = "Steam helmet avatar quad" };
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
            };
            mesh.normals = new[] { Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward };
            // Seen from +Z, where the normals point, the triangles wind clockwise and u grows
            // toward the viewer's right, so the photo reads unmirrored on the front face.
            mesh.uv = new[] { Vector2.right, Vector2.zero, Vector2.up, Vector2.one };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            mesh.RecalculateBounds();
            // Uploads the mesh and frees its CPU copy, so the shared mesh can no longer be edited
            // from script.
            mesh.UploadMeshData(true);
            return mesh;
        }
    }
}
