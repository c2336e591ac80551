/*
 * Builds the character's selectable skins from one model that holds every outfit as separate
 * skinned meshes. Init looks for the pre-timeskip body mesh. When it is found, Init makes the
 * default skin from PreTimeskipParts and then adds each further outfit only if that outfit's
 * marker mesh is present, passing unlockables for three of them. Every skin comes from CreateSkin
 * with its own copy of the model's renderer infos and an activation list that turns on the
 * outfit's meshes and turns off every other skinned mesh. Icons are generated at run time as
 * three-colour textures. The results end up in defaultSkin and skins.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace LuffyMod.Survivor
{
    internal static class LuffySkins
    {
        /// <summary>
        /// Reassigned by every Init call; in the forms branch it is also the first entry of skins.
        /// </summary>
        internal static SkinDef defaultSkin;
        /// <summary>
        /// Rebuilt from empty on each Init, in order: default first, then whichever of Marineford,
        /// Alabasta, Stampede and mastery are present.
        /// </summary>
        internal static readonly List<SkinDef> skins = new List<SkinDef>();

        // What each skin shows. Every form lives in the same model, so a skin
        // switches on its listed objects and switches off all the others.
        internal static readonly string[] PreTimeskipParts =
            { "pre_body", "pre_l_leg", "pre_r_leg", "pre_l_arm", "pre_r_arm", "pre_face_smile" };
        internal static readonly string[] MarinefordParts =
            { "body", "face_normal", "l_arm", "r_arm", "l_hand_close", "r_hand_close" };
        internal static readonly string[] AlabastaParts =
            { "alab_body", "alab_face_normal", "alab_l_arm", "alab_r_arm",
              "alab_l_hand_close", "alab_r_hand_close", "alab_l_leg", "alab_r_leg" };
        internal static readonly string[] StampedeParts =
            { "stam_body", "stam_backpack", "stam_helmet", "stam_hat", "stam_hat_hair", "stam_face_normal",
              "stam_shirts", "stam_shirts_ura", "stam_waist_cloth", "stam_l_arm", "stam_r_arm",
              "stam_l_hand_close", "stam_r_hand_close", "stam_l_leg", "stam_r_leg" };
        internal static readonly string[] AfroParts =
            { "afro_body", "afro_hair", "afro_face_normal", "afro_l_arm", "afro_r_arm",
              "afro_l_hand_close", "afro_r_hand_close" };

        /// Builds the skin list. A skin whose mesh isn't in the bundle simply
        /// isn't registered - nothing throws, the others still show up.
        internal static void Init(GameObject model, CharacterModel characterModel)
        {
            // Cleared first so that calling Init again does not add each skin twice.
            skins.Clear();

            // The pre-timeskip body mesh decides the whole layout; the search covers the root and
            // every descendant, so the mesh can sit at any depth.
            bool hasForms = FindDeep(model.transform, "pre_body") != null;
            if (hasForms)
            {
                // No unlockable is passed, so the default skin's unlockableDef is null.
                defaultSkin = CreateSkin("skinLuffyDefault", "LUFFYMOD_LUFFY_DEFAULT_SKIN_NAME",
                    SkinIcon(new Color(0.85f, 0.1f, 0.08f), new Color(0.15f, 0.3f, 0.9f), new Color(1f, 0.8f, 0.2f)),
                    model, characterModel.baseRendererInfos, null, Activations(model, PreTimeskipParts), null);
                skins.Add(defaultSkin);

                // Marineford gets no unlock argument, so when its body mesh exists it carries no
                // unlockable; the other three pass theirs.
                AddIfPresent(model, characterModel, "body", "skinLuffyMarineford", "MARINEFORD_SKIN_NAME", MarinefordParts,
                    new Color(0.95f, 0.8f, 0.25f), new Color(0.8f, 0.12f, 0.1f), new Color(0.2f, 0.2f, 0.2f));
                AddIfPresent(model, characterModel, "alab_body", "skinLuffyAlabasta", "ALABASTA_SKIN_NAME", AlabastaParts,
                    new Color(0.55f, 0.15f, 0.25f), new Color(0.25f, 0.45f, 0.85f), new Color(0.85f, 0.75f, 0.55f), LuffyUnlocks.meridianUnlock);
                AddIfPresent(model, characterModel, "stam_body", "skinLuffyStampede", "STAMPEDE_SKIN_NAME", StampedeParts,
                    new Color(0.8f, 0.1f, 0.1f), new Color(0.12f, 0.12f, 0.12f), new Color(0.9f, 0.6f, 0.15f), LuffyUnlocks.mementoUnlock);
                AddIfPresent(model, characterModel, "afro_body", "skinLuffyMastery", "MASTERY_SKIN_NAME", AfroParts,
                    new Color(0.08f, 0.08f, 0.08f), new Color(0.6f, 0.1f, 0.12f), new Color(0.95f, 0.15f, 0.15f), LuffyUnlocks.masteryUnlock);
                return;
            }

            // No forms in this build - a single default skin.
            defaultSkin = CreateSkin("skinLuffyDefault", "LUFFYMOD_LUFFY_DEFAULT_SKIN_NAME",
                SkinIcon(new Color(0.85f, 0.1f, 0.08f), new Color(0.15f, 0.3f, 0.9f), new Color(1f, 0.8f, 0.2f)),
                model, characterModel.baseRendererInfos, null, null, null);
            skins.Add(defaultSkin);
        }

        private static void AddIfPresent(GameObject model, CharacterModel cm, string marker, string name,
            string token, string[] partsShown, Color top, Color bottom, Color accent, UnlockableDef unlock = null)
        {
            // A missing marker returns before an icon is made, so nothing for that outfit is
            // created or added.
            if (FindDeep(model.transform, marker) == null) return; // mesh not in the bundle
            Sprite icon = SkinIcon(top, bottom, accent);
            // The skin's own icon becomes its unlock icon when the unlock has none.
            if (unlock != null && !unlock.achievementIcon) unlock.achievementIcon = icon;
            // The token passed in is only a suffix: "MARINEFORD_SKIN_NAME" becomes
            // LUFFYMOD_LUFFY_MARINEFORD_SKIN_NAME.
            skins.Add(CreateSkin(name, "LUFFYMOD_LUFFY_" + token, icon, model,
                cm.baseRendererInfos, null, Activations(model, partsShown), unlock));
        }

        /// Show exactly the listed objects, hide the rest.
        private static SkinDef.GameObjectActivation[] Activations(GameObject model, string[] visible)
        {
            List<SkinDef.GameObjectActivation> acts = new List<SkinDef.GameObjectActivation>();
            // Passing true includes inactive objects, so meshes that are hidden in the model still
            // get an entry and can be switched on. Only objects that carry a SkinnedMeshRenderer
            // are listed; anything else in the model keeps its state.
            SkinnedMeshRenderer[] all = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < all.Length; i++)
            {
                acts.Add(new SkinDef.GameObjectActivation
                {
                    gameObject = all[i].gameObject,
                    shouldActivate = Array.IndexOf(visible, all[i].gameObject.name) >= 0
                });
            }
            return acts.ToArray();
        }

        /// <summary>
        /// Depth-first search that checks a parent before its children and returns the first match;
        /// returns null when no transform in the subtree has that name.
        /// </summary>
        private static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform f = FindDeep(t.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }

        internal static SkinDef CreateSkin(string name, string nameToken, Sprite icon,
            GameObject rootObject, CharacterModel.RendererInfo[] rendererInfos,
            SkinDef.MeshReplacement[] meshReplacements,
            SkinDef.GameObjectActivation[] activations,
            UnlockableDef unlock = null)
        {
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = name;
            skin.nameToken = nameToken;
            skin.icon = icon;
            skin.rootObject = rootObject;
            // The sections this code doesn't use get empty arrays rather than null.
            skin.baseSkins = new SkinDef[0];
            skin.unlockableDef = unlock;
            skin.rendererInfos = CloneInfos(rendererInfos);
            // Null arguments become empty arrays; the no-forms default passes null for both, so it
            // changes no object's visibility.
            skin.meshReplacements = meshReplacements ?? new SkinDef.MeshReplacement[0];
            skin.gameObjectActivations = activations ?? new SkinDef.GameObjectActivation[0];
            skin.projectileGhostReplacements = new SkinDef.ProjectileGhostReplacement[0];
            skin.minionSkinReplacements = new SkinDef.MinionSkinReplacement[0];

            // The skin's params, built from the fields above and used both as its
            // own and as its optimized params.
            SkinDefParams skinParams = SkinDefParams.FromSkinDef(skin);
            // The params name is the skin name plus a suffix, for example skinLuffyStampedeParams.
            // FromSkinDef reads the fields set above, so any field change has to come before that
            // call.
            skinParams.name = name + "Params";
            skin.skinDefParams = skinParams;
            skin.optimizedSkinDefParams = skinParams;
            return skin;
        }

        internal static CharacterModel.RendererInfo[] CloneInfos(CharacterModel.RendererInfo[] src)
        {
            // A fresh array of the same length, so replacing an entry in a skin's infos leaves the
            // model's baseRendererInfos array as it was.
            CharacterModel.RendererInfo[] dst = new CharacterModel.RendererInfo[src.Length];
            Array.Copy(src, dst, src.Length);
            return dst;
        }

        internal static void SetMaterial(CharacterModel.RendererInfo[] infos, string rendererName, Material m)
        {
            for (int i = 0; i < infos.Length; i++)
            {
                // Null renderers are skipped, and every entry whose renderer has that name gets
                // the material, not only the first.
                if (infos[i].renderer && infos[i].renderer.name == rendererName)
                    infos[i].defaultMaterial = m;
            }
        }

        /// <summary>
        /// A 128x128 icon split into two colour bands with an accent stripe across the middle.
        /// </summary>
        private static Sprite SkinIcon(Color top, Color bottom, Color accent)
        {
            const int s = 128;
            Texture2D tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    // Unity textures count y from the bottom, so rows 65 to 127 take the top
                    // colour and rows 0 to 64 take the bottom colour.
                    Color c = y > s / 2 ? top : bottom;
                    // Rows 59 to 69, within 5 of row 64, are overwritten with the accent, which
                    // gives an 11-pixel stripe.
                    if (Mathf.Abs(y - s / 2) < 6) c = accent;
                    tex.SetPixel(x, y, c);
                }
            // The SetPixel writes are not uploaded to the GPU until Apply is called.
            tex.Apply();
            // The sprite covers the whole texture, with its pivot at the centre.
            return Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f));
        }
    }
}
