using LuffyMod.Modules;
using LuffyMod.Survivor.Components;
using RoR2;
using UnityEngine;

namespace LuffyMod.Survivor.SkillStates
{
    // Shared by the arm skills: finding the hands, the Gear 2 check, where a visual
    // arm ends and spawning a punch arm.
    internal static class LuffyArmHelper
    {
        static readonly string[] rightHandNames = { "MechHandR", "HandR", "MuzzleRight" };
        static readonly string[] leftHandNames = { "MechHandL", "HandL", "MuzzleLeft" };

        internal static Transform FindHand(ChildLocator locator, bool right)
        {
            if (!locator) return null;
            string[] names = right ? rightHandNames : leftHandNames;
            for (int i = 0; i < names.Length; i++)
            {
                Transform found = locator.FindChild(names[i]);
                if (found) return found;
            }
            return null;
        }

        internal static bool InGear2(CharacterBody body)
        {
            return body && LuffyBuffs.gear2Buff && body.HasBuff(LuffyBuffs.gear2Buff);
        }

        // Where the visual arm ends: the first world hit along the ray, else the ray's full range.
        internal static Vector3 VisualEndPoint(Ray aimRay, float range)
        {
            if (Physics.Raycast(aimRay, out RaycastHit hit, range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return hit.point;
            return aimRay.GetPoint(range);
        }

        // A punch arm from the chosen hand to `end`; flurry arms leave afterimages.
        internal static StretchArm SpawnPunchArm(ChildLocator locator, CharacterBody body, bool rightHand, Vector3 end, float extend, float hold, float retract, bool flurry = false)
        {
            Transform hand = FindHand(locator, rightHand);
            Vector3 source = body ? body.corePosition : end;
            StretchArm arm = StretchArm.Create(hand, source, end, extend, hold, retract,
                InGear2(body), false);
            if (arm && flurry) arm.afterimages = true;
            return arm;
        }
    }
}
