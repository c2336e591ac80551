// Stand-in for the game's own content, built in code with plain values and served by address and legacy path (see VanillaContent).
using System;
using System.Collections;
using System.Collections.Generic;
using EntityStates;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

namespace RoR2
{
    public static class VanillaContent
    {
        // An enemy that can be spawned by body name: its stats and whether it is a boss or champion.
        private struct EnemySpec { public string name; public float health, speed; public bool champion, boss; }
        private static readonly EnemySpec[] enemies =
        {
            new EnemySpec { name = "LemurianBody", health = 480f, speed = 6f },
            new EnemySpec { name = "BeetleBody", health = 300f, speed = 5f },
            new EnemySpec { name = "BeetleQueen2Body", health = 5000f, speed = 4f, champion = true },
            new EnemySpec { name = "BrotherBody", health = 4000f, speed = 9f, boss = true },
            new EnemySpec { name = "FalseSonBossBodyBrokenLunarShard", health = 6000f, speed = 8f, boss = true, champion = true },
            // The stand-in's final boss: its death is the clear that per-survivor clear achievements wait for.
            new EnemySpec { name = "DoorGuardianBody", health = 8000f, speed = 6f, boss = true, champion = true },
        };

        private static bool built;
        private static Shader hgStandard, cloudRemap;
        private static readonly ContentPack pack = new ContentPack { identifier = "RoR2.BaseContent" };

