/*
 * Shows a "BLACK FLASH" caption in world space above a contact point, plus a dark shock ring and
 * closing domain shells. Play lifts the position by Lift, spawns the caption locally and, on the
 * server, broadcasts the lifted position to clients. Clients then spawn from the message without
 * lifting it again. Each caption builds three stacked text layers when it starts and fires its
 * impact effects once, at the point Lift below it. It then rises, faces the camera, shakes
 * briefly, fades and destroys itself after 1.15 s. BlackFlashShock draws an expanding dark ring
 * with a crimson rim, and DomainBarrierVisual spawns shells that close in one after another.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using GojoSatoruMod.Components;

namespace GojoSatoruMod.Visuals
{
    // The caption off the contact point: big, drawn in three colour layers,
    // then thrown hard the instant it lands and settled.
    internal static class BlackFlashText
    {
        /// <summary>
        /// Added once when a caption is placed and subtracted again in Land. Changing it moves the
        /// text and the impact point together.
        /// </summary>
        internal const float Lift = 1.6f;

        /// <summary>
        /// Both message types must be registered before any caption can be sent or received.
        /// </summary>
        internal static void Initialize()
        {
            NetworkingAPI.RegisterMessageType<BlackFlashCaptionMessage>();
            NetworkingAPI.RegisterMessageType<BlackFlashLandedMessage>();
        }

        internal static void Play(Vector3 position)
        {
            // The message carries this already-lifted point, so receivers call Spawn and not Play,
            // which would lift it twice.
            Vector3 at = position + Vector3.up * Lift;
            Spawn(at);
            // Only the server broadcasts. A client calling Play shows the caption to itself alone.
            if (NetworkServer.active)
            {
                new BlackFlashCaptionMessage(at).Send(NetworkDestination.Clients);
            }
        }

        // Raises the caption on this client alone.
        internal static void PlayLocal(Vector3 position)
        {
            Spawn(position + Vector3.up * Lift);
        }

        internal static void Spawn(Vector3 at)
        {
            GameObject caption = new GameObject("BlackFlashCaption");
            caption.transform.position = at;
            caption.AddComponent<RuntimeBlackFlashText>();
        }
    }

    public sealed class BlackFlashCaptionMessage : INetMessage, ISerializableObject
    {
        private Vector3 position;

        /// <summary>
        /// Parameterless so that R2API can build the message before calling Deserialize.
        /// </summary>
        public BlackFlashCaptionMessage()
        {
        }

        public BlackFlashCaptionMessage(Vector3 position)
        {
            this.position = position;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(position);
        }

        public void Deserialize(NetworkReader reader)
        {
            position = reader.ReadVector3();
        }

        public void OnReceived()
        {
            // A host has already spawned its caption in Play, so the server side skips this
            // message instead of drawing a second copy.
            if (NetworkServer.active)
            {
                return;
            }
            BlackFlashText.Spawn(position);
        }
    }

    // Billboarded, so the caption reads face-on from every side of the arena.
    internal sealed class RuntimeBlackFlashText : MonoBehaviour
    {
        // How long the caption holds flat before it thins out into nothing.
        private const float HoldSeconds = 0.4f;
        /// <summary>
        /// Hold plus fade gives a total life of 1.15 s, after which Update destroys the object.
        /// </summary>
        private const float FadeSeconds = 0.75f;
        private const float RiseSpeed = 1.1f;
        private const float ShakeSeconds = 0.09f;
        private const float ShakeThrow = 0.34f;
        private const float ShockRadius = 3.2f;
        private const float ShockSeconds = 0.26f;

        /// <summary>
        /// Shared by all captions, so the font scan runs once, not once per caption.
        /// </summary>
        private static TMP_FontAsset cachedFont;

        private TextMeshPro front;
        private TextMeshPro edge;
        private TextMeshPro halo;
        private Vector3 origin;
        private float age;

        private void Start()
        {
            origin = transform.position;
            TMP_FontAsset font = FindFont();
            // Each layer after the halo is smaller and less offset, down to the near-black front
            // at the origin with scale 1. The two back layers sit slightly down, right and behind
            // it, giving a crimson edge and a pink glow.
            halo = CreateLayer(font, new Color(1f, 0.42f, 0.5f, 0.55f), new Vector3(0.09f, -0.07f, 0.02f), 1.14f);
            edge = CreateLayer(font, new Color(0.86f, 0.05f, 0.12f, 1f), new Vector3(0.05f, -0.04f, 0.01f), 1.06f);
            front = CreateLayer(font, new Color(0.03f, 0f, 0.04f, 1f), Vector3.zero, 1f);
            Land();
        }

        // The caption is the on-site effect's echo: the same impact set,
        // struck at the contact point below the words.
        private void Land()
        {
            // This recovers the contact point, on the assumption that the caption was placed Lift
            // above it, as Play and PlayLocal do.
            Vector3 at = origin - Vector3.up * BlackFlashText.Lift;
            JujutsuImpact.Strike(at, Vector3.up, new Color(1f, 0.24f, 0.3f, 1f), 1.7600001f, 0.7f, true, true);
            JujutsuImpact.Surface(at, Vector3.up, 7.0400004f, false);
            float near = GojoEffectVisual.ScreenShare(at, 26f);
            // The screen flash only plays when ScreenShare gives more than 0.05, and its alpha
            // scales with that value.
            if (near > 0.05f)
            {
                JujutsuFxScreen.Flash(new Color(1f, 0.93f, 0.94f, 0.6f * near), 0.14f);
            }
            // Only the nearest body within 3.5 units is held, for as long as the text shakes.
            CharacterBody struck = GojoEffectVisual.NearestBody(at, 3.5f);
            if (struck) JujutsuFxHitStop.Hold(struck, ShakeSeconds, false);
            JujutsuFxLights.Borrow(at, new Color(1f, 0.3f, 0.35f, 1f), 15f, 12f, 0.12f);
            BlackFlashShock.Play(at, ShockRadius, ShockSeconds);
        }

        private TextMeshPro CreateLayer(TMP_FontAsset font, Color colour, Vector3 offset, float scale)
        {
            GameObject layerObject = new GameObject("BlackFlashLayer");
            layerObject.transform.SetParent(transform, false);
            layerObject.transform.localPosition = offset;
            layerObject.transform.localScale = Vector3.one * scale;
            TextMeshPro layer = layerObject.AddComponent<TextMeshPro>();
            // If no font asset is loaded, the layer's font is left unset.
            if (font)
            {
                layer.font = font;
            }
            layer.text = "BLACK FLASH";
            layer.fontSize = 9f;
            layer.color = colour;
            layer.alignment = TextAlignmentOptions.Center;
            layer.enableWordWrapping = false;
            layer.fontStyle = FontStyles.Bold | FontStyles.Italic;
            layer.outlineWidth = 0f;
            layer.rectTransform.sizeDelta = new Vector2(14f, 3f);
            return layer;
        }

        private static TMP_FontAsset FindFont()
        {
            // Unity's null check means a cached font that has since been destroyed counts as
            // missing, and the scan runs again.
            if (cachedFont)
            {
                return cachedFont;
            }
            // This search also finds loaded assets that are not in the scene. The first live one
            // wins. If none is found, the cache stays null and the next caption scans again.
            TMP_FontAsset[] fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            for (int i = 0; i < fonts.Length; i++)
            {
                if (fonts[i])
                {
                    cachedFont = fonts[i];
                    break;
                }
            }
            return cachedFont;
        }

        private void Update()
        {
            age += Time.deltaTime;
            float lifetime = HoldSeconds + FadeSeconds;
            if (age >= lifetime)
            {
                Destroy(gameObject);
                return;
            }

            // The caption rises 1.1 units a second, about 1.27 over its life. The shake is added
            // on top and never builds up in origin.
            origin += Vector3.up * (RiseSpeed * Time.deltaTime);
            transform.position = origin + Thrown();
            Camera camera = Camera.main;
            if (camera)
            {
                // Turns the caption's forward axis along the camera's line of sight.
                transform.rotation = Quaternion.LookRotation(transform.position - camera.transform.position, Vector3.up);
            }

            // Alpha stays at 1 through HoldSeconds, then falls to 0 by the end of FadeSeconds, at
            // 1.15 s.
            float alpha = age <= HoldSeconds ? 1f : 1f - JujutsuEase.InQuad(Mathf.Clamp01((age - HoldSeconds) / FadeSeconds));
            // The scale grows from 0.45 to full size over the first 0.16 s. LerpUnclamped lets an
            // eased value above 1 push it briefly past full size instead of cutting it off.
            transform.localScale = Vector3.one * Mathf.LerpUnclamped(0.45f, 1f, JujutsuEase.OutBack(JujutsuEase.Window(age, 0f, 0.16f), 0.85f));
            SetAlpha(front, alpha);
            SetAlpha(edge, alpha);
            // The halo starts at 0.55 of the text's alpha and eases out to nothing over the first
            // 0.3 s.
            SetAlpha(halo, alpha * 0.55f * (1f - JujutsuEase.OutCubic(JujutsuEase.Window(age, 0f, 0.3f))));
        }

        // Hard at the land then settled: two cheap noises at different rates,
        // gone within the first tenth of a second.
        private Vector3 Thrown()
        {
            if (age >= ShakeSeconds)
            {
                return Vector3.zero;
            }
            // The shake strength falls with the square of the time left. At age 0.045, settle is
            // 0.5, so thrown is 0.34 × 0.25 = 0.085.
            float settle = 1f - age / ShakeSeconds;
            float thrown = ShakeThrow * settle * settle;
            return new Vector3(JujutsuEase.Flicker(age, 190f) - 0.5f, JujutsuEase.Flicker(age + 3.1f, 233f) - 0.5f, 0f) * (2f * thrown);
        }

        private static void SetAlpha(TextMeshPro text, float alpha)
        {
            // A layer can be missing, for example after the object is destroyed. It is skipped.
            if (!text)
            {
                return;
            }
            Color colour = text.color;
            colour.a = alpha;
            text.color = colour;
        }
    }

    internal sealed class BlackFlashShock : MonoBehaviour
    {
        private const int Segments = 56;
        private Mesh darkMesh;
        private Mesh rimMesh;
        private Material darkMaterial;
        private GojoEffectVisual.Skin rimSkin;
        private Color darkColour;
        private float radius;
        private float duration;
        private float age;

        internal static void Play(Vector3 at, float span, float seconds)
        {
            // Without dark blending, no shock object is created at all.
            if (!JujutsuFxMaterials.CanDrawDark) return;
            new GameObject("BlackFlashShock") { transform = { position = at } }
                .AddComponent<BlackFlashShock>().Begin(span, seconds);
        }

        private void Begin(float span, float seconds)
        {
            // A floor of 0.5 on the radius and 0.05 s on the duration keeps the ring visible and
            // keeps age / duration from dividing by zero.
            radius = Mathf.Max(0.5f, span);
            duration = Mathf.Max(0.05f, seconds);
            darkColour = new Color(0.02f, 0f, 0.03f, 0.95f);
            darkMaterial = JujutsuFxMaterials.CreateBlendedMaterial(
                "matBlackFlashShock", darkColour, JujutsuFxTextures.Smoke);
            Build("BlackFlashDark", darkMaterial, out darkMesh);
            rimSkin = GojoEffectVisual.BuildSkin("matBlackFlashRim",
                new Color(1f, 0.1f, 0.16f, 1f), JujutsuFxLayer.Core, null, GojoFxLook.Family);
            // Crimson rim riding inside the dark ring.
            Build("BlackFlashRim", rimSkin.Material, out rimMesh);
            JujutsuFxMaterials.Claim(gameObject, darkMaterial);
            JujutsuFxMaterials.Claim(gameObject, rimSkin.Material);
        }

        private void Build(string itemName, Material material, out Mesh mesh)
        {
            mesh = null;
            // With no material, the mesh stays null and DrawRing skips it.
            if (!material) return;
            MeshRenderer renderer;
            GameObject shell = JujutsuFxMesh.Object(itemName, out mesh, out renderer);
            renderer.sharedMaterial = material;
            shell.transform.SetParent(transform, false);
            shell.transform.localPosition = Vector3.zero;
            JujutsuFxBudget.Register(shell, JujutsuFxBudget.Kind.Mesh);
        }

        private void Update()
        {
            age += Time.deltaTime;
            float progress = Mathf.Clamp01(age / duration);
            if (age >= duration)
            {
                Destroy(gameObject);
                return;
            }

            // The ring races out to its full radius while the band thins from 0.3 to 0.06 of the
            // radius. At a radius of 3.2, the band goes from 0.96 to 0.192.
            float reach = radius * JujutsuEase.OutExpo(progress);
            float band = radius * Mathf.Lerp(0.3f, 0.06f, JujutsuEase.OutCubic(progress));
            float flash = JujutsuEase.Snap(progress, 0.14f);
            DrawRing(darkMesh, reach, band, 0.55f);
            // The rim runs at 0.88 of the dark ring's reach, with a narrower band, so it sits
            // inside the dark ring.
            DrawRing(rimMesh, reach * 0.88f, band * 0.42f, 0.34f);

            if (darkMaterial) JujutsuFxMaterials.SetEnvelope(darkMaterial, darkColour, flash);
            rimSkin.Envelope(flash);
        }

        private void DrawRing(Mesh mesh, float reach, float band, float tear)
        {
            if (!mesh) return;
            // The ring spans from reach − band to reach + 0.4 × band. A reach of 3.2 with a band
            // of 0.192 gives 3.008 to 3.277. The floors keep the outer edge above the inner one
            // when both are tiny.
            JujutsuFxMesh.Ring(mesh, Mathf.Max(0.01f, reach - band), Mathf.Max(0.02f, reach + band * 0.4f),
                new Color(1f, 1f, 1f, 0.15f), new Color(1f, 1f, 1f, 1f), new Color(1f, 1f, 1f, 0f),
                Segments, tear, GetInstanceID());
        }

        private void OnDestroy()
        {
            // The meshes are made for this instance, so they are destroyed with it.
            if (darkMesh) Destroy(darkMesh);
            if (rimMesh) Destroy(rimMesh);
        }
    }

    internal static class DomainBarrierVisual
    {
        internal const int ClosingShells = 7;
        internal const float ShellInterval = 0.4f;
        private const float ClosingShake = 0.34f;

        internal static void SpawnClosingShell(Vector3 center, Color color, float radius, int shellIndex, GojoTechniqueStyle style)
        {
            // Closeness goes from 0 for shell 0 to 1 for shell 6. At shell 3 it is 0.5, giving
            // shell radii of 1.435 × and 1.235 × the domain radius.
            float closeness = Mathf.Clamp01(shellIndex / (float)(ClosingShells - 1));
            GojoEffects.Shell(center, color, radius * Mathf.Lerp(1.75f, 1.12f, closeness),
                radius * Mathf.Lerp(1.45f, 1.02f, closeness), ShellInterval, false);
            JujutsuFxShake.Tier(center, ClosingShake * JujutsuEase.InQuad(closeness));

            // Dust only rises from the last, tightest shells. 4/6 ≈ 0.667 falls short of 0.7, so
            // only shells 5 and 6 get dust.
            if (closeness < 0.7f)
            {
                return;
            }
            // Casts from 4 units above the centre, 40 units down, onto world geometry only,
            // ignoring triggers. If nothing is hit, no dust is spawned.
            if (!Physics.Raycast(center + Vector3.up * 4f, Vector3.down, out RaycastHit hit, 40f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                return;
            }
            JujutsuMotes.Burst(hit.point, Vector3.up, color, radius * 0.25f, JujutsuMoteKind.Dust);
        }

        internal static void SpawnSeal(Vector3 center, Color color, float radius, GojoTechniqueStyle style)
        {
            // The seal is a single tight shell, from 1.06 × the radius in to the radius, lasting
            // 0.75 s.
            GojoEffects.Shell(center, color, radius * 1.06f, radius, 0.75f, true);
        }
    }
}
