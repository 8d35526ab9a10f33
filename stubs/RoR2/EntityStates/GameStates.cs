// Stand-in for the game's own skill states used by the built-in Commando, Mercenary, Beetle and fliers: plain bullets, melee overlaps, a dash, a blast, a fired projectile.
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace EntityStates
{
    public class BasicMeleeAttack : BaseSkillState
    {
        public string hitBoxGroupName = "";
        public float baseDuration = 0.6f;
        public float damageCoefficient = 2f;
        public float procCoefficient = 1f;
        public float forceMagnitude = 300f;
        public float hitStart = 0.3f;
        public float hitEnd = 0.6f;
        public string soundString = "";
        protected OverlapAttack overlapAttack;
        protected float duration;
        private bool fired;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / Mathf.Max(0.1f, attackSpeedStat);
            overlapAttack = CreateAttack(hitBoxGroupName, damageCoefficient);
            if (!string.IsNullOrEmpty(soundString)) Util.PlaySound(soundString, gameObject);
            StartAimMode(duration + 0.5f);
        }

        protected OverlapAttack CreateAttack(string groupName, float coefficient)
        {
            HitBoxGroup group = null;
            Transform model = GetModelTransform();
            if (model)
                foreach (HitBoxGroup candidate in model.GetComponents<HitBoxGroup>())
                    if (candidate.groupName == groupName) { group = candidate; break; }
            return new OverlapAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                damage = coefficient * damageStat,
                procCoefficient = procCoefficient,
                isCrit = RollCrit(),
                hitBoxGroup = group,
                forceVector = characterDirection ? characterDirection.forward * forceMagnitude : Vector3.zero,
                damageType = DamageTypeCombo.GenericPrimary,
            };
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!fired && fixedAge >= duration * hitStart)
            {
                if (isAuthority && overlapAttack != null) overlapAttack.Fire();
                if (fixedAge >= duration * hitEnd) fired = true;
            }
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}

namespace EntityStates.BeetleMonster
{
    public class HeadbuttState : BaseState
    {
        public static float baseDuration = 1.5f;
        public static float damageCoefficient = 2f;
        public static float forceMagnitude = 600f;
        private OverlapAttack attack;
        private float duration;

        public override void OnEnter() => On.EntityStates.BeetleMonster.HeadbuttState.RunOnEnter(s => s.OnEnterOwn(), this);

        private void OnEnterOwn()
        {
            base.OnEnter();
            duration = baseDuration / Mathf.Max(0.1f, attackSpeedStat);
            PlayCrossfade("Body", "Headbutt", "Headbutt.playbackRate", duration, 0.1f);
            Util.PlaySound("Play_beetle_worker_attack", gameObject);
            HitBoxGroup group = null;
            Transform model = GetModelTransform();
            if (model)
                foreach (HitBoxGroup candidate in model.GetComponents<HitBoxGroup>())
                    if (candidate.groupName == "Headbutt") { group = candidate; break; }
            attack = new OverlapAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                damage = damageCoefficient * damageStat,
                hitBoxGroup = group,
                isCrit = RollCrit(),
                forceVector = (characterDirection ? characterDirection.forward : transform.forward) * forceMagnitude,
            };
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (isAuthority && attack != null && fixedAge >= duration * 0.35f && fixedAge <= duration * 0.65f) attack.Fire();
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    public class SpawnState : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= 1f && isAuthority) outer.SetNextStateToMain();
        }
    }
}

