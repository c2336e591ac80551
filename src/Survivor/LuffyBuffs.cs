/*
 * Creates the Gear 2 buff, registers it for content loading, and hooks stat recalculation. Any
 * body carrying the buff gets additive move speed, attack speed and damage bonuses. While
 * gear2Buff is still null the hook does nothing, so Init has to run before the buff has any
 * effect.
 */
using HG;
using R2API;
using RoR2;
using UnityEngine;

namespace LuffyMod.Survivor
{
    /// <summary>
    /// Custom buffs for Luffy's abilities. While a buff is active, its stat bonus applies.
    /// </summary>
    internal static class LuffyBuffs
    {
        internal static BuffDef gear2Buff;

        internal static void Init()
        {
            gear2Buff = ScriptableObject.CreateInstance<BuffDef>();
            gear2Buff.name = "bdLuffyGear2";
            gear2Buff.buffColor = Modules.LuffyAssets.gear2Tint;
            // With canStack false, and a hook that only asks HasBuff, the bonus is added once per
            // recalculation whatever the buff count is.
            gear2Buff.canStack = false;
            gear2Buff.isDebuff = false;
            gear2Buff.isCooldown = false;
            gear2Buff.isHidden = false;
            gear2Buff.eliteDef = null;
            gear2Buff.iconSprite = Modules.Icons.Buff();
            Modules.ContentPacks.buffDefs.Add(gear2Buff);

            RecalculateStatsAPI.GetStatCoefficients += OnGetStatCoefficients;
        }

        private static void OnGetStatCoefficients(CharacterBody sender, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (!sender || !gear2Buff || !sender.HasBuff(gear2Buff))
            {
                return;
            }
            // Gear 2: unmistakably fast. Ground speed, attack speed, some damage.
            args.moveSpeedMultAdd += LuffyStaticValues.gear2MoveSpeedBonus;
            args.attackSpeedMultAdd += LuffyStaticValues.gear2AttackSpeedBonus;
            args.damageMultAdd += LuffyStaticValues.gear2DamageBonus;
        }
    }
}
