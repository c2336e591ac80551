/*
 * Registers a playable character built by cloning the Loader's body prefab and reshaping it.
 * Initialize runs in a fixed order. It stops before any registration if the Loader body is
 * unavailable; otherwise it sets up tokens, buffs, unlocks and knockback, registers the skill
 * entity states, and then builds the body, its state machines and its five skill slots. The model
 * is applied next, and the skin list is cut down to one when that fails. Only then are the
 * character-select display, the SurvivorDef and the AI master created, since each of them points
 * at the finished bodyPrefab. The prefabs and the definition are kept in static fields and added
 * to the ContentPacks lists.
 */
using LuffyMod.Modules;
using LuffyMod.Survivor.Components;
using LuffyMod.Survivor.SkillStates;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using System;
using UnityEngine;

namespace LuffyMod.Survivor
{
    // Luffy is a clone of the Loader body with his own stats, state machines,
    // skills, display and master.
    internal static class LuffySurvivor
    {
        /// <summary>
        /// Also used as the cloned prefab's name in InstantiateClone.
        /// </summary>
        public const string BODY_NAME = "LuffyBody";
        public const string MASTER_NAME = "LuffyMonsterMaster";

        internal static GameObject bodyPrefab;
        /// <summary>
        /// Stays null when neither the model nor the Loader display can provide a display.
        /// </summary>
        internal static GameObject displayPrefab;
        /// <summary>
        /// Stays null when the Loader master is missing.
        /// </summary>
        internal static GameObject masterPrefab;
        internal static SurvivorDef survivorDef;

        internal static void Initialize()
        {
            // Nothing to base the body on, so skip before any registration.
            if (!LuffyAssets.loaderBody)
            {
                Log.Error("LuffyMod: Loader body could not be loaded; Luffy will not be registered.");
                return;
            }

            LuffyTokens.Init();
            LuffyBuffs.Init();
            LuffyUnlocks.Init();

            LuffyKnockback.Init();

            // The states are added before the skill definitions that name them as activation
            // states are built.
            RegisterStates();
            CreateBody();
            CreateStateMachines();
            // CreateSkills depends on the machines made one step earlier, because each skill names
            // the machine it runs on.
            CreateSkills();

            // The model is applied after the body and skills exist. When it can't
            // be applied, only the first of the cloned body's skins is kept.
            LuffyModel.LoadBundle();
            if (!LuffyModel.ApplyToBody(bodyPrefab))
            {
                RestrictSkins();
            }

            // Display after the model.
            CreateDisplay();
            // The survivor definition stores displayPrefab and bodyPrefab, so it has to come after
            // both are built.
            CreateSurvivorDef();
            CreateMaster();
        }

        private static void RegisterStates()
        {
            // These five types match the five activation states used in CreateSkills.
            ContentPacks.entityStates.Add(typeof(GumGumPistol));
            ContentPacks.entityStates.Add(typeof(GumGumGatling));
            ContentPacks.entityStates.Add(typeof(GumGumRocket));
            ContentPacks.entityStates.Add(typeof(Gear2));
            ContentPacks.entityStates.Add(typeof(GumGumGiantGatling));
        }

