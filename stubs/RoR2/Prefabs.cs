// Stand-in for the game's data-only components on vanilla prefabs: the Loader's hook and static charge, the select display controller.
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Holds no state or behaviour here; in the game this component tracks and spends the Loader's
    /// static charge.
    /// </summary>
    public class LoaderStaticChargeComponent : MonoBehaviour { }

    public class CharacterSelectSurvivorPreviewDisplayController : MonoBehaviour
    {
        public struct SkillChangeResponse { }
        public struct SkinChangeResponse { }

        public GameObject bodyPrefab;
        public SkillChangeResponse[] skillChangeResponses = new SkillChangeResponse[0];
        public SkinChangeResponse[] skinChangeResponses = new SkinChangeResponse[0];
    }
}

namespace RoR2.Projectile
{
    public class ProjectileGrappleController : MonoBehaviour
    {
        public float acceleration, lookAcceleration, lookAccelerationRampUpDuration;
        public AnimationCurve lookAccelerationRampUpCurve;
        public float initialLookImpulse, initiallMoveImpulse, moveAcceleration, escapeForceMultiplier, nearBreakDistance;
    }

    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed;
    }
}
