// Stand-in for the game's (RoR2) movement and input (host library not served here): CharacterMotor walks the body
// from moveDirection, velocity and rootMotion with gravity, ground and walls on LayerIndex.world; CharacterDirection
// turns its target toward moveVector; InputBankTest holds the buttons and aim.
using KinematicCharacterController;
using UnityEngine;

namespace RoR2
{
    public class CharacterMotor : MonoBehaviour
    {
        public KinematicCharacterMotor Motor;
        public Vector3 moveDirection, velocity, rootMotion;
        public bool isGrounded;
        const float Gravity = -30f, Radius = 0.5f, Skin = 0.05f;

        internal void Jump(float power) { velocity.y = power; isGrounded = false; }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            var body = GetComponent<CharacterBody>();
            int world = LayerIndex.world.mask;
            // Horizontal velocity walks toward moveDirection * moveSpeed at the body's acceleration.
            Vector3 want = new Vector3(moveDirection.x, 0f, moveDirection.z) * (body ? body.moveSpeed : 7f);
            Vector3 h = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), want, (body ? body.acceleration : 80f) * dt);
            velocity = new Vector3(h.x, isGrounded && velocity.y <= 0f ? 0f : velocity.y + Gravity * dt, h.z);

            Vector3 move = velocity * dt + rootMotion;
            rootMotion = Vector3.zero;
            Vector3 pos = transform.position;
            Vector3 hm = new Vector3(move.x, 0f, move.z);
            float d = hm.magnitude;
            // A wall in the way stops the body just short of it.
            if (d > 1e-5f && Physics.SphereCast(pos + Vector3.up, Radius, hm / d, out var wall, d + Skin, world, QueryTriggerInteraction.Ignore))
                hm *= Mathf.Max(0f, wall.distance - Skin) / d;
            pos += hm;
            // Ground: snap onto it when falling (or standing) and it lies within this frame's drop.
            float probe = 0.5f + Mathf.Max(0f, -move.y) + (isGrounded ? 0.2f : 0.01f);
            if (move.y <= 0f && Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out var ground, probe, world, QueryTriggerInteraction.Ignore))
            {
                pos.y = ground.point.y;
                velocity.y = 0f;
                isGrounded = true;
            }
            else
            {
                pos.y += move.y;
                isGrounded = false;
            }
            transform.position = pos;
        }
    }

    public class RootMotionAccumulator : MonoBehaviour { }

    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform, overrideAnimatorForwardTransform;
        public RootMotionAccumulator rootMotionAccumulator;
        public Animator modelAnimator;
        public bool driveFromRootRotation;
        public float turnSpeed = 360f;
        public Vector3 moveVector;

        public Vector3 forward => (targetTransform ? targetTransform : transform).forward;

        // Yaw only, at turnSpeed degrees per second.
        void FixedUpdate()
        {
            if (!targetTransform || new Vector2(moveVector.x, moveVector.z).sqrMagnitude < 1e-4f) return;
            Vector3 f = targetTransform.forward;
            float yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg, goal = Mathf.Atan2(moveVector.x, moveVector.z) * Mathf.Rad2Deg;
            float delta = ((goal - yaw) % 360f + 540f) % 360f - 180f;
            yaw += Mathf.Clamp(delta, -turnSpeed * Time.fixedDeltaTime, turnSpeed * Time.fixedDeltaTime);
            targetTransform.rotation = Quaternion.Euler(0f, yaw, 0f);
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        // Push every button's state once per frame, before the frame runs.
        public struct ButtonState
        {
            public bool down, wasDown;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState) { wasDown = down; down = newState; }
        }

        public ButtonState skill1, skill2, skill3, skill4, jump, sprint;
        public Vector3 moveVector, aimDirection = new Vector3(0f, 0f, 1f);

        public Vector3 aimOrigin
        {
            get { var b = GetComponent<CharacterBody>(); return b ? b.aimOrigin : transform.position; }
        }

        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }
}
