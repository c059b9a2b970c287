/*
 * Skill states for a survivor are built on a shared base that flattens aim, gathers distinct
 * living, non-self, team-filtered targets in a sphere into a reused list, and fires flat-damage
 * blast attacks. The base also offers a slow and a Drain check that read that list. Each skill
 * scales clip timings from KisameClipData by a rate tied to attack speed and plays the clip on the
 * model controller. It fires its hit or projectile once fixedAge passes the scaled hit mark. The
 * primary combo stores its step on a KisameComboTracker component on the body, so separate entries
 * advance through the four clips. Projectiles are spawned objects that receive KisameWaterShark or
 * KisameDaikodan components.
 */
using System.Collections.Generic;
using KisameSurvivor.Model;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;

namespace KisameSurvivor.States
{
    // Base de los estados de habilidad de Kisame: aim aplanado y recogida de golpes por overlap.
    public abstract class KisameSkillState : BaseSkillState
    {
        /// <summary>
        /// Static, so every instance of every derived state shares it; CollectHits refills it and
        /// copies what it keeps into _hit, so its contents only mean anything during one call. Room
        /// for 32 colliders; the NonAlloc query returns no more than that.
        /// </summary>
        private static readonly Collider[] Overlap = new Collider[32];
        /// <summary>
        /// Targets from the most recent CollectHits call, one entry per HealthComponent; SlowAround
        /// and TouchedDrained read it, so they reflect whichever call ran last.
        /// </summary>
        protected readonly List<HealthComponent> _hit = new List<HealthComponent>(8);

        /// <summary>
        /// Null when the model transform is missing or has no controller, which is why callers use
        /// ?. or a truthiness check.
        /// </summary>
        protected KisameModelController Model;

        public override void OnEnter()
        {
            base.OnEnter();
            var t = GetModelTransform();
            Model = t ? t.GetComponent<KisameModelController>() : null;
        }

        // Direccion de disparo aplanada y normalizada, sin componente vertical.
        protected Vector3 FlatAim()
        {
            // Falls back first to the body's facing and then to world forward, so callers get a
            // unit horizontal vector even when aiming straight up or down. Example: aim (0,1,0)
            // flattens to zero length, so the character's forward is used.
            Vector3 v = GetAimRay().direction;
            v.y = 0f;
            if (v.sqrMagnitude < 0.0001f)
                v = characterDirection ? characterDirection.forward : transform.forward;
            // The facing vector may have a vertical part too, so it is flattened again before the
            // final length check.
            v.y = 0f;
            return v.sqrMagnitude < 0.0001f ? Vector3.forward : v.normalized;
        }

