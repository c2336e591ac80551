/*
 * Tests the Luffy ultimate meter and the network read-back of the Pistol and Rocket states, all
 * inside this process. Prefab builds a minimal body whose one skill never recharges, so its stock
 * can only come from the meter. Fill lands enough damage from the body to fill the meter, and
 * PressX taps the X key over two engine steps. The serialization tests write a state with
 * OnSerialize, read it into a fresh instance with OnDeserialize, and compare private fields
 * through reflection.
 */
using EntityStates;
using LuffyMod.Survivor.Components;
using LuffyMod.Survivor.SkillStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace LuffyMod.Tests
{
    // The meter and the network writes, in this process on the stand-in's world.
    [Collection("host")]
    public class UltimateMeterTests
    {
        private static GameObject Prefab()
        {
            var go = new GameObject("MeterBody");
            Engine.MakePrefab(go);
            var body = go.AddComponent<CharacterBody>();
            body.baseDamage = 10f;
            body.baseMaxHealth = 100f;
            go.AddComponent<HealthComponent>();
            var esm = go.AddComponent<EntityStateMachine>();
            esm.customName = "Body";
            esm.initialStateType = esm.mainStateType = new SerializableEntityStateType(typeof(Idle));
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.activationState = new SerializableEntityStateType(typeof(Idle));
            def.activationStateMachineName = "Body";
            // Without recharge or a restock on assign, any stock seen in these tests was granted
            // by the meter.
            def.rechargeStock = 0;
            def.fullRestockOnAssign = false;
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.variants = new[] { new SkillFamily.Variant { skillDef = def } };
            var skill = go.AddComponent<GenericSkill>();
            skill.skillName = "Ultimate";
            skill._skillFamily = family;
            // The static skillDef is set before the component is added. Each call to Prefab
            // overwrites it with a new def.
            LuffyUltimate.skillDef = def;
            go.AddComponent<LuffyUltimate>();
            return go;
        }

        private static void Fill(CharacterBody body)
        {
            var victim = new GameObject("Victim").AddComponent<HealthComponent>();
            // The victim has 1e6 health, so the 20 hits of 1000 (20,000 in all) never kill it.
            victim.health = 1e6f;
            for (int i = 0; i < 20; i++) victim.TakeDamage(new DamageInfo { damage = 1000f, attacker = body.gameObject });
            Object.Destroy(victim.gameObject);
            // Destroy is deferred in Unity, so a step lets the destroy and the meter's update take
            // effect before the stock is read.
            Engine.Step();
        }

        private static void PressX()
        {
            Input.Press(KeyCode.X);
            // The key is held for one step and released over the next, so it registers as a single
            // press.
            Engine.Step();
            Input.Release(KeyCode.X);
            Engine.Step();
        }

        [Fact]
        public void ChargeIsKeptPerPlayerAcrossBodies()
        {
            var master = new GameObject("Player").AddComponent<CharacterMaster>();
            master.bodyPrefab = Prefab();
            var first = master.SpawnBody(Vector3.zero, Quaternion.identity);
            Engine.Step();
            Fill(first);
            Assert.Equal(1, first.GetComponent<GenericSkill>().stock);
            Object.Destroy(first.gameObject);
            Engine.Step();
            var second = master.SpawnBody(Vector3.zero, Quaternion.identity);
            Engine.Step();
            // Two steps after spawning give the new body time to receive the charge from its
            // master.
            Engine.Step();
            // The second body has stock 1 although nothing recharges it, so the charge was carried
            // over through the master.
            Assert.Equal(1, second.GetComponent<GenericSkill>().stock);
            Object.Destroy(second.gameObject);
        }

        [Fact]
        public void KeyIsIgnoredWhilePausedOrWhileTheUiHasFocus()
        {
            // Reuses the first local user, or adds one backed by a temporary file, because
            // isUIFocused is toggled on it below.
            var user = LocalUserManager.GetFirstLocalUser() ?? LocalUserManager.AddUser(System.IO.Path.GetTempFileName());
            var master = new GameObject("Player").AddComponent<CharacterMaster>();
            master.bodyPrefab = Prefab();
            var body = master.SpawnBody(Vector3.zero, Quaternion.identity);
            var skill = body.GetComponent<GenericSkill>();
            Engine.Step();
            Fill(body);

            PauseManager.isPaused = true;
            PressX();
            PauseManager.isPaused = false;
            // The press while paused did not spend the charge.
            Assert.Equal(1, skill.stock);
            user.isUIFocused = true;
            PressX();
            user.isUIFocused = false;
            Assert.Equal(1, skill.stock);
            PressX();
            // Only this third press, with no pause and no UI focus, spends the stock.
            Assert.Equal(0, skill.stock);
            Object.Destroy(body.gameObject);
        }

        [Fact]
        public void PistolStepReadsBackOnTheOtherSide()
        {
            var sent = new GumGumPistol();
            sent.SetStep(1);
            var writer = new NetworkWriter();
            sent.OnSerialize(writer);
            var received = new GumGumPistol();
            received.OnDeserialize(new NetworkReader(writer.ToArray()));
            Assert.Equal(1, Field(received, "step"));
        }

        [Fact]
        public void RocketTargetReadsBackOnTheOtherSide()
        {
            // Builds the vanilla content so the CommandoBody prefab can be loaded.
            VanillaContent.Build();
            var enemy = Object.Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"), new Vector3(0f, 1f, 20f), Quaternion.identity);
            var hurtBox = enemy.GetComponent<ModelLocator>().modelTransform.GetComponent<HurtBoxGroup>().mainHurtBox;
            var sent = new GumGumRocket();
            Set(sent, "hasTarget", true);
            Set(sent, "targetPoint", new Vector3(1f, 2f, 3f));
            Set(sent, "grabbedEnemy", true);
            Set(sent, "targetHurtBox", hurtBox);
            var writer = new NetworkWriter();
            sent.OnSerialize(writer);
            var received = new GumGumRocket();
            received.OnDeserialize(new NetworkReader(writer.ToArray()));
            Assert.Equal(true, Field(received, "hasTarget"));
            Assert.Equal(new Vector3(1f, 2f, 3f), Field(received, "targetPoint"));
            // The hurt box resolves back to the same instance, not a copy.
            Assert.Same(hurtBox, Field(received, "targetHurtBox"));
            Object.Destroy(enemy);
        }

        /// <summary>
        /// Reads a private instance field by name. A wrong name makes GetField return null, and the
        /// call then throws NullReferenceException.
        /// </summary>
        private static object Field(object o, string name) => o.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(o);
        private static void Set(object o, string name, object v) => o.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(o, v);
    }
}
