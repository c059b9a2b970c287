/*
 * Moves one shark projectile each fixed tick: it bends its heading toward the nearest enemy ahead,
 * sweeps for walls, rides over the ground, then checks for contact with an enemy. On a wall or
 * contact it pops once, with a blast on the server, an effect everywhere and then
 * self-destruction. Without a pop it disappears after 1.55 s. Init must run with the owner and
 * damage data before the first tick.
 */
using KisameSurvivor.Fx;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace KisameSurvivor.States
{
    // Tiburón de agua de Kisame. Steers toward enemies within a forward cone; pops on first contact or on a wall,
    // dealing server-side splash damage once.
    public class KisameWaterShark : MonoBehaviour
    {
        /// <summary>
        /// Shared by all sharks; Steer and TouchingEnemy each refill it within one call, with room
        /// for 16 colliders.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[16];

        private GameObject _attacker;
        private TeamIndex _team;
        private float _damageStat;
        private bool _crit;
        private Vector3 _dir;
        private bool _done;
        /// <summary>
        /// Lifetime in seconds; at 24 m/s this is about 37 m of travel.
        /// </summary>
        private float _life = 1.55f;

        public void Init(GameObject attacker, TeamIndex team, float damageStat, bool crit, Vector3 dir)
        {
            _attacker = attacker; _team = team; _damageStat = damageStat; _crit = crit;
            // A zero direction falls back to world forward, so LookRotation always gets a nonzero
            // vector.
            _dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
        }

        private void FixedUpdate()
        {
            // After Pop the tick does nothing while destruction is pending.
            if (_done) return;
            _life -= Time.fixedDeltaTime;

            Steer();
            float step = 24f * Time.fixedDeltaTime;

            // Terrain sweep: pop on a wall in the travel line, otherwise keep the shark above the ground under the
            // new spot (raise-only follow).
            var p = transform.position;
            if (Physics.SphereCast(p, 0.25f, _dir, out var blockHit, step, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                // Stops 0.1 m short of the wall contact, then pops.
                transform.position += _dir * Mathf.Max(0f, blockHit.distance - 0.1f);
                Pop();
                return;
            }
            Vector3 to = transform.position + _dir * step;
            Vector3 sweepFrom = to + Vector3.up * 3f;
            // Casts down 8 m from 3 m above the next spot and lifts the shark to 0.35 m above any
            // ground found, but never lowers it.
            if (Physics.Raycast(sweepFrom, Vector3.down, out var groundHit, 8f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                to.y = Mathf.Max(to.y, groundHit.point.y + 0.35f);
            transform.position = to;
            transform.rotation = Quaternion.LookRotation(_dir, Vector3.up);

            if (TouchingEnemy()) { Pop(); return; }
            if (_life <= 0f) Object.Destroy(gameObject);
        }

        private void Steer()
        {
            Vector3 bestPos = Vector3.zero;
            // Only targets within 18 m count, so the best distance starts at that radius.
            float bestSqr = 18f * 18f;
            int n = Physics.OverlapSphereNonAlloc(transform.position, 18f, Hits, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                var hb = Hits[i] ? Hits[i].GetComponent<HurtBox>() : null;
                if (!hb || !hb.healthComponent || !hb.healthComponent.alive) continue;
                if (!FriendlyFireManager.ShouldSplashHitProceed(hb.healthComponent, _team)) continue;
                // Cone test: the target must lie within about 69.5° of the heading, since the
                // cosine threshold is 0.35.
                if (Vector3.Dot((hb.healthComponent.body.corePosition - transform.position).normalized, _dir) < 0.35f) continue;
                float d = (hb.healthComponent.body.corePosition - transform.position).sqrMagnitude;
                if (d < bestSqr) { bestSqr = d; bestPos = hb.healthComponent.body.corePosition; }
            }
            if (bestPos == Vector3.zero) return;
            Vector3 to = bestPos - transform.position;
            // Vertical pull is cut to a quarter, so the shark mostly turns sideways.
            to.y *= 0.25f;
            if (to.sqrMagnitude < 0.01f) return;
            // Turns at most 1.7 radians per second toward the target.
            _dir = Vector3.RotateTowards(_dir, to.normalized, 1.7f * Time.fixedDeltaTime, 0f);
        }

        private bool TouchingEnemy()
        {
            // Contact radius is 0.9 m; allies are filtered out by the friendly-fire check.
            int n = Physics.OverlapSphereNonAlloc(transform.position, 0.9f, Hits, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                var hb = Hits[i] ? Hits[i].GetComponent<HurtBox>() : null;
                if (!hb || !hb.healthComponent || !hb.healthComponent.alive) continue;
                if (!FriendlyFireManager.ShouldSplashHitProceed(hb.healthComponent, _team)) continue;
                return true;
            }
            return false;
        }

        private void Pop()
        {
            _done = true;
            // Only the server deals the 3.4× blast; every instance shows the pop and destroys its
            // own copy.
            if (NetworkServer.active)
                new BlastAttack
                {
                    attacker = _attacker, inflictor = gameObject, teamIndex = _team,
                    position = transform.position, radius = 2.2f, baseDamage = _damageStat * 3.4f,
                    baseForce = 380f, bonusForce = Vector3.up * 120f, crit = _crit,
                    damageType = KisameSkillState.WithDamageSource(DamageType.Generic, DamageSource.Secondary),
                    falloffModel = BlastAttack.FalloffModel.None, procCoefficient = 0.8f,
                    damageColorIndex = DamageColorIndex.Default, attackerFiltering = AttackerFiltering.NeverHitSelf
                }.Fire();
            KisameFx.StormPop(transform.position, transform.rotation, 1f);
            Object.Destroy(gameObject);
        }
    }
}
