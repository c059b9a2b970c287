/*
 * Builds the rig on the first Start or Update, gives it to an animation driver, and registers
 * renderers and ChildLocator anchors with the CharacterModel. Each frame it picks a clip from the
 * owning body's state. Update checks in priority order: death, then hurt detection from health
 * drops, then any running action lock, then jump or fall while airborne, then landing, and finally
 * run or idle by horizontal speed. PlayAction sets a lock that holds off the locomotion branches
 * until it counts down. Lobby displays never look for a body and only play whatever clip they were
 * given.
 */
using KisameSurvivor.Audio;
using KisameSurvivor.Data;
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace KisameSurvivor.Model
{
    /// <summary>
    /// Builds the mesh rig at runtime and drives its own animation state machine from the body:
    /// state comes from ground contact, horizontal speed, health loss and death; PlayAction
    /// fires the one-shot clips.
    /// </summary>
    public sealed class KisameModelController : MonoBehaviour
    {
        CharacterModel _characterModel;
        ChildLocator _childLocator;
        CharacterMotor _motor;
        bool _built;
        /// <summary>
        /// Starts true so a body that spawns on the ground does not play Land.
        /// </summary>
        bool _wasGrounded = true;
        /// <summary>
        /// -1 means no reading yet. The hurt check needs a positive value, so the first reading
        /// never counts as damage.
        /// </summary>
        float _lastHp = -1f;
        bool _playedDeath;
        /// <summary>
        /// Renderers and materials are reapplied every Update for this many frames after spawn.
        /// </summary>
        int _rendererWarmup = 90;
        /// <summary>Lobby/logbook preview instances never bind to a gameplay body.</summary>
        public bool IsLobbyDisplay;

        /// <summary>Action clips own the pose while this is above zero.</summary>
        float _actionLock;

        public KisameRigInstance Rig { get; private set; }
        public KisameAnimDriver Driver { get; private set; }
        public CharacterBody Body { get; private set; }

        void Awake()
        {
            _characterModel = GetComponent<CharacterModel>();
            _childLocator = GetComponent<ChildLocator>();
        }

        void Start()
        {
            EnsureBuilt();
        }

        public void EnsureBuilt()
        {
            // The flag is set before building, so a call made during the build cannot start a
            // second build.
            if (_built) return;
            _built = true;
            Rig = KisameRig.Build(transform);
            Driver = GetComponent<KisameAnimDriver>();
            if (!Driver) Driver = gameObject.AddComponent<KisameAnimDriver>();
            // Setup must come before Play, because Play with no clip set does nothing. Idle starts
            // with no fade and a forced restart.
            Driver.Setup(Rig, KisameAssets.Model, KisameAssets.Clips);
            Driver.Play("Idle", true, 1f, 0f, true);
            ApplyRenderers();
            // Runs after the rig exists because it needs the bones. Refresh comes after it so item
            // displays attach to the new anchors.
            UpdateChildLocator();
            if (!IsLobbyDisplay)
                KisameItemDisplays.Refresh(_characterModel, Body ? Body : GetComponentInParent<CharacterBody>());
        }

        public void PlayAction(string clip, float lockDuration, float speed = 1f)
        {
            if (!Driver || !Driver.HasClip(clip)) return;
            Driver.Play(clip, false, speed, 0.08f, true);
            // Max keeps a shorter action from cutting off a longer lock that is still running.
            _actionLock = Mathf.Max(_actionLock, lockDuration);
        }

        public Vector3 HandPosition()
        {
            // With no right-hand bone, uses a point 1.2 units above the model.
            return Rig?.HandR ? Rig.HandR.position : transform.position + Vector3.up * 1.2f;
        }

        void ApplyRenderers()
        {
            if (Rig?.SubmeshRenderers == null) return;
            List<CharacterModel.RendererInfo> infos = new List<CharacterModel.RendererInfo>(Rig.SubmeshRenderers.Length);
            for (int i = 0; i < Rig.SubmeshRenderers.Length; i++)
            {
                SkinnedMeshRenderer smr = Rig.SubmeshRenderers[i];
                if (!smr) continue;
                // Materials are chosen by submesh name, so SubmeshRenderers and SubmeshNames must
                // line up by index.
                Material mat = KisameAssets.GetMaterial(Rig.SubmeshNames[i]);
                smr.sharedMaterial = mat;
                infos.Add(new CharacterModel.RendererInfo
                {
                    renderer = smr,
                    defaultMaterial = mat,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false,
                    hideOnDeath = false
                });
            }
            if (_characterModel)
            {
                _characterModel.baseRendererInfos = infos.ToArray();
                _characterModel.forceUpdate = true;
            }
        }

        void UpdateChildLocator()
        {
            if (!_childLocator || Rig == null) return;
            List<ChildLocator.NameTransformPair> pairs = new List<ChildLocator.NameTransformPair>();
            if (_childLocator.transformPairs != null)
            {
                for (int i = 0; i < _childLocator.transformPairs.Length; i++)
                {
                    ChildLocator.NameTransformPair p = _childLocator.transformPairs[i];
                    // Only an existing MainHurtbox pair is kept. Every other earlier pair is
                    // rebuilt.
                    if (p.transform && p.name == "MainHurtbox") pairs.Add(p);
                }
            }
            // Any missing bone falls back to the model transform, so each of these names still
            // resolves.
            pairs.Add(new ChildLocator.NameTransformPair { name = "Base", transform = transform });
            pairs.Add(new ChildLocator.NameTransformPair { name = "Chest", transform = Rig.Chest ? Rig.Chest : transform });
            pairs.Add(new ChildLocator.NameTransformPair { name = "Head", transform = Rig.Head ? Rig.Head : transform });
            pairs.Add(new ChildLocator.NameTransformPair { name = "HandR", transform = Rig.HandR ? Rig.HandR : transform });
            // Attach may replace these four pairs when Commando has anchors with the same names.
            if (!IsLobbyDisplay) KisameItemDisplays.Attach(transform, Rig, pairs);
            _childLocator.transformPairs = pairs.ToArray();
        }

        void ResolveBody()
        {
            CharacterBody body = _characterModel ? _characterModel.body : null;
            // Falls back to a parent search when the model reports no body or an inactive one.
            if (!body || !body.gameObject.activeInHierarchy)
                body = GetComponentInParent<CharacterBody>();
            Body = body;
            _motor = body ? body.characterMotor : null;
        }

        void Update()
        {
            if (!_built) EnsureBuilt();
            if (_rendererWarmup > 0) { _rendererWarmup--; ApplyRenderers(); }
            if (!Driver) return;

            // The trail emits only while the current clip's name starts with "Primary", and never
            // on lobby displays.
            if (Rig?.SwordTrail) Rig.SwordTrail.emitting = !IsLobbyDisplay && Driver.CurrentClipName.StartsWith("Primary");

            float dt = Time.deltaTime;

            if (IsLobbyDisplay)
            {
                if (_actionLock > 0f) _actionLock -= dt;
                return;
            }

            ResolveBody();

            if (Body && Body.healthComponent && !Body.healthComponent.alive)
            {
                // Death plays once. After that, every frame returns here so no other clip can
                // replace it.
                if (!_playedDeath) { _playedDeath = true; KisameAudio.Voice("death", 1, 1f, 0f, 1f, transform.position); Driver.Play("Death", false, 1f, 0.08f, true); }
                return;
            }

            if (Body && Body.healthComponent && Body.healthComponent.alive)
            {
                float hp = Body.healthComponent.health;
                // Only a drop of more than 1 HP with no action lock counts as a hit. _lastHp still
                // updates during a lock, so that damage is not counted later.
                if (_lastHp > 0f && hp < _lastHp - 1f && _actionLock <= 0f)
                {
                    PlayAction("Hurt", 0.28f, 1.4f);
                    float dmgFrac = (_lastHp - hp) / Mathf.Max(1f, Body.healthComponent.fullHealth);
                    // The fraction is of full health. With 100 full health, a loss of 30 gives 0.3
                    // and hurt_l, 10 gives hurt_m, and 5 gives hurt_s.
                    KisameAudio.Voice(dmgFrac > 0.25f ? "hurt_l" : dmgFrac > 0.08f ? "hurt_m" : "hurt_s", dmgFrac > 0.25f ? 2 : 4, 0.8f, 0.4f, 0.85f, transform.position);
                }
                _lastHp = hp;
            }

            if (_actionLock > 0f)
            {
                _actionLock -= dt;
                // Returns only while time is left on the lock. On the frame it runs out, control
                // falls through to locomotion.
                if (_actionLock > 0f) return;
            }

            // A body with no motor counts as grounded and not moving.
            bool grounded = _motor == null || _motor.isGrounded;
            Vector3 vel = _motor ? _motor.velocity : Vector3.zero;
            float hSpeed = new Vector3(vel.x, 0f, vel.z).magnitude;

            if (!grounded)
            {
                // Leaving the ground while rising faster than 2.2 plays Jump once. Stepping off a
                // ledge, and every airborne frame after the Jump lock ends, loops Fall.
                if (_wasGrounded && vel.y > 2.2f)
                {
                    PlayAction("Jump", 0.3f, 1.8f);
                    KisameAudio.Voice("jump", 2, 0.4f, 1f, 0.8f, transform.position);
                    _wasGrounded = false;
                    return;
                }
                _wasGrounded = false;
                Driver.Play("Fall", true, 1f, 0.14f, false);
                return;
            }

            // The first grounded frame after being airborne plays Land and skips locomotion for
            // that frame.
            if (!_wasGrounded)
            {
                _wasGrounded = true;
                PlayAction("Land", 0.22f, 1.6f);
                return;
            }

            if (hSpeed > 0.55f)
            {
                // 7 units per second plays Run at 1x. 3.5 gives 0.5, clamped to 0.6. 14 gives 2,
                // clamped to 1.7.
                float moveRatio = Mathf.Clamp(hSpeed / 7f, 0.6f, 1.7f);
                Driver.Play("Run", true, moveRatio, 0.12f, false);
            }
            else
            {
                // Play called again with the same looping clip only updates speed, so calling this
                // every frame does not restart the clip.
                Driver.Play("Idle", true, 1f, 0.16f, false);
            }
        }
    }
}