        private static void CreateBody()
        {
            // Passing true registers the clone for networking; every edit below changes this
            // clone, not the Loader prefab.
            bodyPrefab = LuffyAssets.loaderBody.InstantiateClone(BODY_NAME, true);

            // The cloned body's static charge components are removed.
            foreach (LoaderStaticChargeComponent charge
                in bodyPrefab.GetComponentsInChildren<LoaderStaticChargeComponent>(true))
            {
                // DestroyImmediate removes the components right away, so they are gone before the
                // prefab is registered; Destroy would wait until the end of the frame.
                UnityEngine.Object.DestroyImmediate(charge);
            }

            CharacterBody body = bodyPrefab.GetComponent<CharacterBody>();
            body.baseNameToken = "LUFFYMOD_LUFFY_NAME";
            body.subtitleNameToken = "LUFFYMOD_LUFFY_SUBTITLE";
            body.portraitIcon = Icons.Portrait();

            body.bodyColor = new Color(0.85f, 0.12f, 0.12f);
            // The standard crosshair when it was loaded, otherwise the clone's own.
            body._defaultCrosshairPrefab = LuffyAssets.standardCrosshair
                ? LuffyAssets.standardCrosshair
                : body._defaultCrosshairPrefab;
            body.hideCrosshair = false;

            // Without a loaded pod, the clone keeps the pod it inherited from the Loader.
            if (LuffyAssets.survivorPod)
                body.preferredPodPrefab = LuffyAssets.survivorPod;

            // Rubber Body: no fall damage.
            body.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;

            // Health comes from MUL-T when this runs, or 200 when it can't be read; the per-level
            // gain below is derived from it.
            body.baseMaxHealth = MultHealth();
            body.baseRegen = 1.5f;
            body.baseArmor = 10f;
            body.baseMaxShield = 0f;
            body.baseDamage = 12f;
            body.baseAttackSpeed = 1f;
            body.baseCrit = 1f;
            body.baseMoveSpeed = 7f;
            body.baseJumpPower = 16f;
            body.baseJumpCount = 1;

            body.autoCalculateLevelStats = true;
            // With the 200 fallback, 200 x 0.3 = 60 health per level, rounded to a whole number.
            body.levelMaxHealth = Mathf.Round(body.baseMaxHealth * 0.3f);
            body.levelMaxShield = 0f;
            // From the 1.5 and 12 bases this gives 0.3 regen and 2.4 damage per level; every other
            // stat stays flat across levels.
            body.levelRegen = body.baseRegen * 0.2f;
            body.levelDamage = body.baseDamage * 0.2f;
            body.levelArmor = 0f;
            body.levelAttackSpeed = 0f;
            body.levelCrit = 0f;
            body.levelMoveSpeed = 0f;
            body.levelJumpPower = 0f;

            // Each component is added only when it is missing, so one already on the clone is not
            // doubled.
            if (!bodyPrefab.GetComponent<Gear2Controller>())
                bodyPrefab.AddComponent<Gear2Controller>();
            if (!bodyPrefab.GetComponent<LuffyUltimate>())
                bodyPrefab.AddComponent<LuffyUltimate>();

            // Registered after all the edits above are done.
            ContentPacks.bodyPrefabs.Add(bodyPrefab);
        }

        // Luffy's base health is MUL-T's, with a fallback when it can't be read.
        private static float MultHealth()
        {
            // Used when MUL-T's prefab, its CharacterBody or a usable health value is missing, and
            // also when loading throws.
            const float FALLBACK = 200f;
            float health = FALLBACK;
            try
            {
                GameObject mult = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/ToolbotBody");
                CharacterBody b = mult ? mult.GetComponent<CharacterBody>() : null;
                // A value of 1 or less is rejected and the fallback is kept.
                if (b && b.baseMaxHealth > 1f)
                {
                    health = b.baseMaxHealth;
                }
                Log.Info("LuffyMod: base health " + health.ToString()
                    + (b ? " (MUL-T's)" : " (fallback, MUL-T not found)"));
            }
            catch (Exception e)
            {
                Log.Warning("LuffyMod: could not read MUL-T's health, using " + FALLBACK + ": " + e.Message);
            }
            return health;
        }

        private static void CreateStateMachines()
        {
            // The Loader's machines are removed so only the five below exist. Skill defs find
            // their machine by name, so renaming one here must also be done in CreateSkills.
            StateMachines.ClearEntityStateMachines(bodyPrefab);
            // Body starts in SpawnTeleporterState and idles in GenericCharacterMain; the ultimate
            // also runs on this machine, so it replaces the main state while it lasts.
            StateMachines.AddMainEntityStateMachine(bodyPrefab, "Body", typeof(EntityStates.GenericCharacterMain), typeof(EntityStates.SpawnTeleporterState));
            StateMachines.AddEntityStateMachine(bodyPrefab, "Weapon");
            StateMachines.AddEntityStateMachine(bodyPrefab, "Weapon2");
            StateMachines.AddEntityStateMachine(bodyPrefab, "Hook");
            StateMachines.AddEntityStateMachine(bodyPrefab, "Gear");
        }

        private static void CreateSkills()
        {
            // Removes the Loader skills from the clone first, so the five slots below are the only
            // ones.
            Skills.ClearGenericSkills(bodyPrefab);
            // The passive only supplies a name, description and icon; the fall-damage immunity
            // itself is the body flag set in CreateBody.
            bodyPrefab.GetComponent<SkillLocator>().passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = "LUFFYMOD_LUFFY_PASSIVE_NAME",
                skillDescriptionToken = "LUFFYMOD_LUFFY_PASSIVE_DESCRIPTION",
                icon = Icons.Passive()
            };

