// Stand-in for UnityEngine's Rigidbody (not Unity's code): body state only, no simulation step.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
    }
}