namespace EntityStates.Commando.CommandoWeapon
{
    public class FirePistol2 : BaseSkillState
    {
        public static float baseDuration = 0.25f;
        public static float damageCoefficient = 1f;
        public static float force = 150f;
        private float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / Mathf.Max(0.1f, attackSpeedStat);
            Ray aimRay = GetAimRay();
            StartAimMode(aimRay, 3f);
            // This stub always fires from the left pistol, with the left animation and
            // "MuzzleLeft". The game's FirePistol2 alternates between the left and right pistols
            // on each shot.
            PlayAnimation("Gesture Additive, Left", "FirePistol, Left");
            Util.PlaySound("Play_commando_M1", gameObject);
            if (isAuthority)
                new BulletAttack
                {
                    owner = gameObject,
                    weapon = gameObject,
                    origin = aimRay.origin,
                    aimVector = aimRay.direction,
                    damage = damageCoefficient * damageStat,
                    force = force,
                    isCrit = RollCrit(),
                    procCoefficient = 1f,
                    damageType = DamageTypeCombo.GenericPrimary,
                    muzzleName = "MuzzleLeft",
                    maxDistance = 200f,
                }.Fire();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    public class FireFMJ : BaseSkillState
    {
        public static float baseDuration = 0.5f;
        public static float damageCoefficient = 3f;
        private float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / Mathf.Max(0.1f, attackSpeedStat);
            Ray aimRay = GetAimRay();
            StartAimMode(aimRay, 2f);
            Util.PlaySound("Play_commando_M2", gameObject);
            if (isAuthority)
                new BulletAttack
                {
                    owner = gameObject,
                    weapon = gameObject,
                    origin = aimRay.origin,
                    aimVector = aimRay.direction,
                    damage = damageCoefficient * damageStat,
                    force = 400f,
                    isCrit = RollCrit(),
                    radius = 0.5f,
                    stopperMask = LayerIndex.world.mask,
                    damageType = DamageTypeCombo.GenericSecondary,
                    maxDistance = 200f,
                }.Fire();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    public class FireBarrage : BaseSkillState
    {
        public static int baseBulletCount = 6;
        public static float baseDurationBetweenShots = 0.12f;
        public static float damageCoefficient = 1f;
        private int fired;
        private float timer;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            timer -= Time.fixedDeltaTime;
            int total = Mathf.Max(1, Mathf.RoundToInt(baseBulletCount * attackSpeedStat));
            if (timer <= 0f && fired < total)
            {
                timer += baseDurationBetweenShots / Mathf.Max(0.1f, attackSpeedStat);
                fired++;
                Ray aimRay = GetAimRay();
                StartAimMode(aimRay, 2f);
                Util.PlaySound("Play_commando_R", gameObject);
                if (isAuthority)
                    new BulletAttack
                    {
                        owner = gameObject,
                        weapon = gameObject,
                        origin = aimRay.origin,
                        aimVector = aimRay.direction,
                        damage = damageCoefficient * damageStat,
                        force = 100f,
                        isCrit = RollCrit(),
                        damageType = DamageTypeCombo.GenericSpecial | DamageType.Stun1s,
                        maxDistance = 200f,
                    }.Fire();
            }
            if (fired >= total && timer <= 0f && isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}

namespace EntityStates.Commando
{
    public class DodgeState : BaseState
    {
        public static float duration = 0.4f;
        public static float initialSpeedCoefficient = 5f;
        public static float finalSpeedCoefficient = 2.5f;
        private Vector3 direction;

        public override void OnEnter()
        {
            base.OnEnter();
            Util.PlaySound("Play_commando_shift", gameObject);
            Vector3 move = inputBank ? inputBank.moveVector : Vector3.zero;
            if (move.sqrMagnitude < 0.0001f) move = characterDirection ? characterDirection.forward : transform.forward;
            move.y = 0f;
            direction = move.normalized;
            if (characterDirection) characterDirection.forward = direction;
            PlayAnimation("Body", "DodgeForward");
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            float speed = moveSpeedStat * Mathf.Lerp(initialSpeedCoefficient, finalSpeedCoefficient, fixedAge / duration);
            if (characterMotor) characterMotor.rootMotion += direction * speed * Time.fixedDeltaTime;
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }
}

namespace EntityStates.Merc.Weapon
{
    public class GroundLight2 : BasicMeleeAttack
    {
        public GroundLight2()
        {
            hitBoxGroupName = "Sword";
            baseDuration = 0.5f;
            damageCoefficient = 1.3f;
            soundString = "Play_merc_sword_swing";
        }
    }
}

namespace EntityStates.Merc
{
    public class WhirlwindGround : BasicMeleeAttack
    {
        private bool second;

        public WhirlwindGround()
        {
            hitBoxGroupName = "Whirlwind";
            baseDuration = 0.8f;
            damageCoefficient = 2f;
            hitStart = 0.2f;
            hitEnd = 0.4f;
            soundString = "Play_merc_sword_swing";
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!second && fixedAge >= duration * 0.6f && isAuthority)
            {
                second = true;
                CreateAttack(hitBoxGroupName, damageCoefficient).Fire();
            }
        }
    }

    public class Assaulter2 : BasicMeleeAttack
    {
        private Vector3 dashDirection;

        public Assaulter2()
        {
            hitBoxGroupName = "Assaulter";
            baseDuration = 0.35f;
            damageCoefficient = 3f;
            hitStart = 0f;
            hitEnd = 1f;
            soundString = "Play_merc_shift_start";
        }

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration;
            dashDirection = inputBank ? inputBank.aimDirection : transform.forward;
        }

        public override void FixedUpdate()
        {
            if (characterMotor)
            {
                characterMotor.rootMotion += dashDirection * moveSpeedStat * 6f * Time.fixedDeltaTime;
                characterMotor.velocity = Vector3.zero;
            }
            base.FixedUpdate();
        }
    }

    public class Evis : BaseState
    {
        public static float duration = 1.5f;
        public static float damageCoefficient = 1.1f;
        public static float damageFrequency = 7f;
        public static float radius = 16f;
        private float stopwatch;

        public override void OnEnter()
        {
            base.OnEnter();
            Util.PlaySound("Play_merc_R_start", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            stopwatch += Time.fixedDeltaTime;
            float interval = 1f / (damageFrequency * Mathf.Max(0.1f, attackSpeedStat));
            // Each interval, one blast hits everything in the radius around the body. The game's
            // Eviscerate instead picks a single nearby target for each hit.
            while (stopwatch >= interval)
            {
                stopwatch -= interval;
                if (isAuthority)
                    new BlastAttack
                    {
                        attacker = gameObject,
                        inflictor = gameObject,
                        teamIndex = GetTeam(),
                        position = characterBody ? characterBody.corePosition : transform.position,
                        radius = radius,
                        baseDamage = damageCoefficient * damageStat,
                        crit = RollCrit(),
                        falloffModel = BlastAttack.FalloffModel.None,
                        damageType = DamageTypeCombo.GenericSpecial,
                        attackerFiltering = AttackerFiltering.NeverHitSelf,
                    }.Fire();
            }
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }
}

namespace EntityStates
{
    public class GenericProjectileBaseState : BaseState
    {
        public GameObject projectilePrefab;
        public float baseDuration = 1f;
        public float damageCoefficient = 1f;
        public float force = 100f;
        private float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / Mathf.Max(0.1f, attackSpeedStat);
            Ray aimRay = GetAimRay();
            StartAimMode(aimRay, 2f);
            // The projectile is fired at once on entering this state. The game's
            // GenericProjectileBaseState can wait a delay, scaled by attack speed, and fires from
            // FixedUpdate once that delay has passed.
            if (isAuthority)
                ProjectileManager.instance.FireProjectile(projectilePrefab, aimRay.origin, Quaternion.LookRotation(aimRay.direction), gameObject,
                    damageCoefficient * damageStat, force, RollCrit());
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}

namespace EntityStates.FlyingVermin.Weapon
{
    public class Spit : GenericProjectileBaseState
    {
        public Spit() { projectilePrefab = StandInContent.Find("VerminSpitProjectile"); damageCoefficient = 1.5f; }
    }
}

namespace EntityStates.GreaterWispMonster
{
    public class FireCannons : GenericProjectileBaseState
    {
        public FireCannons() { projectilePrefab = StandInContent.Find("WispCannon"); damageCoefficient = 3f; baseDuration = 1.5f; force = 400f; }
    }
}