        public sealed class Provider : IContentPackProvider
        {
            public string identifier => "RoR2.BaseContent";
            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) { Build(); args.ReportProgress(1f); yield break; }
            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(pack, args.output); args.ReportProgress(1f); yield break; }
            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1f); yield break; }
        }

        internal static bool Built { get { Build(); return true; } }

        // Served before content loading too, as the game's assets are.
        public static void Build()
        {
            if (built) return;
            built = true;
            hgStandard = new Shader("Hopoo Games/Deferred/HGStandard", "_Color", "_MainTex", "_EnableCutout", "_Cutoff", "_SpecularStrength", "_SpecularExponent");
            cloudRemap = new Shader("Hopoo Games/FX/Cloud Remap", "_TintColor", "_MainTex");

            Serve("RoR2/Base/CritOnUse/matFullCrit.mat", Mat("matFullCrit", cloudRemap));
            Serve("RoR2/DLC3/SolusWingForm1/matParticleSteam.mat", Mat("matParticleSteam", cloudRemap));
            Serve("RoR2/Base/Common/VFX/matSpookySteam.mat", Mat("matSpookySteam", cloudRemap));
            Serve("RoR2/Base/Loader/matLoaderHookRope.mat", Mat("matLoaderHookRope", cloudRemap));
            foreach (var fx in new[] { "RoR2/Base/UI/StandardCrosshair.prefab", "RoR2/Base/SurvivorPod/SurvivorPod.prefab", "RoR2/Base/Loader/OmniImpactVFXLoader.prefab",
                "RoR2/Base/Common/VFX/OmniImpactVFXLarge.prefab", "RoR2/Base/Common/VFX/MuzzleflashSmokeRing.prefab" })
                Serve(fx, Prefab(System.IO.Path.GetFileNameWithoutExtension(fx)));

            var tracer = Prefab("TracerCommandoDefault");
            var line = new GameObject("Line", false).AddComponent<LineRenderer>();
            line.transform.SetParent(tracer.transform, false);
            line.sharedMaterial = Mat("matTracer", cloudRemap);
            LegacyResourcesAPI.paths["Prefabs/Effects/Tracers/TracerCommandoDefault"] = () => tracer;

            var hook = Prefab("LoaderHook");
            var grapple = hook.AddComponent<ProjectileGrappleController>();
            grapple.acceleration = 60f; grapple.lookAcceleration = 25f; grapple.lookAccelerationRampUpDuration = 0.3f;
            grapple.lookAccelerationRampUpCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
            grapple.initialLookImpulse = 6f; grapple.initiallMoveImpulse = 4f; grapple.moveAcceleration = 12f;
            grapple.escapeForceMultiplier = 2.5f; grapple.nearBreakDistance = 3f;
            hook.AddComponent<ProjectileSimple>().desiredForwardSpeed = 100f;
            Serve("RoR2/Base/Loader/LoaderHook.prefab", hook);

            var loader = Body("LoaderBody", 160f, 7f, 12f, true);
            loader.AddComponent<LoaderStaticChargeComponent>();
            Serve("RoR2/Base/Loader/LoaderBody.prefab", loader);
            Serve("RoR2/Base/Loader/LoaderMonsterMaster.prefab", Master("LoaderMonsterMaster", loader, false));
            var display = Prefab("LoaderDisplay");
            var dc = display.AddComponent<CharacterSelectSurvivorPreviewDisplayController>();
            dc.bodyPrefab = loader;
            dc.skillChangeResponses = new CharacterSelectSurvivorPreviewDisplayController.SkillChangeResponse[1];
            dc.skinChangeResponses = new CharacterSelectSurvivorPreviewDisplayController.SkinChangeResponse[1];
            Model("mdlLoader", true).transform.SetParent(display.transform, false);
            Serve("RoR2/Base/Loader/LoaderDisplay.prefab", display);
            Survivor("Loader", loader, display, "LOADER_BODY_NAME", "Loader", 9f);

            var toolbot = Body("ToolbotBody", 250f, 7f, 13f, true);
            LegacyResourcesAPI.paths["Prefabs/CharacterBodies/ToolbotBody"] = () => toolbot;
            Survivor("Toolbot", toolbot, null, "TOOLBOT_BODY_NAME", "MUL-T", 5f);

            var commando = Body("CommandoBody", 110f, 7f, 12f, true);
            var model = commando.GetComponent<ModelLocator>().modelTransform;
            var rc = model.gameObject.AddComponent<RagdollController>();
            var bones = new List<Transform>();
            var ragdollMaterial = new PhysicMaterial { name = "physmatRagdoll" };
            foreach (var boneName in new[] { "pelvis", "chest", "head" })
            {
                var b = new GameObject(boneName, false);
                b.transform.SetParent(bones.Count > 0 ? bones[bones.Count - 1] : model, false);
                b.transform.localPosition = new Vector3(0f, 0.45f, 0f);
                b.AddComponent<Rigidbody>().isKinematic = true;
                b.AddComponent<CapsuleCollider>().sharedMaterial = ragdollMaterial;
                b.layer = LayerIndex.ragdoll.intVal;
                bones.Add(b.transform);
            }
            rc.bones = bones.ToArray();
            LegacyResourcesAPI.paths["Prefabs/CharacterBodies/CommandoBody"] = () => commando;
            Survivor("Commando", commando, null, "COMMANDO_BODY_NAME", "Commando", 1f);

            foreach (var e in enemies)
            {
                var body = Body(e.name, e.health, e.speed, 12f, false);
                body.GetComponent<CharacterBody>().isChampion = e.champion;
                Master(e.name.Replace("Body", "Master"), body, e.boss);
            }

            DifficultyCatalog.defs[DifficultyIndex.Easy] = new DifficultyDef(1f, "DIFFICULTY_EASY_NAME", false);
            DifficultyCatalog.defs[DifficultyIndex.Normal] = new DifficultyDef(2f, "DIFFICULTY_NORMAL_NAME", false);
            DifficultyCatalog.defs[DifficultyIndex.Hard] = new DifficultyDef(3f, "DIFFICULTY_HARD_NAME", true);
            for (int i = 1; i <= 8; i++)
                DifficultyCatalog.defs[DifficultyIndex.Eclipse1 + i - 1] = new DifficultyDef(3f, "ECLIPSE_" + i + "_NAME", true);
            DifficultyCatalog.defs[Inferno] = new DifficultyDef(3.5f, "INFERNO_NAME", true);
        }

        // The Inferno difficulty, added after the game's own.
        public static readonly DifficultyIndex Inferno = DifficultyIndex.Count;

        private static void Serve(string path, Object asset) => Addressables.catalog[path] = () => asset;

        private static Material Mat(string name, Shader shader) => new Material(shader) { name = name };

        private static GameObject Prefab(string name)
        {
            var go = new GameObject(name, false);
            Engine.MakePrefab(go);
            return go;
        }

        private static void Survivor(string cachedName, GameObject body, GameObject display, string token, string displayName, float sort)
        {
            var def = ScriptableObject.CreateInstance<SurvivorDef>();
            def.cachedName = cachedName; def.bodyPrefab = body; def.displayPrefab = display;
            def.displayNameToken = token; def.desiredSortPosition = sort;
            Language.strings[token] = displayName;
            pack.survivorDefs.Add(new[] { def });
        }

        private static GameObject Master(string name, GameObject body, bool boss)
        {
            var go = Prefab(name);
            var m = go.AddComponent<CharacterMaster>();
            m.bodyPrefab = body;
            m.isBoss = boss;
            pack.masterPrefabs.Add(new[] { go });
            return go;
        }

        // A character: body components, its state machines, four plain skills for survivors, and a model with a hurtbox.
        private static GameObject Body(string name, float health, float speed, float damage, bool survivor)
        {
            var go = Prefab(name);
            go.layer = LayerIndex.body.intVal;
            var body = go.AddComponent<CharacterBody>();
            body.baseNameToken = name.ToUpperInvariant().Replace("BODY", "_BODY_NAME");
            body.baseMaxHealth = health; body.baseMoveSpeed = speed; body.baseDamage = damage; body.baseJumpPower = 15f;
            body.baseAttackSpeed = 1f; body.baseRegen = 1f;
            body.levelMaxHealth = health * 0.3f; body.levelDamage = damage * 0.2f;
            go.AddComponent<TeamComponent>();
            go.AddComponent<HealthComponent>();
            go.AddComponent<CharacterMotor>();
            var direction = go.AddComponent<CharacterDirection>();
            go.AddComponent<InputBankTest>();
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = 0.5f; capsule.height = 1.82f;
            var ctp = go.AddComponent<CameraTargetParams>();
            ctp.cameraParams = ScriptableObject.CreateInstance<CharacterCameraParams>();
            ctp.cameraParams.data.fov.value = 60f;
            ctp.cameraParams.data.idealLocalCameraPos.value = new Vector3(0f, 0f, -10f);
            var net = go.AddComponent<NetworkStateMachine>();
            var death = go.AddComponent<CharacterDeathBehavior>();
            var hurt = go.AddComponent<SetStateOnHurt>();
            var bodyMachine = go.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body";
            bodyMachine.initialStateType = new SerializableEntityStateType(typeof(SpawnTeleporterState));
            bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var weapon = go.AddComponent<EntityStateMachine>();
            weapon.customName = "Weapon";
            weapon.initialStateType = weapon.mainStateType = new SerializableEntityStateType(typeof(Idle));
            net.stateMachines = new[] { bodyMachine, weapon };
            death.deathStateMachine = bodyMachine; death.idleStateMachine = new[] { weapon };
            hurt.targetStateMachine = bodyMachine; hurt.idleStateMachine = new[] { weapon };
            body.vehicleIdleStateMachine = new[] { weapon };

            var locator = go.AddComponent<SkillLocator>();
            // Only survivors get skills here, so every enemy body is left with an empty
            // SkillLocator; the game's monsters have their own attack skills.
            if (survivor)
            {
                locator.primary = Skill(go, name, "Primary");
                locator.secondary = Skill(go, name, "Secondary");
                locator.utility = Skill(go, name, "Utility");
                locator.special = Skill(go, name, "Special");
            }

            var modelBase = new GameObject("ModelBase", false);
            modelBase.transform.SetParent(go.transform, false);
            var model = Model("mdl" + name.Replace("Body", ""), survivor);
            model.transform.SetParent(modelBase.transform, false);
            model.transform.localPosition = new Vector3(0f, -0.91f, 0f);
            var ml = go.AddComponent<ModelLocator>();
            ml.modelTransform = model.transform;
            ml.modelBaseTransform = modelBase.transform;
            direction.targetTransform = modelBase.transform;
            model.GetComponent<CharacterModel>().body = body;
            var hb = model.GetComponentInChildren<HurtBox>(true);
            if (hb) hb.healthComponent = go.GetComponent<HealthComponent>();
            pack.bodyPrefabs.Add(new[] { go });
            return go;
        }

        private static GenericSkill Skill(GameObject go, string bodyName, string slot)
        {
            var skill = go.AddComponent<GenericSkill>();
            skill.skillName = slot;
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = def.skillName = bodyName + slot;
            // Every survivor skill built here just enters Idle on the Weapon machine with a 4 s
            // recharge; the game's survivors have their own skill states and cooldowns.
            def.activationState = new SerializableEntityStateType(typeof(Idle));
            def.activationStateMachineName = "Weapon";
            def.baseRechargeInterval = 4f;
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = bodyName + slot + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = def } };
            skill._skillFamily = family;
            pack.skillDefs.Add(new[] { def });
            pack.skillFamilies.Add(new[] { family });
            return skill;
        }

        // A plain model: a skinned renderer on two arm bones, a child locator, an animator and a hurtbox;
        // survivors' models get two skins.
        private static GameObject Model(string name, bool skins)
        {
            var model = new GameObject(name, false);
            model.AddComponent<Animator>();
            var mesh = new GameObject(name + "Mesh", false);
            mesh.transform.SetParent(model.transform, false);
            var smr = mesh.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMaterial = Mat("mat" + name, hgStandard);
            var pairs = new List<ChildLocator.NameTransformPair>();
            foreach (var (hand, x) in new[] { ("HandL", -0.4f), ("HandR", 0.4f) })
            {
                var h = new GameObject(hand, false);
                h.transform.SetParent(model.transform, false);
                h.transform.localPosition = new Vector3(x, 1.2f, 0.2f);
                pairs.Add(new ChildLocator.NameTransformPair { name = hand, transform = h.transform });
            }
            smr.bones = new[] { pairs[0].transform, pairs[1].transform };
            model.AddComponent<ChildLocator>().transformPairs = pairs.ToArray();
            var cm = model.AddComponent<CharacterModel>();
            cm.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = smr, defaultMaterial = smr.sharedMaterial } };
            cm.mainSkinnedMeshRenderer = smr;

            var hurtbox = new GameObject("MainHurtbox", false);
            hurtbox.transform.SetParent(model.transform, false);
            hurtbox.transform.localPosition = new Vector3(0f, 0.91f, 0f);
            hurtbox.layer = LayerIndex.entityPrecise.intVal;
            var col = hurtbox.AddComponent<CapsuleCollider>();
            col.radius = 0.6f; col.height = 1.9f;
            var hb = hurtbox.AddComponent<HurtBox>();
            hb.isBullseye = true;
            hb.indexInGroup = 0;
            var group = model.AddComponent<HurtBoxGroup>();
            group.hurtBoxes = new[] { hb };
            group.mainHurtBox = hb;
            group.bullseyeCount = 1;
            hb.hurtBoxGroup = group;

            if (skins)
            {
                var msc = model.AddComponent<ModelSkinController>();
                msc.skins = new[] { Skin("skin" + name + "Default", model, cm), Skin("skin" + name + "Alt", model, cm) };
            }
            return model;
        }

        private static SkinDef Skin(string name, GameObject model, CharacterModel cm)
        {
            var s = ScriptableObject.CreateInstance<SkinDef>();
            s.name = name; s.nameToken = name.ToUpperInvariant(); s.rootObject = model; s.rendererInfos = cm.baseRendererInfos;
            return s;
        }
    }
}
