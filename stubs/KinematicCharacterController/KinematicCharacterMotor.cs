// Stand-in for KinematicCharacterController's motor (host library not served here): only present as
// RoR2.CharacterMotor.Motor; RoR2.CharacterMotor does the moving.
using UnityEngine;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour { }
}
