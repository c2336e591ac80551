namespace LuffyMod.Survivor
{
    //ill use this to make it easier to balance stuff down the future
    //just easier on the eyes to see them all in one place too
    internal static class LuffyStaticValues
    {
        // Gum-Gum Pistol -----------------------------------------------------
        public const float pistolDamageCoefficient = 5.5f;
        public const float pistolRange = 30f;
        // Time a punch lasts at 100% attack speed.
        public const float pistolBaseDuration = 1.2f;
        public const float pistolSwingDuration = 0.55f;
        // The point in a punch's interval at which its hit connects, as a fraction of that interval.
        public const float pistolFirePercent = 0.3f;
        public const float pistolRadius = 1.2f;
        public const float pistolImpactRadius = 3f;
        public const float pistolProcCoefficient = 1f;
        public const float pistolAimAssistAngle = 4f;

        // Gum-Gum Gatling ----------------------------------------------------
        public const float gatlingDuration = 5f;
        public const float gatlingPunchesPerSecond = 12f;
        public const float gatlingDamageCoefficient = 0.7f;
        public const float gatlingProcCoefficient = 0.25f;
        public const float gatlingRange = 25f;
        public const float gatlingCooldown = 10f;
        public const float gatlingFlySpeed = 5f;
        public const float gatlingFlyAcceleration = 45f;

        // Gum-Gum Rocket (utility) -------------------------------------------
        public const float rocketRange = 60f;
        public const float rocketMinDamageCoefficient = 3f;
        public const float rocketMaxDamageCoefficient = 9f;
        public const float rocketFullDamageSpeed = 55f;
        public const float rocketMinImpactSpeed = 12f;
        public const float rocketBlastRadius = 6f;
        public const float rocketCooldown = 7f;
        public const float rocketMaxGripDuration = 4f;
        public const float rocketPullMultiplier = 1.6f;
        public const float rocketSteerMultiplier = 0.5f;
        public const float rocketInitialPull = 8f;

        // Gum-Gum Gear 2 (special) -------------------------------------------
        public const float gear2Duration = 20f;
        public const float gear2Cooldown = 30f;
        public const float gear2ActivationDuration = 0.2f;
        public const float gear2MoveSpeedBonus = 1.25f;
        public const float gear2AttackSpeedBonus = 1.25f;
        public const float gear2DamageBonus = 0.35f;

        // Gum-Gum Giant Gatling ----------------------------------------------
        public const float giantChargeDealt = 0.54f;
        public const float giantChargeTaken = 1.08f;
        public const float giantMaxChargePerHit = 5f;
        public const float giantRiseHeight = 6f;
        public const float giantWindup = 0.56f;
        public const float giantBarrageDuration = 4f;
        public const float giantHitsPerSecond = 8f;

        public const float giantBarrageDamageCoefficient = 4f;
        public const float giantBarrageRadius = 12f;
        public const float giantBarrageProcCoefficient = 0.5f;
        public const float giantReach = 40f;

        public const float pistolKnockback = 9f;       // horizontal
        public const float pistolKnockbackUp = 4f;     // vertical
    }
}
