// Stand-in for the game's (RoR2.Projectile) ProjectileController (host library not served here): a projectile's
// owner, and its team from the TeamFilter beside it.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public TeamFilter teamFilter => GetComponent<TeamFilter>();
    }
}