        /// <summary>
        /// Overlaps entity-precise hurtbox colliders, including triggers, and keeps each living
        /// HealthComponent whose body is not the caster and that the friendly-fire rules allow for
        /// this team. Returns the number of distinct targets; with nothing found, _hit ends up
        /// empty and 0 is returned.
        /// </summary>
        protected int CollectHits(Vector3 center, float radius)
        {
            _hit.Clear();
            int n = Physics.OverlapSphereNonAlloc(center, radius, Overlap, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            var team = GetTeam();
            for (int i = 0; i < n; i++)
            {
                var hb = Overlap[i] ? Overlap[i].GetComponent<HurtBox>() : null;
                if (!hb || !hb.healthComponent || !hb.healthComponent.alive || hb.healthComponent.body == characterBody) continue;
                if (!FriendlyFireManager.ShouldSplashHitProceed(hb.healthComponent, team)) continue;
                // Several hurtboxes of one creature collapse into a single entry here.
                if (!_hit.Contains(hb.healthComponent)) _hit.Add(hb.healthComponent);
            }
            return _hit.Count;
        }

        /// <summary>
        /// Tags a damage type with the skill slot it came from; static so the projectile components
        /// can tag their own blasts.
        /// </summary>
        public static DamageTypeCombo WithDamageSource(DamageType type, DamageSource source)
            => new DamageTypeCombo(type, DamageTypeExtended.Generic, source);

        /// <summary>
        /// Slot tag that Blast uses; derived states override it so their damage counts as
        /// Secondary, Utility or Special.
        /// </summary>
        protected virtual DamageSource Source => DamageSource.Primary;

        /// <summary>
        /// Flat sphere hit with no falloff: damage is damageStat × coefficient, plus an upward
        /// bonus force of 20% of the push. Example: damageStat 12 and coefficient 2.4 give 28.8 per
        /// target, and force 90 adds an upward 18. Crit is rolled once for the whole blast.
        /// </summary>
        protected void Blast(Vector3 center, float radius, float coefficient, float force, float proc)
        {
            new BlastAttack
            {
                attacker = gameObject, inflictor = gameObject, teamIndex = GetTeam(),
                position = center, radius = radius, baseDamage = damageStat * coefficient,
                baseForce = force, bonusForce = Vector3.up * (force * 0.2f), crit = RollCrit(),
                damageType = WithDamageSource(DamageType.Generic, Source), falloffModel = BlastAttack.FalloffModel.None,
                procCoefficient = proc, damageColorIndex = DamageColorIndex.Default,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            }.Fire();
        }

        // Applies the slow buff to everything in the radius; the buff itself is only added on the server.
        protected void SlowAround(Vector3 center, float radius, float seconds)
        {
            // Runs on every caller so _hit is refreshed even on clients for TouchedDrained; only
            // adding the buff is server-gated.
            CollectHits(center, radius);
            if (!NetworkServer.active || !KisameSkills.SlowBuff) return;
            for (int i = 0; i < _hit.Count; i++)
            {
                var body = _hit[i] ? _hit[i].body : null;
                if (body) body.AddTimedBuff(KisameSkills.SlowBuff, seconds);
            }
        }

        // Whether any of the collected targets carries the Drain buff.
        protected bool TouchedDrained()
        {
            // Reads _hit as left by the last CollectHits or SlowAround; returns false when the
            // Drain buff is not set.
            if (!KisameSkills.DrainBuff) return false;
            for (int i = 0; i < _hit.Count; i++)
            {
                var body = _hit[i] ? _hit[i].body : null;
                if (body && body.HasBuff(KisameSkills.DrainBuff)) return true;
            }
            return false;
        }

    }

    // Samehada — el ataque básico. Cuatro tajos encadenados; el cuarto es el remate.
    public class SamehadaCombo : KisameSkillState
    {
        /// <summary>
        /// Base clip playback rate before attack speed is applied.
        /// </summary>
        private const float ClipSpeed = 1.9f;
        private static readonly string[] Clips = { "Primary1", "Primary2", "Primary3", "Primary4" };
        /// <summary>
        /// Damage coefficient per combo step, indexed by _step; the fourth entry is the finisher.
        /// </summary>
        private static readonly float[] Coeffs = { 2.4f, 2.4f, 1.45f, 4.4f };

        /// <summary>
        /// _step is this swing's combo index; _next is the index of the next hit mark still to
        /// fire.
        /// </summary>
        private int _step, _next;
        private float _speed, _duration;
        /// <summary>
        /// Seconds after entry at which each hit of the clip lands, already divided by _speed.
        /// </summary>
        private float[] _marks;
        private bool _chained;
        private KisameComboTracker _tracker;

