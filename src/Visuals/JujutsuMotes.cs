using System;
using GojoSatoruMod.Content;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // Small particle bursts and holds built in code. When a system cannot be built
    // this returns null, and a failure is logged once before the feature switches off.
    internal static class JujutsuMotes
    {
        private static AnimationCurve riseCurve;
        private static AnimationCurve flatCurve;
        private static bool failureLogged;
        private static bool darkWarned;

        /// <summary>
        /// One row of tuning per kind. Recipes, ramps and sizeCurves are all indexed by the kind's
        /// integer value, so the entries must follow the kind values, with one for each of the four
        /// slots.
        /// </summary>
        private sealed class Recipe
        {
            internal Vector2 Lifetime;       // seconds alive, min-max, picked per particle
            internal Vector2 Speed;          // launch speed in metres per second
            internal Vector2 Size;           // metres across at full strength
            internal Vector2 Growth;         // size multiplier key at birth, then at death
            internal float Gravity;
            internal float Drag;             // deceleration, strongest while fast
            internal float Rise;             // launch speed up the centre line
            internal float Radial;           // speed away from the centre line
            internal float Cone;             // degrees around the centre line
            internal float Scatter;          // 0 a neat beam, 1 fully random heading
            internal float Spin;             // degrees per second
            internal float Density;          // particles wanted per metre of radius
            internal int Floor;              // never fewer than this at the small end
            internal int MaxParticles;       // hard ceiling on particles alive
            internal float Glow;             // 0 smoke, anything above draws as additive light
            internal float Screen;           // cap on drawn size as a fraction of the screen
            internal float Stagger;          // extra burst this long after the first, 0 off

            internal bool Additive { get { return Glow > 0f; } }
        }

        private static readonly Recipe[] Recipes = new[]
        {
            new Recipe
            {
                Lifetime = new Vector2(0.85f, 2.1f), Speed = new Vector2(1.2f, 3.4f),
                Size = new Vector2(0.014f, 0.035f), Growth = new Vector2(1f, 0.22f),
                Gravity = 0.45f, Drag = 0.9f, Rise = 0.55f, Radial = 0.15f, Cone = 34f,
                Scatter = 0.35f, Spin = 0f,
                Density = 5f, Floor = 6, MaxParticles = 90, Glow = 1.6f, Screen = 0.5f,
                Stagger = 0.05f,
            },
            // Dust that slows fast and drifts on the air.
            new Recipe
            {
                Lifetime = new Vector2(0.7f, 1.6f), Speed = new Vector2(0.7f, 2f),
                Size = new Vector2(0.06f, 0.13f), Growth = new Vector2(0.55f, 1.8f),
                Gravity = 0.1f, Drag = 3.4f, Rise = 0.3f, Radial = 0.5f, Cone = 62f,
                Scatter = 0.5f, Spin = 42f,
                Density = 4f, Floor = 5, MaxParticles = 64, Glow = 0f, Screen = 0.8f,
                Stagger = 0.09f,
            },
            // Struck sparks.
            new Recipe
            {
                Lifetime = new Vector2(0.18f, 0.45f), Speed = new Vector2(3.2f, 7.5f),
                Size = new Vector2(0.010f, 0.022f), Growth = new Vector2(1f, 0.12f),
                Gravity = 1.35f, Drag = 0.25f, Rise = 0f, Radial = 0f, Cone = 20f,
                Scatter = 0.18f, Spin = 0f,
                Density = 7f, Floor = 8, MaxParticles = 80, Glow = 4.4f, Screen = 0.4f,
                Stagger = 0f,
            },
            new Recipe
            {
                Lifetime = new Vector2(1.8f, 3.6f), Speed = new Vector2(0.45f, 1.3f),
                Size = new Vector2(0.16f, 0.34f), Growth = new Vector2(0.5f, 2.4f),
                Gravity = -0.04f, Drag = 4.2f, Rise = 0.85f, Radial = 0.35f, Cone = 55f,
                Scatter = 0.45f, Spin = 26f,
                Density = 3f, Floor = 4, MaxParticles = 48, Glow = 0f, Screen = 1.2f,
                Stagger = 0.14f,
            },
        };

        // Ramps and growth curves are cached per kind rather than per burst.
        private static readonly Gradient[] ramps = new Gradient[4];
        private static readonly AnimationCurve[] sizeCurves = new AnimationCurve[4];

        // radius scales count, size and speed together.
        internal static void Burst(Vector3 position, Vector3 direction, Color colour, float radius, JujutsuMoteKind kind, int count = 0)
        {
            // After the first failure, every later burst and hold returns at once for the rest of
            // the session. Stop does not check this, so holds made before can still be wound down.
            if (failureLogged)
            {
                return;
            }
            try
            {
                var recipe = Recipes[(int)kind];
                var system = Build(kind, colour, radius, count, false);
                if (!system)
                {
                    return;
                }
                var transform = system.transform;
                transform.position = position;
                // A near-zero direction has no usable look rotation, so such bursts point straight
                // up instead.
                transform.rotation = direction.sqrMagnitude > 0.0001f
                    ? Quaternion.LookRotation(direction.normalized)
                    : Quaternion.LookRotation(Vector3.up);
                Launch(system);
                var main = system.main;
                // The object outlives the emission window plus the longest particle life plus a
                // margin. With Stagger 0.05 and lives up to 2.1 s, the duration is 0.1 and the
                // object goes at 0.1 + 2.1 + 0.35 = 2.55 s.
                GameObject.Destroy(system.gameObject, main.duration + recipe.Lifetime.y + 0.35f);
            }
            catch (Exception exception)
            {
                Fail(exception);
            }
        }

        // A hold, parented to a socket. Call Stop when the channel ends rather than
        // destroying it, so the last motes can finish where they are.
        internal static ParticleSystem Attach(Transform parent, Color colour, float radius, JujutsuMoteKind kind)
        {
            if (failureLogged || !parent)
            {
                return null;
            }
            try
            {
                var system = Build(kind, colour, radius, 0, true);
                if (!system)
                {
                    return null;
                }
                var transform = system.transform;
                transform.SetParent(parent, false);
                // Particle space is authored with y as the throw direction, so stand
                // the system up on the hand rather than pointing it at the wall.
                transform.localPosition = Vector3.zero;
                transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                transform.localScale = Vector3.one;
                Launch(system);
                return system;
            }
            catch (Exception exception)
            {
                Fail(exception);
                return null;
            }
        }

        // Stop emitting and let the few left live out their own life. The object is
        // detached first because its parent is often destroyed a moment after this is
        // called, which would otherwise take the straggling motes with it.
        internal static void Stop(ParticleSystem system)
        {
            if (!system)
            {
                return;
            }
            try
            {
                system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                var main = system.main;
                main.loop = false;
                // Systems built here set startLifetime as two constants, so constantMax is the
                // longest life a particle can still have. It is held to 0.1 to 12 s and given the
                // same 0.35 s margin as bursts.
                var remaining = Mathf.Clamp(main.startLifetime.constantMax, 0.1f, 12f) + 0.35f;
                var go = system.gameObject;
                if (go.transform.parent)
                {
                    // This keeps the world position, and with world simulation space the live
                    // particles stay put.
                    go.transform.SetParent(null, true);
                }
                GameObject.Destroy(go, remaining);
            }
            catch (Exception exception)
            {
                Fail(exception);
            }
        }

        private static ParticleSystem Build(JujutsuMoteKind kind, Color colour, float radius, int count, bool looping)
        {
            var recipe = Recipes[(int)kind];
            // Without an alpha-blended shader the smoke kinds are skipped, and that is
            // said once.
            if (!recipe.Additive && !JujutsuFxMaterials.CanDrawDark)
            {
                if (!darkWarned)
                {
                    darkWarned = true;
                    Plugin.Log?.LogWarning("motes: no alpha-blended shader dust=off smoke=off scope=session embers=ok sparks=ok");
                }
                return null;
            }
            // One budget slot is asked for per system. When none is free, the effect is dropped
            // without a log.
            if (JujutsuFxBudget.Available(JujutsuFxBudget.Kind.Motes, 1) < 1)
            {
                return null;
            }
            var go = new GameObject("JujutsuMotes" + kind);
            // Inactive while it is configured, otherwise the system starts emitting against
            // the defaults before anything can stop it.
            go.SetActive(false);
            var system = go.AddComponent<ParticleSystem>();
            Configure(system, recipe, kind, colour, radius, count, looping);
            // When no material can be made, the object is destroyed before it is registered with
            // the budget, so only dressed systems are counted.
            if (!Dress(system, recipe, kind, colour))
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }
            GojoSatoruMod.Visuals.JujutsuFxBudget.Register(go, GojoSatoruMod.Visuals.JujutsuFxBudget.Kind.Motes);
            return system;
        }

        private static void Configure(ParticleSystem system, Recipe recipe, JujutsuMoteKind kind, Color colour, float radius, int count, bool looping)
        {
            // Bigger effects get both more particles and slightly faster ones, within bounds.
            radius = Mathf.Max(0.2f, radius);
            // Radius is floored at 0.2 first. At radius 2, size is scaled by 2 and speed by 1.4,
            // and a recipe with Density 5 and Floor 6 wants round(10) + 6 = 16 particles. Speed
            // scale stays at 0.8 up to a radius of about 0.67 and reaches 4 near 7.8.
            var sizeScale = Mathf.Clamp(radius, 0.5f, 10f);
            var speedScale = Mathf.Clamp(0.5f + radius * 0.45f, 0.8f, 4f);
            var desired = count > 0 ? count : Mathf.RoundToInt(recipe.Density * radius) + recipe.Floor;
            // An explicit count is clamped to the same range as a computed one, so it never goes
            // below Floor or above MaxParticles.
            desired = Mathf.Clamp(desired, recipe.Floor, recipe.MaxParticles);

            var main = system.main;
            // Launch plays the system itself once it is switched on.
            main.playOnAwake = false;
            main.loop = looping;
            // The one-shot duration always runs 0.05 s past Stagger, so the second burst falls
            // inside it. It is never shorter than 0.1 s.
            main.duration = Mathf.Max(0.1f, recipe.Stagger + 0.05f);
            main.maxParticles = recipe.MaxParticles;
            main.startLifetime = new ParticleSystem.MinMaxCurve(recipe.Lifetime.x, recipe.Lifetime.y);
            main.startSpeed = new ParticleSystem.MinMaxCurve(recipe.Speed.x * speedScale, recipe.Speed.y * speedScale);
            main.startSize = new ParticleSystem.MinMaxCurve(
                Mathf.Max(0.02f, recipe.Size.x * sizeScale),
                Mathf.Max(0.03f, recipe.Size.y * sizeScale));
            main.gravityModifier = new ParticleSystem.MinMaxCurve(recipe.Gravity);
            // In world space the particles stay where they were emitted when the parent moves, and
            // Stop can detach the object without moving them.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startColor = StartColour(recipe, colour);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.stopAction = ParticleSystemStopAction.None;
            // One-shot bursts keep simulating off screen so they finish on time.
            main.cullingMode = looping ? ParticleSystemCullingMode.Automatic : ParticleSystemCullingMode.AlwaysSimulate;

            var emission = system.emission;
            emission.enabled = true;
            if (looping)
            {
                // A steady trickle that keeps about the wanted count alive.
                var life = Mathf.Max(0.15f, (recipe.Lifetime.x + recipe.Lifetime.y) * 0.5f);
                // Rate is count over mean life, which keeps about that many alive. For example, 16
                // wanted with lives of 0.85 to 2.1 s gives 16 / 1.475, about 10.8 per second.
                emission.rateOverTime = new ParticleSystem.MinMaxCurve(desired / life);
                // Holds emit by rate only, and the empty array clears any bursts.
                emission.SetBursts(new ParticleSystem.Burst[0]);
            }
            else
            {
                emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
                emission.SetBursts(BurstsFor(recipe, desired));
            }

            // Cone around the local axis, which the transform aims down the throw direction.
            var shape = system.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = recipe.Cone;
            // The emitter radius grows with the effect, with 0.05 m as the least. Radius 2 gives
            // 0.32 m.
            shape.radius = Mathf.Max(0.05f, radius * 0.16f);
            shape.radiusThickness = 1f;
            shape.randomDirectionAmount = recipe.Scatter;

            var velocity = system.velocityOverLifetime;
            if (recipe.Rise != 0f || recipe.Radial != 0f)
            {
                velocity.enabled = true;
                // World space, so y is world up whatever the system's rotation.
                velocity.space = ParticleSystemSimulationSpace.World;
                if (recipe.Rise != 0f)
                {
                    // Rises while it is young, then stops, because a vertical drift that
                    // never stops reads as dust falling off a shelf.
                    if (riseCurve == null)
                    {
                        riseCurve = JujutsuEase.Curve(t => 1f - JujutsuEase.InQuad(t), 8);
                    }
                    if (flatCurve == null)
                    {
                        flatCurve = AnimationCurve.Constant(0f, 1f, 0f);
                    }
                    // Unity requires x, y and z to use the same curve mode, so x and z get a curve
                    // scaled by zero rather than a plain constant.
                    velocity.x = new ParticleSystem.MinMaxCurve(0f, flatCurve);
                    velocity.z = new ParticleSystem.MinMaxCurve(0f, flatCurve);
                    velocity.y = new ParticleSystem.MinMaxCurve(recipe.Rise * speedScale, riseCurve);
                }
                if (recipe.Radial != 0f)
                {
                    // Radial speed gets 0.3 of the recipe value on top of speedScale. Radial 0.5
                    // at speedScale 1.4 gives 0.21 m/s.
                    velocity.radial = new ParticleSystem.MinMaxCurve(recipe.Radial * speedScale * 0.3f);
                }
            }

            var limit = system.limitVelocityOverLifetime;
            if (recipe.Drag > 0f)
            {
                limit.enabled = true;
                // High enough that the limit never engages, so this is pure drag.
                limit.limit = new ParticleSystem.MinMaxCurve(1000f);
                limit.dampen = 0f;
                limit.drag = new ParticleSystem.MinMaxCurve(recipe.Drag);
                // Drag also grows with particle size, so the larger motes slow sooner.
                limit.multiplyDragByParticleSize = true;
                // Faster particles feel more drag.
                limit.multiplyDragByParticleVelocity = true;
            }

            var size = system.sizeOverLifetime;
            size.enabled = true;
            // Start size is multiplied by a curve running from Growth.x to Growth.y. With (0.55,
            // 1.8), a mote is born at 0.55 of its start size and ends at 1.8.
            size.size = new ParticleSystem.MinMaxCurve(1f, SizeCurve(kind));

            var color = system.colorOverLifetime;
            color.enabled = true;
            color.color = new ParticleSystem.MinMaxGradient(Ramp(kind));

            if (recipe.Spin > 0f)
            {
                var rotation = system.rotationOverLifetime;
                rotation.enabled = true;
                // Rotation curves take radians. Each mote picks a rate between -Spin and Spin, so
                // motes turn either way.
                var spin = recipe.Spin * Mathf.Deg2Rad;
                rotation.z = new ParticleSystem.MinMaxCurve(-spin, spin);
            }
        }

        private static bool Dress(ParticleSystem system, Recipe recipe, JujutsuMoteKind kind, Color colour)
        {
            var go = system.gameObject;
            // Two materials, because smoke needs to darken and light needs to add.
            var material = recipe.Additive
                ? JujutsuFxMaterials.CreateLineMaterial("matJujutsuMotes" + kind, colour, recipe.Glow, JujutsuFxTextures.Spark)
                : JujutsuFxMaterials.CreateBlendedMaterial("matJujutsuMotes" + kind, colour, JujutsuFxTextures.Smoke);
            if (!material)
            {
                return false;
            }
            JujutsuFxMaterials.Claim(go, material);
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            if (!renderer)
            {
                renderer = go.AddComponent<ParticleSystemRenderer>();
            }
            renderer.sharedMaterial = material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.alignment = ParticleSystemRenderSpace.View;
            // Additive light adds up the same in any draw order, so only the blended smoke pays
            // for sorting by distance.
            renderer.sortMode = recipe.Additive ? ParticleSystemSortMode.None : ParticleSystemSortMode.Distance;
            renderer.maxParticleSize = recipe.Screen;
            renderer.minParticleSize = 0f;
            JujutsuFxMaterials.PrepareRenderer(renderer);
            return true;
        }

        private static void Launch(ParticleSystem system)
        {
            system.gameObject.SetActive(true);
            system.Play();
        }

        // Most of the burst goes out with the source and a smaller amount just after, so
        // the effect reads as one thing that went off rather than a single clean puff
        // followed by a quieter one. Skipped when there are too few particles for the
        // split to mean anything, or when the recipe does not want it.
        private static ParticleSystem.Burst[] BurstsFor(Recipe recipe, int count)
        {
            if (recipe.Stagger <= 0f || count < 8)
            {
                // Burst counts are shorts, and count never exceeds MaxParticles, which is at most
                // 90.
                return new[] { new ParticleSystem.Burst(0f, (short)count) };
            }
            // With 16 particles, 10 go out at once and 6 at Stagger. Below 8 particles the split
            // is skipped.
            var first = (short)Mathf.Max(1, Mathf.RoundToInt(count * 0.65f));
            var second = (short)Mathf.Max(1, count - first);
            return new[]
            {
                new ParticleSystem.Burst(0f, first),
                new ParticleSystem.Burst(recipe.Stagger, second),
            };
        }

        private static ParticleSystem.MinMaxGradient StartColour(Recipe recipe, Color colour)
        {
            // Smoke keeps to its own pale grey and ignores the colour. Light leans well
            // into the colour, because near white it stops showing against itself and
            // the burst reads as one flat puff.
            if (recipe.Additive)
            {
                // Each particle picks between the two colours. The second is white moved 55% of
                // the way toward the given colour.
                return new ParticleSystem.MinMaxGradient(Color.white, Color.Lerp(Color.white, colour, 0.55f));
            }
            return new ParticleSystem.MinMaxGradient(Color.white, new Color(0.72f, 0.72f, 0.78f, 1f));
        }

        // Shaped by hand: nothing at either end of the life, the body in the middle.
        // Built once per kind because this runs every burst.
        private static Gradient Ramp(JujutsuMoteKind kind)
        {
            int index = (int)kind;
            // Cached by the kind's integer value, which must be below the array size of 4.
            if (ramps[index] != null)
            {
                return ramps[index];
            }
            var gradient = new Gradient();
            switch (kind)
            {
                case JujutsuMoteKind.Ember:
                    // White for the first third, because a struck spark reads as light
                    // rather than a coloured dot, then it cools into orange.
                    gradient.SetKeys(
                        new[]
                        {
                            new GradientColorKey(Color.white, 0f),
                            new GradientColorKey(Color.white, 0.35f),
                            new GradientColorKey(new Color(1f, 0.45f, 0.18f), 0.75f),
                            new GradientColorKey(new Color(0.8f, 0.16f, 0.05f), 1f),
                        },
                        new[]
                        {
                            new GradientAlphaKey(0f, 0f),
                            new GradientAlphaKey(1f, 0.06f),
                            new GradientAlphaKey(0.85f, 0.6f),
                            new GradientAlphaKey(0f, 1f),
                        });
                    break;
                case JujutsuMoteKind.Dust:
                    gradient.SetKeys(
                        new[]
                        {
                            new GradientColorKey(Color.white, 0f),
                            new GradientColorKey(new Color(0.92f, 0.9f, 0.86f), 0.5f),
                            new GradientColorKey(new Color(0.72f, 0.7f, 0.68f), 1f),
                        },
                        new[]
                        {
                            new GradientAlphaKey(0f, 0f),
                            new GradientAlphaKey(0.55f, 0.12f),
                            new GradientAlphaKey(0.42f, 0.55f),
                            new GradientAlphaKey(0f, 1f),
                        });
                    break;
                case JujutsuMoteKind.Spark:
                    gradient.SetKeys(
                        new[]
                        {
                            new GradientColorKey(Color.white, 0f),
                            new GradientColorKey(Color.white, 0.55f),
                            new GradientColorKey(new Color(1f, 0.62f, 0.3f), 1f),
                        },
                        new[]
                        {
                            new GradientAlphaKey(1f, 0f),
                            new GradientAlphaKey(1f, 0.55f),
                            new GradientAlphaKey(0.9f, 0.86f),
                            new GradientAlphaKey(0f, 1f),
                        });
                    break;
                default:
                    gradient.SetKeys(
                        new[]
                        {
                            new GradientColorKey(new Color(0.85f, 0.85f, 0.88f), 0f),
                            new GradientColorKey(new Color(0.5f, 0.5f, 0.55f), 0.4f),
                            new GradientColorKey(new Color(0.22f, 0.22f, 0.26f), 1f),
                        },
                        new[]
                        {
                            new GradientAlphaKey(0f, 0f),
                            new GradientAlphaKey(0.62f, 0.18f),
                            new GradientAlphaKey(0.45f, 0.6f),
                            new GradientAlphaKey(0f, 1f),
                        });
                    break;
            }
            ramps[index] = gradient;
            return gradient;
        }

        private static AnimationCurve SizeCurve(JujutsuMoteKind kind)
        {
            int index = (int)kind;
            if (sizeCurves[index] != null)
            {
                return sizeCurves[index];
            }
            var recipe = Recipes[index];
            // Built once per kind from that kind's Growth pair.
            var curve = JujutsuEase.Curve(t => Mathf.LerpUnclamped(recipe.Growth.x, recipe.Growth.y, JujutsuEase.OutCubic(t)), 12);
            sizeCurves[index] = curve;
            return curve;
        }

        private static void Fail(Exception exception)
        {
            if (failureLogged)
            {
                return;
            }
            // This is set before logging, so only the first failure is written.
            failureLogged = true;
            Plugin.Log?.LogWarning($"motes: failed state=off gameplay=ok ex={exception}");
        }
    }
}
