// Stand-in for the game's model side: CharacterModel, ChildLocator, skins, item display rules, ragdoll and overlays (printed).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ChildLocator : MonoBehaviour
{
    public struct NameTransformPair
    {
        public string name;
        public Transform transform;
    }

    public NameTransformPair[] transformPairs = new NameTransformPair[0];

    public Transform FindChild(string childName)
    {
        foreach (var p in transformPairs) if (p.name == childName) return p.transform;
        return null;
    }
}

namespace RoR2
{
    /// <summary>
    /// Holds data only, with no per-frame update of renderers, materials, overlays or item displays
    /// as in the game.
    /// </summary>
    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public bool hideOnDeath;
        }

        public CharacterBody body;
        public bool autoPopulateLightInfos;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public SkinnedMeshRenderer mainSkinnedMeshRenderer;
        internal readonly List<TemporaryOverlayInstance> overlays = new List<TemporaryOverlayInstance>();
    }

    public class ItemDisplayRuleSet : ScriptableObject
    {
        public struct KeyAssetRuleGroup { }
        public KeyAssetRuleGroup[] keyAssetRuleGroups = new KeyAssetRuleGroup[0];
    }

    public class SkinDef : ScriptableObject
    {
        public struct GameObjectActivation { public GameObject gameObject; public bool shouldActivate; }
        public struct MeshReplacement { public Renderer renderer; public Mesh mesh; }
        public struct ProjectileGhostReplacement { }
        public struct MinionSkinReplacement { }

        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins = new SkinDef[0];
        public UnlockableDef unlockableDef;
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        public ProjectileGhostReplacement[] projectileGhostReplacements = new ProjectileGhostReplacement[0];
        public MinionSkinReplacement[] minionSkinReplacements = new MinionSkinReplacement[0];
        public SkinDefParams skinDefParams, optimizedSkinDefParams;

        // Applies the skin to a model built from rootObject: each activation is found by its path under the root.
        public void Apply(GameObject model)
        {
            // Only the object activations are applied, while the renderer infos and mesh
            // replacements, which the game also applies, are left untouched.
            foreach (var act in gameObjectActivations)
            {
                var target = Resolve(model, act.gameObject);
                if (target) target.SetActive(act.shouldActivate);
            }
        }

        private GameObject Resolve(GameObject model, GameObject source)
        {
            if (!source || !rootObject) return source;
            var path = new List<string>();
            for (Transform t = source.transform; t && t != rootObject.transform; t = t.parent) path.Insert(0, t.name);
            Transform found = model.transform;
            foreach (var p in path) { found = found ? found.Find(p) : null; }
            return found ? found.gameObject : null;
        }
    }

    public class SkinDefParams : ScriptableObject
    {
        public SkinDef.GameObjectActivation[] gameObjectActivations = new SkinDef.GameObjectActivation[0];
        public SkinDef.MeshReplacement[] meshReplacements = new SkinDef.MeshReplacement[0];
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];

        public static SkinDefParams FromSkinDef(SkinDef skin)
        {
            var p = CreateInstance<SkinDefParams>();
            p.gameObjectActivations = skin.gameObjectActivations;
            p.meshReplacements = skin.meshReplacements;
            p.rendererInfos = skin.rendererInfos;
            return p;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public int currentSkinIndex = -1;

        public void ApplySkin(int skinIndex)
        {
            if (skinIndex < 0 || skinIndex >= skins.Length) return;
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
        }
    }

    // Starts the ragdoll when its body dies: the bones' bodies are freed and the listed components switched off.
    public class RagdollController : MonoBehaviour
    {
        public Transform[] bones = new Transform[0];
        public MonoBehaviour[] componentsToDisableOnRagdoll = new MonoBehaviour[0];
        public Animator animator;
        public bool ragdolled { get; private set; }

        public void BeginRagdoll(Vector3 force)
        {
            if (ragdolled) return;
            ragdolled = true;
            if (animator) animator.enabled = false;
            foreach (var c in componentsToDisableOnRagdoll) if (c) c.enabled = false;
            foreach (var b in bones)
            {
                var rb = b ? b.GetComponent<Rigidbody>() : null;
                if (rb) { rb.isKinematic = false; rb.velocity = force / Math.Max(1f, rb.mass * bones.Length); }
            }
            Debug.Show("Ragdoll", name + " ragdoll started (" + bones.Length + " bones" + string.Concat(componentsToDisableOnRagdoll.Where(c => c).Select(c => ", " + c.GetType().Name + " off")) + ")");
        }
    }

    /// <summary>
    /// Only records itself on the model and prints a line, with no material drawn over the model or
    /// faded over duration as in the game.
    /// </summary>
    public class TemporaryOverlayInstance
    {
        public float duration;
        public bool animateShaderAlpha;
        public bool destroyComponentOnEnd;
        public Material originalMaterial;
        internal GameObject owner;
        private CharacterModel model;

        public void AddToCharacterModel(CharacterModel characterModel)
        {
            model = characterModel;
            model.overlays.Add(this);
            Debug.Show("Overlay", (originalMaterial ? originalMaterial.name : "?") + " on " + characterModel.name);
        }

        public void Destroy()
        {
            if (model) model.overlays.Remove(this);
            Debug.Show("Overlay", (originalMaterial ? originalMaterial.name : "?") + " off");
        }
    }

    public static class TemporaryOverlayManager
    {
        public static TemporaryOverlayInstance AddOverlay(GameObject owner) => new TemporaryOverlayInstance { owner = owner };
    }
}