            // ---------- Primary: Gum-Gum Pistol ----------
            // Stepped, so consecutive presses alternate arms.
            GenericSkill pistol = Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Primary);
            // With zero required and consumed stock and no recharge interval, the pistol never
            // runs out and can fire whenever the Weapon machine accepts it.
            SteppedSkillDef pistolDef = Skills.CreateSkillDef<SteppedSkillDef>(new SkillDefInfo
            {
                skillName = "LuffyGumGumPistol",
                skillNameToken = "LUFFYMOD_LUFFY_PRIMARY_PISTOL_NAME",
                skillDescriptionToken = "LUFFYMOD_LUFFY_PRIMARY_PISTOL_DESCRIPTION",
                skillIcon = Icons.Pistol(),
                activationState = new SerializableEntityStateType(typeof(GumGumPistol)),
                activationStateMachineName = "Weapon",
                interruptPriority = InterruptPriority.Any,
                baseRechargeInterval = 0f,
                baseMaxStock = 1,
                rechargeStock = 1,
                requiredStock = 0,
                stockToConsume = 0,
                isCombatSkill = true,
                mustKeyPress = false,
                cancelSprintingOnActivation = true
            });
            // Two steps, one for each arm.
            pistolDef.stepCount = 2;
            pistolDef.stepGraceDuration = 0.4f;
            Skills.AddSkillToFamily(pistol.skillFamily, pistolDef);

