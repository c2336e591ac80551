/*
 * Replaces the placeholder model on LuffyBody with one loaded from an asset bundle. LoadBundle
 * must run first: it loads mdlLuffy into modelPrefab and leaves it null on any failure, so later
 * calls fall back. ApplyToBody then instantiates the model under the body's model base, destroys
 * the old model, and rebuilds the pieces the body needs: child locator, character model with
 * converted materials, hurtbox, skins, arm rig, aim twist and ragdoll. Only after all of that does
 * it set applied. CreateDisplay builds nothing until applied is true. Materials are converted to a
 * shader sampled from the old model and cached per source material.
 */
using HG;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LuffyMod.Survivor
{
    /// <summary>
    /// Loads the Luffy asset bundle and wires the real model onto LuffyBody, replacing the Loader
    /// placeholder model.
    /// </summary>
    internal static class LuffyModel
    {
        internal const string BundleFileName = "luffybundle";
        internal const string ModelAssetName = "mdlLuffy";

        internal static AssetBundle bundle;
        internal static GameObject modelPrefab;
        /// <summary>
        /// Set only at the end of a successful ApplyToBody, and CreateDisplay checks it before
        /// building anything.
        /// </summary>
        internal static bool applied;

        // HGStandard shader taken from the Loader model; converted materials are cached per source material.
        private static Shader hopooShader;
        /// <summary>
        /// Renderers sharing one source material also share one converted copy. Nothing in this
        /// class clears the cache, so entries made before hopooShader is reassigned keep the shader
        /// they were built with.
        /// </summary>
        private static readonly Dictionary<Material, Material> convertedMaterials = new Dictionary<Material, Material>();

        // ChildLocator name -> pipe-separated candidate bone names, first match wins. Missing bones are
        // simply left out of the locator.
        private static readonly string[,] childMap = new string[,]
        {
            { "Base", "world_joint|root ground" },
            { "Root", "hip_joint|root hips" },
            { "Pelvis", "hip_joint|pelvis" },
            { "Stomach", "spine1_joint|spine lower" },
            { "Chest", "spine2_joint|spine upper" },
            { "Neck", "neck_joint|head neck lower" },
            { "Head", "Head_Face|head neck upper" },
            { "HeadCenter", "Head_Face|head neck upper" },
            { "Hat", "hat_joint|Straw Hat" },
            { "UpperArmL", "l_shoulder_joint|arm *side* shoulder 2.L" },
            { "LowerArmL", "l_elbow_joint|arm *side* elbow.L" },
            { "HandL", "l_hand_joint|arm *side* palm.L" },
            { "MuzzleLeft", "l_hand_joint|arm *side* palm.L" },
            { "UpperArmR", "r_shoulder_joint|arm *side* shoulder 2.R" },
            { "LowerArmR", "r_elbow_joint|arm *side* elbow.R" },
            { "HandR", "r_hand_joint|arm *side* palm.R" },
            { "MuzzleRight", "r_hand_joint|arm *side* palm.R" },
            { "ThighL", "l_leg1_ik_joint|leg *side* thigh.L" },
            { "CalfL", "l_leg2_ik_joint|leg *side* knee.L" },
            { "FootL", "l_leg3_ik_joint|leg *side* ankle.L" },
            { "ThighR", "r_leg1_ik_joint|leg *side* thigh.R" },
            { "CalfR", "r_leg2_ik_joint|leg *side* knee.R" },
            { "FootR", "r_leg3_ik_joint|leg *side* ankle.R" },
            { "MainHurtbox", "MainHurtbox" },
        };

        /// <summary>
        /// Tries AssetBundles/luffybundle first, then luffybundle directly in the plugin folder,
        /// and stops at the first file that loads. If the config turns the model off, bundle and
        /// modelPrefab are left untouched and stay null.
        /// </summary>
        internal static void LoadBundle()
        {
            if (!Modules.LuffyConfig.UseLuffyModel)
            {
                Log.Info("LuffyMod: Model.UseLuffyModel = false - keeping the Loader placeholder model.");
                return;
            }

            try
            {
                // Info.Location is the path of the plugin DLL, so both candidates are relative to
                // the folder that holds it.
                string pluginFolder = System.IO.Path.GetDirectoryName(LuffyPlugin.instance.Info.Location);
                string[] candidates =
                {
                    System.IO.Path.Combine(pluginFolder, "AssetBundles", BundleFileName),
                    System.IO.Path.Combine(pluginFolder, BundleFileName),
                };
                foreach (string candidate in candidates)
                {
                    if (System.IO.File.Exists(candidate))
                    {
                        bundle = AssetBundle.LoadFromFile(candidate);
                        // A file that exists but fails to load leaves bundle null, so the loop
                        // moves on to the next candidate.
                        if (bundle)
                        {
                            Log.Info("LuffyMod: loaded asset bundle " + candidate);
                            break;
                        }
                    }
                }

                if (!bundle)
                {
                    Log.Warning("LuffyMod: luffybundle not found next to LuffyMod.dll - using the Loader placeholder model.");
                    return;
                }

                modelPrefab = bundle.LoadAsset<GameObject>(ModelAssetName);
                // With modelPrefab null, ApplyToBody returns false straight away and the
                // placeholder stays.
                if (!modelPrefab)
                {
                    Log.Warning("LuffyMod: mdlLuffy is not in luffybundle - using the Loader placeholder model.");
                }
            }
            catch (Exception e)
            {
                Log.Error("LuffyMod: failed to load luffybundle - using the Loader placeholder model.\n" + e);
                // Both are cleared so ApplyToBody and CreateDisplay fall back even if the bundle
                // had loaded before the exception.
                bundle = null;
                modelPrefab = null;
            }
        }

        /// <summary>Swap LuffyBody's placeholder for the real model. Returns false to keep the fallback.</summary>
        internal static bool ApplyToBody(GameObject bodyPrefab)
        {
            // Both early returns leave the body untouched, so the caller can simply keep the
            // placeholder.
            if (!modelPrefab)
            {
                return false;
            }

            ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
            if (!modelLocator || !modelLocator.modelTransform)
            {
                Log.Error("LuffyMod: LuffyBody has no ModelLocator/model - keeping placeholder.");
                return false;
            }

            // Sample the HGStandard shader from the Loader's already-built model so our converted
            // materials use the same shader.
            hopooShader = FindHopooShader(modelLocator.modelTransform);

            // The old model is captured here before anything is destroyed. FindHopooShader just
            // above also has to run before the destroy, because it reads that model's materials.
            Transform oldModel = modelLocator.modelTransform;
            // Falls back to the old model's parent when no model base is set, so the new model
            // hangs where the old one did.
            Transform modelBase = modelLocator.modelBaseTransform ? modelLocator.modelBaseTransform : oldModel.parent;

            // Passing false for worldPositionStays makes the local transform set below relative to
            // modelBase.
            GameObject model = UnityEngine.Object.Instantiate(modelPrefab, modelBase, false);
            model.name = ModelAssetName;
            model.transform.localRotation = Quaternion.identity;
            model.transform.localScale = Vector3.one;
            // Example: a capsule with center.y 0 and height 1.82 has its bottom at -0.91. With
            // modelBase at local y 0.5, the model goes to local y -1.41, which puts its origin at
            // the capsule bottom.
            model.transform.localPosition = FeetOffset(bodyPrefab, modelBase);
            Log.Info(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "LuffyMod: model swap - ModelBase local={0} old model local={1} new model local={2}",
                modelBase.localPosition, oldModel.localPosition, model.transform.localPosition));

            // Removed at once, so references to it already read as destroyed when
            // ReportBrokenReferences scans the body.
            UnityEngine.Object.DestroyImmediate(oldModel.gameObject);

            modelLocator.modelTransform = model.transform;
            modelLocator.modelBaseTransform = modelBase;

            Animator animator = model.GetComponent<Animator>();

            CharacterDirection characterDirection = bodyPrefab.GetComponent<CharacterDirection>();
            if (characterDirection)
            {
                // The body now turns the model base instead of an animator-forward transform, and
                // root rotation no longer steers direction. The new model's Animator, which is
                // null if the model has none, is handed over.
                characterDirection.targetTransform = modelBase;
                characterDirection.overrideAnimatorForwardTransform = null;
                characterDirection.rootMotionAccumulator = null;
                characterDirection.modelAnimator = animator;
                characterDirection.driveFromRootRotation = false;
            }

            // Order matters here. The locator must exist before SetupHurtboxes finds MainHurtbox
            // through it. The character model must exist before LuffySkins.Init receives it.
            // LuffySkins.Init must fill skins before they are copied into the skin controller.
            ChildLocator childLocator = SetupChildLocator(model);
            CharacterModel characterModel = SetupCharacterModel(model, bodyPrefab.GetComponent<CharacterBody>(), childLocator);
            SetupHurtboxes(model, bodyPrefab, childLocator);
            LuffySkins.Init(model, characterModel);

            ModelSkinController skinController = model.AddComponent<ModelSkinController>();
            skinController.skins = LuffySkins.skins.ToArray();

            // The stretch arms are the model's own parts.
            Log.Info(Components.LuffyArmRig.Setup(model) ? "LuffyMod: stretch-arm rig ready (model's own stretch arms)." : "LuffyMod: model has no stretch-arm parts; using line arms.");
            // Upper body tilts toward the aim while the lower body holds the move heading.
            Log.Info(Components.LuffyAimTwist.Setup(model) ? "LuffyMod: upper/lower body aim twist ready." : "LuffyMod: model lacks hip/spine joints; no aim twist.");
            RagdollController ragdoll = Components.LuffyRagdoll.Setup(model);
            Log.Info(ragdoll ? "LuffyMod: ragdoll ready (" + ragdoll.bones.Length + " bones)." : "LuffyMod: no ragdoll (bones missing).");

            // Runs after the swap, so any component field still pointing at the destroyed model
            // shows up as a Unity null.
            ReportBrokenReferences(bodyPrefab);
            applied = true;
            Log.Info("LuffyMod: real Luffy model in use (" + characterModel.baseRendererInfos.Length + " renderers, " + LuffySkins.skins.Count + " skin(s)).");
            return true;
        }

        /// <summary>A mdlLuffy clone for object previews and the character-select display; null if no real model.</summary>
        internal static GameObject CreateDisplay()
        {
            // Requires both a loaded prefab and a completed swap, so no display is built while the
            // body keeps the placeholder.
            if (!modelPrefab || !applied)
            {
                return null;
            }

            // Use the authored LuffyDisplay prefab when the bundle ships it.
            GameObject bundleDisplay = bundle ? bundle.LoadAsset<GameObject>("LuffyDisplay") : null;
            if (bundleDisplay)
            {
                // The false argument means the clone is not registered for networking, which is
                // all a menu preview needs.
                GameObject displayRoot = R2API.PrefabAPI.InstantiateClone(bundleDisplay, "LuffyDisplay", false);
                // The authored display is taken to nest its model as the first child. If it has no
                // children, the root itself gets the CharacterModel.
                GameObject body = displayRoot.transform.childCount > 0 ? displayRoot.transform.GetChild(0).gameObject : displayRoot;
                CharacterModel characterModel = body.AddComponent<CharacterModel>();
                characterModel.autoPopulateLightInfos = true;
                characterModel.baseRendererInfos = BuildRendererInfos(body);
                characterModel.itemDisplayRuleSet = EmptyItemDisplays();
                // A skin controller is added only when there is more than one skin and the display
                // contains an object named pre_body.
                if (LuffySkins.skins.Count > 1 && FindDeep(body.transform, "pre_body"))
                {
                    body.AddComponent<ModelSkinController>().skins = LuffySkins.skins.ToArray();
                }
                displayRoot.AddComponent<Components.LuffyDisplayVoice>();
                return displayRoot;
            }

            // Fallback: a mdlLuffy clone without its hurtbox.
            GameObject display = R2API.PrefabAPI.InstantiateClone(modelPrefab, "LuffyDisplay", false);
            // Transform.Find without a slash checks direct children only, so a MainHurtbox nested
            // deeper would stay on the clone.
            Transform hurtbox = display.transform.Find("MainHurtbox");
            if (hurtbox)
            {
                UnityEngine.Object.DestroyImmediate(hurtbox.gameObject);
            }
            CharacterModel displayModel = display.AddComponent<CharacterModel>();
            displayModel.autoPopulateLightInfos = true;
            displayModel.baseRendererInfos = BuildRendererInfos(display);
            displayModel.itemDisplayRuleSet = EmptyItemDisplays();
            ModelSkinController displaySkins = display.AddComponent<ModelSkinController>();
            displaySkins.skins = LuffySkins.skins.ToArray();
            return display;
        }

        // Lands the feet on the ground: the capsule's bottom minus the model base's local height.
        private static Vector3 FeetOffset(GameObject bodyPrefab, Transform modelBase)
        {
            CapsuleCollider capsule = bodyPrefab.GetComponent<CapsuleCollider>();
            // Without a capsule, -0.91 is used as the bottom height.
            float capsuleBottom = capsule ? capsule.center.y - capsule.height * 0.5f : -0.91f;
            return new Vector3(0f, capsuleBottom - modelBase.localPosition.y, 0f);
        }

        /// <summary>
        /// Depth-first and pre-order: a node is tested before its children, and the first match in
        /// child order wins. Returns null when no node in the subtree has exactly that name.
        /// </summary>
        private static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name)
            {
                return t;
            }
            for (int i = 0; i < t.childCount; i++)
            {
                Transform found = FindDeep(t.GetChild(i), name);
                if (found)
                {
                    return found;
                }
            }
            return null;
        }

        private static ChildLocator SetupChildLocator(GameObject model)
        {
            ChildLocator locator = model.GetComponent<ChildLocator>();
            if (!locator)
            {
                locator = model.AddComponent<ChildLocator>();
            }

            List<ChildLocator.NameTransformPair> pairs = new List<ChildLocator.NameTransformPair>();
            // GetLength(0) is the row count, one row per locator name.
            for (int i = 0; i < childMap.GetLength(0); i++)
            {
                Transform found = null;
                // Pipe-separated aliases: the first bone found wins.
                foreach (string candidate in childMap[i, 1].Split(new[] { '|' }))
                {
                    found = FindDeep(model.transform, candidate);
                    if (found)
                    {
                        break;
                    }
                }
                // A name with no matching bone is logged and left out, so lookups of that name
                // later find nothing. SetupHurtboxes needs MainHurtbox to be found here.
                if (!found)
                {
                    Log.Warning("LuffyMod: bone '" + childMap[i, 1] + "' not found for ChildLocator '" + childMap[i, 0] + "'");
                    continue;
                }
                pairs.Add(new ChildLocator.NameTransformPair { name = childMap[i, 0], transform = found });
            }
            // Overwrites any pairs that an existing ChildLocator on the model already had.
            locator.transformPairs = pairs.ToArray();
            return locator;
        }

        private static CharacterModel SetupCharacterModel(GameObject model, CharacterBody body, ChildLocator locator)
        {
            CharacterModel characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            characterModel.autoPopulateLightInfos = true;
            characterModel.baseRendererInfos = BuildRendererInfos(model);
            characterModel.itemDisplayRuleSet = EmptyItemDisplays();

            // Uses the first of these names found anywhere in the hierarchy. If none exists,
            // mainSkinnedMeshRenderer stays unset.
            Transform bodyMesh = FindDeep(model.transform, "pre_body") ?? FindDeep(model.transform, "body") ?? FindDeep(model.transform, "LuffyBody");
            if (bodyMesh)
            {
                characterModel.mainSkinnedMeshRenderer = bodyMesh.GetComponent<SkinnedMeshRenderer>();
            }

            return characterModel;
        }

        /// <summary>
        /// Converts the materials of every SkinnedMeshRenderer in place, inactive ones included,
        /// and records each renderer's first converted material as its default. MeshRenderers are
        /// neither converted nor listed.
        /// </summary>
        internal static CharacterModel.RendererInfo[] BuildRendererInfos(GameObject model)
        {
            List<CharacterModel.RendererInfo> infos = new List<CharacterModel.RendererInfo>();
            foreach (SkinnedMeshRenderer renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Material[] mats = renderer.sharedMaterials;
                for (int j = 0; j < mats.Length; j++)
                {
                    mats[j] = ToHopoo(mats[j]);
                }
                // sharedMaterials returns a copy of the array, so the edited array must be
                // assigned back for the conversion to take effect.
                renderer.sharedMaterials = mats;
                infos.Add(new CharacterModel.RendererInfo
                {
                    renderer = renderer,
                    defaultMaterial = mats.Length > 0 ? mats[0] : null,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false,
                    hideOnDeath = false,
                });
            }
            return infos.ToArray();
        }

        private static ItemDisplayRuleSet emptyIdrs;
        private static ItemDisplayRuleSet EmptyItemDisplays()
        {
            // Built once and reused by every CharacterModel made here. The empty rule-group array
            // means no item displays attach to the model.
            if (emptyIdrs)
            {
                return emptyIdrs;
            }
            emptyIdrs = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            emptyIdrs.name = "idrsLuffy";
            emptyIdrs.keyAssetRuleGroups = new ItemDisplayRuleSet.KeyAssetRuleGroup[0];
            return emptyIdrs;
        }

        private static void SetupHurtboxes(GameObject model, GameObject bodyPrefab, ChildLocator locator)
        {
            // Found through the child locator, so this works only if SetupChildLocator matched the
            // MainHurtbox bone.
            Transform hurtbox = locator.FindChild("MainHurtbox");
            if (!hurtbox)
            {
                Log.Error("LuffyMod: MainHurtbox missing on mdlLuffy - the body would be unhittable.");
                return;
            }

            HealthComponent healthComponent = bodyPrefab.GetComponent<HealthComponent>();

            HurtBoxGroup group = model.AddComponent<HurtBoxGroup>();

            hurtbox.gameObject.layer = LayerIndex.entityPrecise.intVal;
            HurtBox hurtBox = hurtbox.gameObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = healthComponent;
            hurtBox.isBullseye = true;
            hurtBox.isSniperTarget = true;
            hurtBox.damageModifier = HurtBox.DamageModifier.Normal;
            hurtBox.hurtBoxGroup = group;
            // The single hurtbox is main, bullseye and index 0. The group's array, mainHurtBox and
            // bullseyeCount of 1 below must stay consistent with that.
            hurtBox.indexInGroup = 0;

            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            group.bullseyeCount = 1;
        }

        private static Shader FindHopooShader(Transform loaderModel)
        {
            foreach (Renderer renderer in loaderModel.GetComponentsInChildren<Renderer>(true))
            {
                Material mat = renderer.sharedMaterial;
                // Takes the first renderer whose shared material uses a shader with HGStandard
                // anywhere in its name, ignoring case.
                if (mat && mat.shader && mat.shader.name.IndexOf("HGStandard", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Log.Info("LuffyMod: using shader " + mat.shader.name + " from Loader's materials.");
                    return mat.shader;
                }
            }

            Log.Warning("LuffyMod: HGStandard shader not found on Loader's model; Luffy keeps Unity Standard materials.");
            return null;
        }

        internal static Material ToHopoo(Material src)
        {
            // When the shader search failed, the source is returned unchanged, so Luffy keeps the
            // Unity Standard materials.
            if (!src || !hopooShader)
            {
                return src;
            }
            if (convertedMaterials.TryGetValue(src, out Material converted))
            {
                return converted;
            }

            // Only the base colour and main texture are copied; no other source properties carry
            // over.
            Material dst = new Material(hopooShader);
            dst.name = src.name;
            dst.SetColor("_Color", src.color);
            if (src.mainTexture)
            {
                dst.SetTexture("_MainTex", src.mainTexture);
            }
            // Alpha-tested sources become cutout materials. For example, a source with _Cutoff 0.3
            // keeps 0.3, and one without that property gets 0.5.
            if (src.IsKeywordEnabled("_ALPHATEST_ON"))
            {
                SetFloatIfPresent(dst, "_EnableCutout", 1f);
                dst.EnableKeyword("CUTOUT");
                SetFloatIfPresent(dst, "_Cutoff", src.HasProperty("_Cutoff") ? src.GetFloat("_Cutoff") : 0.5f);
            }
            // Soften the specular to a gentle, wide sheen.
            SetFloatIfPresent(dst, "_SpecularStrength", 0.1f);
            SetFloatIfPresent(dst, "_SpecularExponent", 4f);
            dst.EnableKeyword("DITHER");

            convertedMaterials[src] = dst;
            return dst;
        }

        private static void SetFloatIfPresent(Material m, string prop, float v)
        {
            // Not every shader that matched HGStandard has to expose each property, so absent ones
            // are skipped rather than set.
            if (m.HasProperty(prop))
            {
                m.SetFloat(prop, v);
            }
        }

        /// <summary>
        /// Checks every public and private instance field of each component whose type is a Unity
        /// object. A plain null fails the type pattern and is not counted; only references to
        /// destroyed objects are. Fields that throw on read are skipped.
        /// </summary>
        private static void ReportBrokenReferences(GameObject bodyPrefab)
        {
            int broken = 0;
            foreach (Component c in bodyPrefab.GetComponents<Component>())
            {
                // A missing script on the prefab comes back as a null Component entry.
                if (!c)
                {
                    continue;
                }
                foreach (System.Reflection.FieldInfo field in c.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                {
                    if (!typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType))
                    {
                        continue;
                    }
                    object value;
                    try { value = field.GetValue(c); } catch { continue; }
                    if (value is UnityEngine.Object obj && !obj)
                    {
                        broken++;
                        Log.Warning("LuffyMod: " + c.GetType().Name + "." + field.Name + " still referenced the removed Loader model.");
                    }
                }
            }
            if (broken == 0)
            {
                Log.Info("LuffyMod: no body references to the old model remain.");
            }
        }
    }
}