        public override void OnEnter()
        {
            base.OnEnter();
            // The tracker lives on the body and outlives each state instance, so combo progress
            // carries across separate entries.
            _tracker = GetComponent<KisameComboTracker>() ?? gameObject.AddComponent<KisameComboTracker>();
            // If the expire time set by the last swing's exit has passed, the combo restarts at
            // the first clip.
            if (Time.time > _tracker.Expire) _tracker.Step = 0;
            _step = _tracker.Step;
            // Advanced before this swing plays; the modulo wraps 3 back to 0, so the swing after
            // the finisher starts over.
            _tracker.Step = (_step + 1) % Clips.Length;

            // Attack speed below 0.8 counts as 0.8. Example: attackSpeedStat 1.5 gives speed 2.85,
            // so a 1.9 s clip lasts about 0.67 s.
            _speed = ClipSpeed * Mathf.Max(0.8f, attackSpeedStat);
            string clip = Clips[_step];
            _duration = Data.KisameClipData.Duration(clip) / _speed;
            var hits = Data.KisameClipData.Hits(clip);
            _marks = new float[hits.Length];
            for (int i = 0; i < hits.Length; i++) _marks[i] = hits[i] / _speed;

            Model?.PlayAction(clip, _duration, _speed);
            // Keeps the character facing the aim for 0.3 s past the clip end.
            StartAimMode(GetAimRay(), _duration + 0.3f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Allows walking at 75% speed while swinging and turns the body toward the flattened
            // aim.
            if (isAuthority && characterMotor && inputBank)
                characterMotor.moveDirection = inputBank.moveVector * 0.75f;
            if (isAuthority && characterDirection)
                characterDirection.moveVector = FlatAim();

            while (_next < _marks.Length && fixedAge >= _marks[_next]) Swing(_next++);
            // The hit marks above run on every instance, but Swing only deals damage under
            // authority; state changes are authority-only.
            if (!isAuthority) return;

            // Holding primary in the last 20% of the clip chains into a new instance, which reads
            // the tracker step already advanced; the finisher never chains and plays out fully.
            if (fixedAge >= _duration * 0.8f && inputBank && inputBank.skill1.down && _step < Clips.Length - 1)
            {
                // Lets OnExit skip the sheath clip when chaining.
                _chained = true;
                outer.SetNextState(new SamehadaCombo());
            }
            else if (fixedAge >= _duration)
                outer.SetNextStateToMain();
        }

        private void Swing(int hitNo)
        {
            // Step 3 is the finisher: further reach, a wider sphere, more push and full proc.
            bool finisher = _step == 3;
            Audio.KisameAudio.Sfx("swing", 5, finisher ? 0.95f : 0.8f, transform.position);
            Audio.KisameAudio.Sfx("cloth", 2, 0.5f, transform.position);
            if (finisher) Audio.KisameAudio.Voice("atk_m", 4, 1f, 0.2f, 0.9f, transform.position);
            else if (hitNo == 0) Audio.KisameAudio.Voice("atk_s", 4, 0.75f, 0.35f, 0.85f, transform.position);

            // The sphere sits ahead at about chest height; for the finisher the center is 2.1 m
            // forward and 1.15 m up, with a radius of 2.9.
            Vector3 center = transform.position + FlatAim() * (finisher ? 2.1f : 1.8f) + Vector3.up * 1.15f;
            float radius = finisher ? 2.9f : 2.4f;
            if (isAuthority)
            {
                // CollectHits here only decides whether hit sound and effects play; the damage
                // comes from Blast, which runs its own target search.
                int n = CollectHits(center, radius);
                if (n > 0)
                {
                    Audio.KisameAudio.Sfx("hit", 3, finisher? 1f : 0.85f, center);
                    Fx.KisameFx.StormHit(center, FlatAim(), finisher ? 1.4f : 1f);
                    Fx.KisameFx.Droplets(center, finisher ? 1.3f : 0.8f, finisher ? 30 : 16);
                }
                Blast(center, radius, Coeffs[_step], finisher ? 260f : 90f, finisher ? 1f : 0.7f);
                // A short lunge along the aim on each hit, stronger on the finisher.
                if (characterMotor) characterMotor.velocity = FlatAim() * (finisher ? 6f : 2.5f);
            }
        }

        public override void OnExit()
        {
            // The 1.1 s window to continue the combo starts when this swing ends.
            if (_tracker) _tracker.Expire = Time.time + 1.1f;
            // Sheathes only when a non-finisher swing ends without chaining.
            if (!_chained && _step < Clips.Length - 1) Model?.PlayAction("Sheath", 0.3f, 1.4f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    // Estado del combo: pasado un tiempo sin el siguiente golpe, el combo vuelve a empezar.
    public sealed class KisameComboTracker : MonoBehaviour { public int Step; public float Expire; }

    // Water Shark Bomb. Tres tiburones salen a la vez y siguen a quien tienen a mano.
    public class WaterSharkBomb : KisameSkillState
    {
        private float _duration, _speed;
        private float _mark;
        private bool _fired;

        protected override DamageSource Source => DamageSource.Secondary;

        public override void OnEnter()
        {
            base.OnEnter();
            // Clip rate is 1.5 times attack speed, floored at 0.8; the hit mark is the clip's
            // first hit time scaled the same way.
            _speed = 1.5f * Mathf.Max(0.8f, attackSpeedStat);
            _duration = Data.KisameClipData.Duration("Secondary") / _speed;
            _mark = Data.KisameClipData.Hits("Secondary")[0] / _speed;
            Model?.PlayAction("Secondary", _duration, _speed);
            StartAimMode(GetAimRay(), 0.8f);
            Audio.KisameAudio.Voice("jutsu", 1, 1f, 0.3f, 0.95f, transform.position);
            KisamePlugin.Log.LogInfo("[Kisame] Water Shark Bomb");
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Fires once on every instance, so each one spawns its own shark objects; the sharks
            // deal damage only on the server.
            if (!_fired && fixedAge >= _mark)
            {
                _fired = true;
                LooseSharks();
            }
            // Control returns at 90% of the clip, so the hit mark must fall before that point or
            // the sharks never fire.
            if (isAuthority && fixedAge >= _duration * 0.9f) outer.SetNextStateToMain();
        }

        private void LooseSharks()
        {
            // Sharks spawn from the hand when a model controller exists, otherwise from the body
            // center, then move 0.8 m forward and 0.15 m up.
            Vector3 origin = Model ? Model.HandPosition() : characterBody.corePosition;
            origin += FlatAim() * 0.8f + Vector3.up * 0.15f;
            Audio.KisameAudio.Sfx("throw", 2, 0.9f, origin);

            // Three sharks fan out at -20°, 0° and 20° around the flattened aim.
            float[] offsets = { -20f, 0f, 20f };
            for (int i = 0; i < offsets.Length; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, offsets[i], 0f) * FlatAim();
                // The bundle effect is tried first; if it returns null, the fallback shark visual
                // is used.
                var go = Fx.KisameEffect.Spawn("bomb", "Fly", origin, Quaternion.LookRotation(dir, Vector3.up), 0.42f, true)
                         ?? Fx.KisameFx.SpawnShark(origin, Quaternion.LookRotation(dir, Vector3.up), 0.9f);
                var shark = go.AddComponent<KisameWaterShark>();
                // Each shark rolls its own crit.
                shark.Init(gameObject, GetTeam(), damageStat, RollCrit(), dir);
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    // Water Body. Un dash corto hacia delante: todo lo que se cruza recibe la mordida y el slow. Si toca a un
    // objetivo con Drain, devuelve la carga al terminar.
    public class WaterBodyDash : KisameSkillState
    {
        /// <summary>
        /// Distance caps real travel; Duration times the clip. FixedUpdate also ends the dash after
        /// 0.6 s.
        /// </summary>
        public const float Distance = 18f, Duration = 0.5f;
        private const float DamageCoefficient = 3.4f, HitRadius = 2.4f;

        private Vector3 _dir, _last;
        private float _traveled;
        private float _slowTick;
        private float _splashTick;
        private bool _refund;
        private HurtBoxGroup _hurtGroup;
        private bool _hurtCounted;
        /// <summary>
        /// Creatures already bitten during this dash, so StrikePassedEnemies damages each one at
        /// most once.
        /// </summary>
        private readonly HashSet<HealthComponent> _passed = new HashSet<HealthComponent>();
        private int _struck;

        protected override DamageSource Source => DamageSource.Utility;

        public override void OnEnter()
        {
            base.OnEnter();
            _dir = FlatAim();
            _last = transform.position;
            // Playback rate chosen so the whole Utility clip fits into Duration.
            Model?.PlayAction("Utility", Duration, Data.KisameClipData.Duration("Utility") / Duration);
            Audio.KisameAudio.Voice("dash", 3, 0.9f, 0.3f, 0.9f, transform.position);
            Audio.KisameAudio.Sfx("dive", 1, 0.85f, transform.position);
            Audio.KisameAudio.Sfx("dash", 2, 0.8f, transform.position);
            Fx.KisameFx.StormDash(transform.position, _dir);

            // Untargetable for the burst: every hurtbox deactivates, single targeted shots miss,
            // while anything inside the swell still takes the bite.
            var model = GetModelTransform();
            _hurtGroup = model ? model.GetComponent<HurtBoxGroup>() : null;
            if (_hurtGroup)
            {
                // A counter rather than a flag, so other sources that disable hurtboxes stack with
                // it; OnExit decrements only if this state incremented.
                _hurtGroup.hurtBoxesDeactivatorCounter++;
                _hurtCounted = true;
            }

            // Clears momentum so the dash starts from rest.
            if (isAuthority && characterMotor) characterMotor.velocity = Vector3.zero;
            KisamePlugin.Log.LogInfo("[Kisame] Water Body");
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Fixed speed of 41.4 m/s through root motion; 18 m takes about 0.43 s, under the 0.6
            // s cap.
            float step = 41.4f * Time.fixedDeltaTime;
            if (isAuthority && characterMotor && characterMotor.Motor != null)
            {
                // Velocity and move input are zeroed each tick, so only root motion drives the
                // dash.
                characterMotor.velocity = Vector3.zero;
                characterMotor.rootMotion += _dir * step;
                characterMotor.moveDirection = Vector3.zero;
                if (characterDirection) characterDirection.moveVector = _dir;
            }
            // Measures actual displacement, so if a wall stops the body _traveled stays low and
            // the time cap ends the dash instead.
            _traveled += (transform.position - _last).magnitude;
            _last = transform.position;

            StrikePassedEnemies();

            // The roll is visible: a wet swell along the path.
            _splashTick -= Time.fixedDeltaTime;
            if (_splashTick <= 0f)
            {
                // A swell effect spawns every 0.09 s on every instance.
                _splashTick = 0.09f;
                Fx.KisameEffect.Spawn("mptc06", "Play", transform.position, Quaternion.LookRotation(_dir), 0.28f, false);
            }

            _slowTick -= Time.fixedDeltaTime;
            if (_slowTick <= 0f)
            {
                // The slow is reapplied every 0.08 s and lasts 1.6 s on each target.
                _slowTick = 0.08f;
                // Authority needs the collected targets for the refund check, and the server adds
                // the buff; a non-authority client skips both.
                if (isAuthority || NetworkServer.active)
                {
                    SlowAround(transform.position + Vector3.up, 2.2f, 1.6f);
                    // Once set, the refund stays set for the rest of this dash.
                    if (isAuthority && !_refund && TouchedDrained()) _refund = true;
                }
            }

            if (isAuthority && (fixedAge >= 0.6f || _traveled >= Distance)) outer.SetNextStateToMain();
        }

        // Bites everything the body passes: damage and a wet hit-spark, once per creature per dash.
        private void StrikePassedEnemies()
        {
            // Damage is dealt directly and only on the server.
            if (!NetworkServer.active) return;
            int n = CollectHits(transform.position + Vector3.up, HitRadius);
            for (int i = 0; i < n; i++)
            {
                var hs = _hit[i];
                // HashSet.Add returns false for a creature already bitten during this dash.
                if (!hs || !hs.body || !_passed.Add(hs)) continue;
                _struck++;
                var body = hs.body;
                // Flat 3.4× damage with no knockback, tagged as Utility.
                hs.TakeDamage(new DamageInfo
                {
                    attacker = gameObject, inflictor = gameObject,
                    damage = damageStat * DamageCoefficient,
                    damageType = WithDamageSource(DamageType.Generic, DamageSource.Utility),
                    damageColorIndex = DamageColorIndex.Default,
                    position = body.corePosition, force = Vector3.zero,
                    crit = RollCrit(), procCoefficient = 0.7f
                });
                Audio.KisameAudio.Sfx("hit", 3, 0.8f, body.corePosition);
                Fx.KisameFx.StormHit(body.corePosition, _dir, 1f);
            }
        }

        public override void OnExit()
        {
            Fx.KisameEffect.Spawn("mptc06", "Play", transform.position, Quaternion.LookRotation(_dir), 0.5f, false);
            // Undoes the hurtbox deactivation once; clearing the flag keeps a second exit from
            // decrementing again.
            if (_hurtCounted && _hurtGroup) _hurtGroup.hurtBoxesDeactivatorCounter--;
            _hurtCounted = false;
            base.OnExit();
            // Leaves the dash with a forward carry of 8 m/s.
            if (isAuthority && characterMotor) characterMotor.velocity = _dir * 8f;
            if (_refund && isAuthority && skillLocator && skillLocator.utility)
            {
                var util = skillLocator.utility;
                // The stock check means the refund never pushes the utility stock past its
                // maximum.
                if (util.stock < util.maxStock) util.AddOneStock();
                KisamePlugin.Log.LogInfo("[Kisame] Water Body refunded on Drain");
            }
            KisamePlugin.Log.LogInfo($"[Kisame] Water Body end: {_traveled:0.00} m, {_struck} struck");
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    // Great Shark Bullet. Se planta y lanza un tiburón grande hacia delante.
    public class GreatSharkBullet : KisameSkillState
    {
        private float _duration, _speed;
        private float _mark;
        private bool _fired;

        protected override DamageSource Source => DamageSource.Special;

        public override void OnEnter()
        {
            base.OnEnter();
            // Clip rate is 1.7 times attack speed, floored at 0.8.
            _speed = 1.7f * Mathf.Max(0.8f, attackSpeedStat);
            _duration = Data.KisameClipData.Duration("Special") / _speed;
            _mark = Data.KisameClipData.Hits("Special")[0] / _speed;
            Model?.PlayAction("Special", _duration, _speed);
            Audio.KisameAudio.Voice("special", 6, 1f, 0.3f, 1f, transform.position);
            StartAimMode(GetAimRay(), 1.2f, true);
            KisamePlugin.Log.LogInfo("[Kisame] Great Shark Bullet");
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Holds the body in place for the whole cast.
            if (isAuthority && characterMotor) characterMotor.moveDirection = Vector3.zero;
            // Fires once on every instance when the scaled hit mark passes.
            if (!_fired && fixedAge >= _mark)
            {
                _fired = true;
                Launch();
            }
            if (isAuthority && fixedAge >= _duration) outer.SetNextStateToMain();
        }

        private void Launch()
        {
            Vector3 dir = FlatAim();
            Vector3 origin = characterBody.corePosition + dir * 1.4f;
            var go = Fx.KisameEffect.Spawn("great", "Fly", origin, Quaternion.LookRotation(dir, Vector3.up), 0.5f, true);
            // Recorded before the fallback replaces go, because the visual scale depends on which
            // object was spawned.
            bool hasBundleArt = go != null;
            // Fallback look for installs without bundle art.
            if (!go) go = Fx.KisameFx.SpawnShark(origin, Quaternion.LookRotation(dir, Vector3.up), 1.8f);
            var orb = go.AddComponent<KisameDaikodan>();
            orb.Init(gameObject, GetTeam(), damageStat, RollCrit(), dir);
            // Escala visual según el modelo que se haya usado.
            orb.VisualScale = hasBundleArt ? 0.5f : 1.7f;
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    // Muerte propia: voz de muerte y clip de muerte del modelo.
    public class KisameDeath : GenericCharacterDeath
    {
        /// <summary>
        /// Plays the death voice, then the model's death clip over 2.5 s when a controller is
        /// found; the base death animation is not called.
        /// </summary>
        public override void PlayDeathAnimation(float crossfadeDuration = 0.1f)
        {
            Audio.KisameAudio.Voice("death", 1, 1f, 0f, 1f, transform.position);
            var modelTransform = GetModelTransform();
            var model = modelTransform ? modelTransform.GetComponent<KisameModelController>() : null;
            if (model is null) return;
            model.PlayAction("Death", 2.5f, 1f);
        }
    }
}