            // ---------- Secondary: Gum-Gum Gatling ----------
            GenericSkill gatling = Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Secondary);
            // Runs on the same Weapon machine as the pistol, so the two never run at the same
            // time.
            SkillDef gatlingDef = Skills.CreateSkillDef<SkillDef>(new SkillDefInfo
            {
                skillName = "LuffyGumGumGatling",
                skillNameToken = "LUFFYMOD_LUFFY_SECONDARY_GATLING_NAME",
                skillDescriptionToken = "LUFFYMOD_LUFFY_SECONDARY_GATLING_DESCRIPTION",
                skillIcon = Icons.Gatling(),
                activationState = new SerializableEntityStateType(typeof(GumGumGatling)),
                activationStateMachineName = "Weapon",
                interruptPriority = InterruptPriority.Skill,
                baseRechargeInterval = LuffyStaticValues.gatlingCooldown,
                beginSkillCooldownOnSkillEnd = true,
                isCombatSkill = true,
                mustKeyPress = true,
                cancelSprintingOnActivation = true
            });
            Skills.AddSkillToFamily(gatling.skillFamily, gatlingDef);

            // ---------- Utility: Gum-Gum Rocket ----------
            GenericSkill rocket = Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Utility);
            // Runs on its own Hook machine, separate from the Weapon skills.
            SkillDef rocketDef = Skills.CreateSkillDef<SkillDef>(new SkillDefInfo
            {
                skillName = "LuffyGumGumRocket",
                skillNameToken = "LUFFYMOD_LUFFY_UTILITY_ROCKET_NAME",
                skillDescriptionToken = "LUFFYMOD_LUFFY_UTILITY_ROCKET_DESCRIPTION",
                skillIcon = Icons.Rocket(),
                activationState = new SerializableEntityStateType(typeof(GumGumRocket)),
                activationStateMachineName = "Hook",
                interruptPriority = InterruptPriority.PrioritySkill,
                baseRechargeInterval = LuffyStaticValues.rocketCooldown,
                beginSkillCooldownOnSkillEnd = true,
                isCombatSkill = false,
                mustKeyPress = true,
                cancelSprintingOnActivation = false
            });
            Skills.AddSkillToFamily(rocket.skillFamily, rocketDef);

            // ---------- Special: Gear Second ----------
            GenericSkill gear = Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Special);
            // Gear Second uses its own Gear machine, so the boost can run alongside the attack
            // states.
            SkillDef gearDef = Skills.CreateSkillDef<SkillDef>(new SkillDefInfo
            {
                skillName = "LuffyGearSecond",
                skillNameToken = "LUFFYMOD_LUFFY_SPECIAL_GEAR2_NAME",
                skillDescriptionToken = "LUFFYMOD_LUFFY_SPECIAL_GEAR2_DESCRIPTION",
                skillIcon = Icons.Gear2(),
                activationState = new SerializableEntityStateType(typeof(Gear2)),
                activationStateMachineName = "Gear",
                interruptPriority = InterruptPriority.PrioritySkill,
                baseRechargeInterval = LuffyStaticValues.gear2Cooldown,
                isCombatSkill = false,
                mustKeyPress = true,
                cancelSprintingOnActivation = false
            });
            Skills.AddSkillToFamily(gear.skillFamily, gearDef);

            // ---------- Ultimate: Gum-Gum Giant Gatling ----------
            // Its own "Ultimate" slot; the stock is granted by LuffyUltimate, not recharged.
            GenericSkill ultimate = Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, "Ultimate");
            ultimate.loadoutTitleToken = "LUFFYMOD_LUFFY_ULTIMATE_SLOT";
            // One stock that never refills on a timer (rechargeStock 0) and is not filled when the
            // skill is assigned, so it starts empty; each use needs and spends that one stock.
            SkillDef ultimateDef = Skills.CreateSkillDef<SkillDef>(new SkillDefInfo
            {
                skillName = "LuffyGumGumGiantGatling",
                skillNameToken = "LUFFYMOD_LUFFY_ULTIMATE_GIANTGATLING_NAME",
                skillDescriptionToken = "LUFFYMOD_LUFFY_ULTIMATE_GIANTGATLING_DESCRIPTION",
                skillIcon = Icons.GiantGatling(),
                activationState = new SerializableEntityStateType(typeof(GumGumGiantGatling)),
                activationStateMachineName = "Body",
                interruptPriority = InterruptPriority.PrioritySkill,
                baseRechargeInterval = 0f,
                baseMaxStock = 1,
                rechargeStock = 0,
                requiredStock = 1,
                stockToConsume = 1,
                fullRestockOnAssign = false,
                isCombatSkill = true,
                mustKeyPress = true,
                cancelSprintingOnActivation = true
            });
            Skills.AddSkillToFamily(ultimate.skillFamily, ultimateDef);
            // Exposed through LuffyUltimate's static field, which holds the def created by the
            // latest Initialize call.
            LuffyUltimate.skillDef = ultimateDef;
        }

        // Keeps only the first skin of the cloned body's model.
        private static void RestrictSkins()
        {
            // Returns without changes when the body has no model locator or no model.
            ModelLocator ml = bodyPrefab.GetComponent<ModelLocator>();
            if (!ml || !ml.modelTransform) return;
            ModelSkinController msc = ml.modelTransform.GetComponent<ModelSkinController>();
            // A list is replaced only when it has two or more skins, and it becomes a one-element
            // array holding the first skin.
            if (msc && msc.skins != null && msc.skins.Length > 1)
                msc.skins = new SkinDef[] { msc.skins[0] };
        }

        private static void CreateDisplay()
        {
            // Luffy's own display when the model provides one, otherwise a clone
            // of the Loader display pointed at Luffy's body.
            displayPrefab = LuffyModel.CreateDisplay();
            if (displayPrefab) return;

            // When there is no source at all, displayPrefab stays null and the SurvivorDef is
            // created without a display.
            if (!LuffyAssets.loaderDisplay) return;
            // Passing false means the display clone is not registered for networking.
            displayPrefab = LuffyAssets.loaderDisplay.InstantiateClone("LuffyDisplay", false);

            foreach (var dc in displayPrefab.GetComponentsInChildren<CharacterSelectSurvivorPreviewDisplayController>(true))
            {
                dc.bodyPrefab = bodyPrefab;
                // Emptied so that changing loadout skills triggers none of the Loader's preview
                // reactions.
                dc.skillChangeResponses = new CharacterSelectSurvivorPreviewDisplayController.SkillChangeResponse[0];
                // The cloned responses belong to the original character.
                dc.skinChangeResponses = new CharacterSelectSurvivorPreviewDisplayController.SkinChangeResponse[0];
            }
        }

        private static void CreateSurvivorDef()
        {
            survivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            survivorDef.bodyPrefab = bodyPrefab;
            survivorDef.displayPrefab = displayPrefab;
            // Same red as the body colour.
            survivorDef.primaryColor = new Color(0.85f, 0.12f, 0.12f);
            survivorDef.cachedName = "Luffy";
            survivorDef.displayNameToken = "LUFFYMOD_LUFFY_NAME";
            survivorDef.descriptionToken = "LUFFYMOD_LUFFY_DESCRIPTION";
            // The end-of-run flavour lines.
            survivorDef.outroFlavorToken = "LUFFYMOD_LUFFY_OUTRO_FLAVOR";
            survivorDef.mainEndingEscapeFailureFlavorToken = "LUFFYMOD_LUFFY_OUTRO_FAILURE";
            // Sort key for character select; the fractional value places the character between
            // entries at 100 and 101.
            survivorDef.desiredSortPosition = 100.5f;
            // No unlockable, so the survivor can be selected from the start.
            survivorDef.unlockableDef = null;
            survivorDef.hidden = false;
            ContentPacks.survivorDefs.Add(survivorDef);
        }

        private static void CreateMaster()
        {
            // Without the Loader master nothing is cloned or registered, and masterPrefab stays
            // null.
            if (!LuffyAssets.loaderMaster) return;
            masterPrefab = LuffyAssets.loaderMaster.InstantiateClone(MASTER_NAME, true);
            CharacterMaster master = masterPrefab.GetComponent<CharacterMaster>();
            // Points the AI master at this body instead of the Loader's.
            if (master) master.bodyPrefab = bodyPrefab;
            ContentPacks.masterPrefabs.Add(masterPrefab);
        }
    }
}
