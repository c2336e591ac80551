/*
 * Gear2 casting state. On entry the server refreshes the gear2 timed buff, and every instance
 * plays the sound, spawns two steam burst effects and emits a one-shot particle plume. After the
 * short cast time the authority returns the state machine to main. The buff lasts buffDuration,
 * however long the state itself runs.
 */
using EntityStates;
using LuffyMod.Modules;
using LuffyMod.Survivor.Components;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace LuffyMod.Survivor.SkillStates
{
    public class Gear2 : BaseSkillState
    {
        /// <summary>
        /// Both values are copied from LuffyStaticValues when the type initialises.
        /// </summary>
        public static float duration = LuffyStaticValues.gear2ActivationDuration;
        public static float buffDuration = LuffyStaticValues.gear2Duration;

        public override void OnEnter()
        {
            base.OnEnter();

            // Timed buff, so it stays after the 0.2s cast. Server-owned.
            if (NetworkServer.active && characterBody && LuffyBuffs.gear2Buff)
            {
                // Clearing first means a recast restarts the buff at full buffDuration instead of
                // adding a second timed stack.
                characterBody.ClearTimedBuffs(LuffyBuffs.gear2Buff);
                characterBody.AddTimedBuff(LuffyBuffs.gear2Buff, buffDuration);
            }

            LuffyAudio.Play("gear2", characterBody ? characterBody.corePosition : transform.position);

            // Two steam waves. Spawns are harmless to every client.
            SpawnSteamBurst(5f);
            SpawnSteamBurst(3f);

            // And the particle plume around the body.
            Transform model = GetModelTransform();
            ParticleSystem steam = Gear2Controller.CreateActivationSteam(model
                ? model
                : transform);
            if (steam)
            {
                var main = steam.main;
                main.startSpeed = new ParticleSystem.MinMaxCurve(8f, 18f);
                // Emits the whole plume in one burst and stops further emission while the 250
                // particles live out. The object is then unparented, keeping its world position,
                // so the plume stays where the cast happened; it is destroyed after 2.5 seconds.
                steam.Emit(250);
                steam.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                steam.transform.SetParent(null, true);
                Object.Destroy(steam.gameObject, 2.5f);
            }
        }

        private void SpawnSteamBurst(float scale)
        {
            if (!LuffyAssets.steamBurstEffect || !characterBody)
                return;

            // The false argument spawns the effect locally without networking it, so each instance
            // running this state spawns its own.
            EffectManager.SpawnEffect(
                LuffyAssets.steamBurstEffect,
                new EffectData
                {
                    origin = characterBody.corePosition + Random.insideUnitSphere * 0.4f,
                    scale = scale
                },
                false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority changes state. duration is the cast time, not the buff time.
            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}
