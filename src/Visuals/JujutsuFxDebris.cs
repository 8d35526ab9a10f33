/*
 * Spawns short-lived shard meshes that burst out from a point, arc under gravity, settle on the
 * ground below them and fade out. Throw asks the shared debris budget how many shards it may build
 * and passes only that count to Scatter. Scatter builds a basis around the throw direction and a
 * seed taken from the origin. Build draws each random value for a shard from Fraction with its own
 * salt, then creates the mesh, material and Piece and registers the host with the budget. Each
 * Piece moves itself every frame and casts one ray downward once it starts falling. A single
 * exception anywhere sets the shared failureLogged flag, which blocks new throws and makes every
 * live Piece destroy itself.
 */
using System;
using RoR2;

using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class JujutsuFxDebris
    {
        /// <summary>
        /// Each shard lives MinimumLife plus up to LifeSpread seconds, so between 0.9 and 1.7
        /// seconds.
        /// </summary>
        private const float MinimumLife = 0.9f;
        private const float LifeSpread = 0.8f;
        /// <summary>
        /// Part of the normalised life, from 0 to 1, that serves as the lower bound of the fade
        /// window in Fade.
        /// </summary>
        private const float Hold = 0.35f;
        /// <summary>
        /// Share of velocity removed per second of flight in Fly.
        /// </summary>
        private const float Drag = 0.7f;
        /// <summary>
        /// Shared by Throw and every Piece; nothing here clears it, so after the first failure
        /// debris stays off.
        /// </summary>
        private static bool failureLogged;

        internal static void Throw(Vector3 origin, Vector3 direction, Color colour, float radius,
            int count, float speed = 0.0f, float spread = 0.6f)
        {
            if (failureLogged || count <= 0)
            {
                return;
            }
            // The budget may grant fewer shards than were asked for, and only the granted number
            // is built.
            int grant = JujutsuFxBudget.Available(JujutsuFxBudget.Kind.Debris, count);
            if (grant <= 0)
            {
                return;
            }
            try
            {
                Scatter(origin, direction, colour, radius, grant, speed, spread);
            }
            catch (Exception ex)
            {
                failureLogged = true;
                Plugin.Log?.LogWarning($"debris: failed state=off gameplay=ok ex={ex}");
            }
        }

        private static void Scatter(Vector3 origin, Vector3 direction, Color colour, float radius,
            int count, float speed, float spread)
        {
            // A floor on radius keeps shard size, stagger and default speed from collapsing for
            // tiny effects.
            radius = Mathf.Max(0.15f, radius);
            spread = Mathf.Clamp01(spread);
            // A zero or near-zero direction falls back to a throw straight up.
            Vector3 axis = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.up;
            // Push result must outrun gravity for a while, so the fragment
            // visibly turns from thrown to falling.
            if (speed <= 0.0f)
            {
                // Example: radius 2 gives 3.2 + 3.8 = 7.0, which is inside the range; radius 0.15
                // gives about 3.49, which is raised to 4.5.
                speed = Mathf.Clamp(3.2f + radius * 1.9f, 4.5f, 25.0f);
            }
            // Gravity is at least 9.81 and then made 15% stronger, so the default scene gravity of
            // -9.81 gives about 11.28.
            float gravity = Mathf.Max(9.81f, -Physics.gravity.y) * 1.15f;
            // A basis around the throw.
            Vector3 around = Vector3.Cross(axis, Vector3.up);
            // When the axis is parallel to world up, the cross product is near zero, so world
            // forward is used instead.
            if (around.sqrMagnitude < 0.0001f)
            {
                around = Vector3.Cross(axis, Vector3.forward);
            }
            around.Normalize();
            // Together with axis and around, this forms an orthonormal frame for placing shards
            // around the throw.
            Vector3 across = Vector3.Cross(axis, around).normalized;
            // Throws from the same spot, to the centimetre, repeat the same pattern. Each shard
            // offsets the seed by a fixed multiple of its index, and integer overflow wraps
            // because the arithmetic is unchecked.
            int seed = SeedFrom(origin);
            for (int i = 0; i < count; i++)
            {
                Build(origin, axis, around, across, colour, radius, speed, spread, gravity, seed + i * 15485863);
            }
        }

        private static void Build(Vector3 origin, Vector3 axis, Vector3 around, Vector3 across,
            Color colour, float radius, float speed, float spread, float gravity, int seed)
        {
            // Sets the widest angle from the axis: spread 0 gives cos 0 = 1, a single line; 0.5
            // gives 0, a hemisphere; 1 gives -1, the full sphere.
            float stillest = Mathf.Cos(Mathf.PI * spread);
            // along is the cosine of the shard's angle from the axis, chosen between 1 and
            // stillest.
            float along = Mathf.Lerp(1.0f, stillest, Fraction(seed, 1));
            // lift is the matching sine, so outward starts as a unit vector.
            float lift = Mathf.Sqrt(Mathf.Max(0.0f, 1.0f - along * along));
            // Random angle around the axis, from 0 to 2π.
            float roundabout = Fraction(seed, 2) * Mathf.PI * 2.0f;
            Vector3 outward = axis * along
                + (around * Mathf.Cos(roundabout) + across * Mathf.Sin(roundabout)) * lift;
            // Bias every fragment upward, clear of the ground.
            outward = (outward + Vector3.up * 0.3f).normalized;
            // Length is 5 to 15% of the radius, kept between 0.08 and 1.3; radius 2 gives 0.1 to
            // 0.3.
            float size = Mathf.Clamp(radius * Mathf.Lerp(0.05f, 0.15f, Fraction(seed, 3)),
                0.08f, 1.3f);
            // Width is 16 to 44% of the length, which gives a thin shard.
            float width = size * Mathf.Lerp(0.16f, 0.44f, Fraction(seed, 4));
            // The rim is the colour at full strength and the face paler.
            Color rim = colour;
            rim.a = 1.0f;
            Color face = Color.Lerp(colour, Color.white, 0.5f);
            face.a = 0.55f;

            Mesh mesh;
            MeshRenderer renderer;
            GameObject host = JujutsuFxMesh.Object("JujutsuFxDebris", out mesh, out renderer);
            JujutsuFxMesh.Shard(mesh, size, width, face, rim, seed);
            // Each shard gets its own material because Fade changes it separately for each piece.
            Material material = JujutsuFxMaterials.CreateLineMaterial("matJujutsuFxDebris",
                colour, 1.6f, JujutsuFxTextures.Streak);
            renderer.sharedMaterial = material;
            JujutsuFxMaterials.Claim(host, material);
            // Each shard starts a little way out along its direction: up to 20% of the radius,
            // capped at 1.2, then scaled by 25 to 100%.
            float stagger = Mathf.Min(radius * 0.2f, 1.2f) * Mathf.Lerp(0.25f, 1.0f, Fraction(seed, 5));
            host.transform.position = origin + outward * stagger;
            host.transform.rotation = Aimed(outward);
            // Speed is 50 to 130% of the throw speed. Spin is about a random axis at 220 to 900
            // degrees per second, as Transform.Rotate reads it. The resting clearance is 30% of
            // the shard's length.
            host.AddComponent<Piece>().Launch(mesh, material, colour,
                outward * (speed * Mathf.Lerp(0.5f, 1.3f, Fraction(seed, 6))),
                new Vector3(Mathf.Lerp(-1f, 1f, Fraction(seed, 7)),
                    Mathf.Lerp(-1f, 1f, Fraction(seed, 8)),
                    Mathf.Lerp(-1f, 1f, Fraction(seed, 9))).normalized * Mathf.Lerp(220f, 900f, Fraction(seed, 10)),
                MinimumLife + LifeSpread * Fraction(seed, 11), gravity,
                size * 0.3f);
            // Registered only once the shard really exists.
            JujutsuFxBudget.Register(host, JujutsuFxBudget.Kind.Debris);
        }

        private static Quaternion Aimed(Vector3 aim)
        {
            // LookRotation breaks down when the up hint is parallel to the aim, so nearly vertical
            // aims use forward as the hint.
            Vector3 above = Mathf.Abs(aim.y) > 0.985f ? Vector3.forward : Vector3.up;
            return Quaternion.LookRotation(aim, above);
        }

        private static int SeedFrom(Vector3 origin)
        {
            // Coordinates are rounded to hundredths before hashing, so tiny float differences give
            // the same seed.
            int p = Mathf.RoundToInt(origin.x * 100.0f);
            int q = Mathf.RoundToInt(origin.y * 100.0f);
            int r = Mathf.RoundToInt(origin.z * 100.0f);
            return p * 73856093 ^ q * 19349663 ^ r * 83492791;
        }

        private static float Fraction(int seed, int salt)
        {
            // Integer hash that relies on unchecked overflow; a different salt gives an unrelated
            // value from the same seed.
            int h = seed * 374761393 + salt * 668265263;
            h = (h ^ (h >> 13)) * 1274126177;
            // Keeps the low 24 bits and divides by 2^24 - 1, which gives a value from 0 to 1
            // inclusive.
            return ((h ^ (h >> 16)) & 0x00FFFFFF) / (float)0x00FFFFFF;
        }

        /// <summary>
        /// Moves, lands and fades one shard, and owns its mesh.
        /// </summary>
        private sealed class Piece : MonoBehaviour
        {
            private Mesh mesh;
            private Material material;
            private Color colour;
            private Vector3 velocity;
            private Vector3 spin;
            private float gravity;
            private float life;
            private float clearance;
            private float age;
            private Vector3 floorNormal = Vector3.up;
            private float floorHeight;
            private bool probed;
            private bool floorFound;
            private bool landed;

            internal void Launch(Mesh ownedMesh, Material ownedMaterial, Color baseColour,
                Vector3 initialVelocity, Vector3 angularVelocity, float lifetime, float fall,
                float restingClearance)
            {
                mesh = ownedMesh;
                material = ownedMaterial;
                colour = baseColour;
                velocity = initialVelocity;
                spin = angularVelocity;
                // A floor on life keeps the age / life division in Update finite and positive.
                life = Mathf.Max(0.05f, lifetime);
                gravity = fall;
                clearance = restingClearance;
            }

            private void Update()
            {
                // A failure in any shard or in Throw shuts down all shards that are still alive.
                if (failureLogged)
                {
                    UnityEngine.Object.Destroy(gameObject);
                    return;
                }

                float delta = Time.deltaTime;
                age += delta;
                float t = age / life;
                // Once life is spent the object is destroyed, and OnDestroy frees the mesh.
                if (t >= 1.0f)
                {
                    UnityEngine.Object.Destroy(gameObject);
                    return;
                }

                try
                {
                    // After landing, the shard only fades in place.
                    if (!landed)
                    {
                        Fly(delta);
                    }
                    Fade(t);
                }
                catch (Exception ex)
                {
                    failureLogged = true;
                    Plugin.Log?.LogWarning($"debris: flight failed state=off gameplay=ok ex={ex}");
                    UnityEngine.Object.Destroy(gameObject);
                }
            }

            private void Fly(float delta)
            {
                // The share removed is capped at 1, so a long frame cannot reverse the velocity.
                velocity -= velocity * Mathf.Min(1.0f, Drag * delta);
                velocity.y -= gravity * delta;
                transform.position += velocity * delta;
                transform.Rotate(spin * delta, Space.World);
                // The floor is probed once, on the first frame the shard moves downward. If the
                // probe misses, floorFound stays false and the shard falls until its life ends.
                if (!probed && velocity.y < 0.0f)
                {
                    Probe();
                }
                if (floorFound && transform.position.y <= floorHeight)
                {
                    Land();
                }
            }

            private void Probe()
            {
                probed = true;
                // The cast is bounded by what the fragment can still fall in its
                // life, so a throw into the open air costs one miss and nothing
                // per frame.
                float remaining = Mathf.Max(0.0f, life - age);
                // Estimated drop for the remaining life, plus margin. Example: vy -2, 1 s left,
                // gravity 11.28, clearance 0.03 gives 2 + 5.64 + 0.03 + 0.5 = 8.17.
                float reach = Mathf.Abs(velocity.y) * remaining
                    + 0.5f * gravity * remaining * remaining
                    + clearance + 0.5f;
                reach = Mathf.Clamp(reach, 1.0f, 60.0f);
                if (!Physics.Raycast(transform.position, Vector3.down, out RaycastHit hit,
                    reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    return;
                }
                floorFound = true;
                // The resting height includes clearance, so the shard sits slightly above the
                // surface it hit.
                floorHeight = hit.point.y + clearance;
                floorNormal = hit.normal;
            }

            private void Land()
            {
                landed = true;
                Vector3 pos = transform.position;
                pos.y = floorHeight;
                transform.position = pos;
                // Land with its flat face down, not a shard cutting the ground.
                Vector3 flat = Vector3.ProjectOnPlane(velocity, floorNormal);
                // When velocity is along the normal it has no sideways part, so the current
                // forward is used instead.
                if (flat.sqrMagnitude < 0.0001f)
                {
                    flat = Vector3.ProjectOnPlane(transform.forward, floorNormal);
                }
                if (flat.sqrMagnitude > 0.0001f)
                {
                    // Uses the surface normal as the up vector, so the shard lies flat on sloped
                    // ground too.
                    transform.rotation = Quaternion.LookRotation(flat.normalized, floorNormal);
                }
                velocity = Vector3.zero;
                spin = Vector3.zero;
            }

            private void Fade(float t)
            {
                if (!material)
                {
                    return;
                }
                // Alpha starts from 1 and falls as the eased window value rises; Hold and 1.0
                // bound that window over the normalised age t.
                float alpha = 1.0f - JujutsuEase.OutCubic(JujutsuEase.Window(t, Hold, 1.0f));
                JujutsuFxMaterials.SetEnvelope(material, colour, alpha, 1.6f);
            }

            private void OnDestroy()
            {
                // The mesh was built for this shard alone, so it is freed with it.
                if (mesh)
                {
                    Destroy(mesh);
                }
            }
        }
    }
}
