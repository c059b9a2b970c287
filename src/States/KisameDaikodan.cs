/*
 * A projectile that flies straight, destroys enemy projectiles it overlaps, and grows from the
 * number it destroys and from its age. It detonates when it hits world geometry, touches a living
 * enemy hurtbox, or reaches its lifetime. Init must be called after the component is added to set
 * attacker, team, damage and direction. The growth scale sets the collision radii, the visual
 * size, and the blast's radius and damage.
 */
using KisameSurvivor.Audio;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace KisameSurvivor.States
{
    public class KisameDaikodan : MonoBehaviour
    {
        GameObject _attacker;
        TeamIndex _team;
        float _damageStat;
        bool _crit;
        Vector3 _dir;
        float _scale = 1f;
        float _age;
        const float Life = 2.2f;
        const float Speed = 16f;
        /// <summary>
        /// One static buffer shared by every instance and by both overlap queries. Hits past 24 are
        /// dropped.
        /// </summary>
        static readonly Collider[] Hits = new Collider[24];
        int _eaten;
        bool _done;
        /// <summary>
        /// Multiplies only the rendered size. Collision radii use _scale alone.
        /// </summary>
        public float VisualScale = 1.7f;

        public void Init(GameObject attacker, TeamIndex team, float damageStat, bool crit, Vector3 dir)
        {
            _attacker = attacker;
            _team = team;
            _damageStat = damageStat;
            _crit = crit;
            // A zero direction falls back to world forward.
            _dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
        }

        public void FixedUpdate()
        {
            // Destroy runs at the end of the frame, so this keeps a detonated instance from acting
            // again before it is removed.
            if (_done)
            {
                return;
            }
            _age += Time.fixedDeltaTime;
            EatProjectiles();
            // Example: 2 projectiles eaten at age 1.0 gives 1 + 0.3 + 0.22 = 1.52. The cap is 2.5.
            _scale = Mathf.Min(2.5f, 1f + _eaten * 0.15f + _age * 0.22f);
            transform.localScale = Vector3.one * (VisualScale * _scale);
            float step = Speed * Time.fixedDeltaTime;
            float radius = 0.45f * _scale;
            // The sphere cast covers this step plus 0.05. On a hit, the projectile moves to 0.2
            // short of the surface and then detonates.
            if (Physics.SphereCast(transform.position, radius, _dir, out RaycastHit hit, step + 0.05f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                transform.position += _dir * Mathf.Max(0f, hit.distance - 0.2f);
                Detonate();
                return;
            }
            transform.position += _dir * step;
            transform.rotation = Quaternion.LookRotation(_dir, Vector3.up);
            if (TouchingEnemy())
            {
                Detonate();
                return;
            }
            if (_age >= Life)
            {
                Detonate();
            }
        }

        bool TouchingEnemy()
        {
            // Dead targets, and targets the friendly-fire rule rejects for this team, do not
            // trigger detonation.
            int n = Physics.OverlapSphereNonAlloc(transform.position, 1.2f * _scale, Hits, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                HurtBox hb = Hits[i] ? Hits[i].GetComponent<HurtBox>() : null;
                if (hb && hb.healthComponent && hb.healthComponent.alive && FriendlyFireManager.ShouldSplashHitProceed(hb.healthComponent, _team))
                {
                    return true;
                }
            }
            return false;
        }

        void EatProjectiles()
        {
            // Only the server destroys and counts projectiles. On other instances _eaten stays 0,
            // so growth there comes from age alone.
            if (!NetworkServer.active) return;
            int n = Physics.OverlapSphereNonAlloc(transform.position, 1.15f * _scale, Hits, LayerIndex.projectile.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                if (!Hits[i]) continue;
                ProjectileController p = Hits[i].GetComponentInParent<ProjectileController>();
                // Projectiles with no team filter, from the same team, or owned by the attacker
                // are left alone.
                if (!p || !p.teamFilter || p.teamFilter.teamIndex == _team) continue;
                if (p.owner && _attacker && p.owner == _attacker) continue;
                _eaten++;
                Destroy(p.gameObject);
            }
        }

        void Detonate()
        {
            if (_done) return;
            _done = true;
            // Scale 1 to 2.5 maps to t 0 to 1, so the coefficient runs from 12 to 17.5. Example:
            // scale 1.52 gives t ≈ 0.35 and a coefficient of about 13.9.
            float t = Mathf.Clamp01((_scale - 1f) / 1.5f);
            float coeff = 12f + 5.5f * t;
            // Only the server fires the blast. The effects and sound below play on every instance.
            if (NetworkServer.active)
            {
                new BlastAttack
                {
                    attacker = _attacker,
                    inflictor = gameObject,
                    teamIndex = _team,
                    position = transform.position,
                    radius = 5.5f * _scale,
                    baseDamage = _damageStat * coeff,
                    baseForce = 1400f,
                    bonusForce = Vector3.up * 500f,
                    crit = _crit,
                    damageType = KisameSkillState.WithDamageSource(DamageType.Generic, DamageSource.Special),
                    falloffModel = BlastAttack.FalloffModel.None,
                    procCoefficient = 1f,
                    damageColorIndex = DamageColorIndex.Default,
                    attackerFiltering = AttackerFiltering.NeverHitSelf
                }.Fire();
            }
            Fx.KisameEffect.Spawn("great", "End", transform.position, transform.rotation, 0.6f * _scale, false);
            Fx.KisameFx.StormPop(transform.position, transform.rotation, 2.6f * _scale);
            KisameAudio.Sfx("burst", 2, 1f, transform.position);
            Fx.KisameEffect.Spawn("mptc04", "Play", transform.position, transform.rotation, 0.7f * _scale, false);
            KisamePlugin.Log.LogInfo($"[Kisame] Daikodan burst scale={_scale:0.00} eaten={_eaten} coeff={coeff:0.00}");
            Destroy(gameObject);
        }
    }
}
