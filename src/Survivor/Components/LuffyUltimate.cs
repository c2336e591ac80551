/*
 * Keeps a 0–1 charge for an ultimate skill and mirrors it into that skill's stock: 1 when full, 0
 * otherwise. Damage notifications add charge for hits this body deals and hits it takes, each
 * scaled by config and capped per hit. No charge is gained while the body state machine is in
 * GumGumGiantGatling. Charge is written to a static per-master table on every change and on
 * disable, then read back on the first authoritative FixedUpdate, so a new body of the same master
 * resumes it. Update fires the skill on the configured key when full, and OnGUI draws a filling
 * copy of the skill icon above the HUD's fourth skill icon.
 */
using LuffyMod.Modules;
using LuffyMod.Survivor.SkillStates;
using R2API;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using System.Collections.Generic;
using UnityEngine;

namespace LuffyMod.Survivor.Components
{
    // The ultimate: owns a GenericSkill whose stock is driven by a charge meter.
    // The meter fills from damage dealt and received (each hit capped) and is
    // kept per master across bodies. Execute is edge-detected on the LuffyConfig
    // key so rebinding works.
    public class LuffyUltimate : MonoBehaviour
    {
        internal static SkillDef skillDef;

        private CharacterBody body;
        private GenericSkill skill;
        /// <summary>
        /// Keyed by master, so charge outlives a body that is destroyed and replaced.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, float> saved = new Dictionary<CharacterMaster, float>();
        private float charge;
        /// <summary>
        /// Unscaled time at which charge last became full; the pulsing border's phase is measured
        /// from it.
        /// </summary>
        private float readyTime = -1f;
        private bool loaded;
        /// <summary>
        /// One buffer for GetWorldCorners shared by all instances, so no array is allocated per
        /// frame.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];
        private static Texture iconTex;
        private static GUIStyle labelStyle;

        public static bool Active(CharacterBody b)
        {
            // False for a null body or a missing "Body" machine; true only while its current state
            // is GumGumGiantGatling.
            var esm = b ? EntityStateMachine.FindByCustomName(b.gameObject, "Body") : null;
            return esm && esm.state is GumGumGiantGatling;
        }

        private void Awake() { body = GetComponent<CharacterBody>(); }

        private void OnEnable() { GlobalEventManager.onClientDamageNotified += OnDamage; }
        private void OnDisable() { GlobalEventManager.onClientDamageNotified -= OnDamage; Save(); }

        private GenericSkill Skill()
        {
            if (!skill)
            {
                // The search repeats each call until a GenericSkill matching skillDef or named
                // "Ultimate" is found, then the first match is cached.
                foreach (var s in GetComponents<GenericSkill>())
                    if (s.skillDef == skillDef || s.skillName == "Ultimate") { skill = s; break; }
            }
            return skill;
        }

        private void Save()
        {
            if (body && body.master) saved[body.master] = charge;
        }

        private void OnDamage(DamageDealtMessage msg)
        {
            // Every body's damage arrives here, so only the authoritative copy counts, and the
            // attacker and victim are matched against this object.
            if (!body || !body.hasEffectiveAuthority || msg == null) return;
            if (Active(body)) return; // freeze while in the mode
            // add is in percentage points of the bar; damage taken is a percent of max health plus
            // shield, so 50 against 150 + 50 gives 25 × UltimateChargeTaken.
            float add = 0f;
            // Damage dealt is measured in multiples of base damage (at least 1): a 36 hit at
            // damage 12 gives 3 × UltimateChargeDealt. Self-damage passes neither branch and adds
            // nothing.
            if (msg.attacker == gameObject && msg.victim != gameObject)
            {
                // Damage dealt: gated by how hard you actually hit.
                add = msg.damage / Mathf.Max(1f, body.damage) * LuffyConfig.UltimateChargeDealt;
            }
            else if (msg.victim == gameObject && msg.attacker != gameObject)
            {
                // Relative damage taken.
                add = msg.damage / Mathf.Max(1f, body.maxHealth + body.maxShield) * 100f * LuffyConfig.UltimateChargeTaken;
            }
            if (add <= 0f) return;
            add = Mathf.Min(add, LuffyStaticValues.giantMaxChargePerHit); // cap one hit so a mega nuke can't instantly fill the bar
            bool wasFull = charge >= 1f;
            // Points become a fraction and the result is clamped: charge 0.95 plus 10 points ends
            // at 1.
            charge = Mathf.Min(1f, charge + add / 100f);
            // Only the crossing to full sets readyTime, so later hits don't restart the pulse.
            if (!wasFull && charge >= 1f) readyTime = Time.unscaledTime;
            Save();
        }

        private void FixedUpdate()
        {
            if (!body || !body.hasEffectiveAuthority) return;
            // Restored on the first authoritative tick; a restored full bar starts its pulse now.
            if (!loaded)
            {
                loaded = true;
                if (body.master && saved.TryGetValue(body.master, out var c)) charge = c;
                if (charge >= 1f) readyTime = Time.unscaledTime;
            }
            var s = Skill();
            if (!s) return;
            int want = charge >= 1f ? 1 : 0;
            // While the mode runs its stock is left alone; otherwise it follows the bar every
            // tick.
            if (s.stock != want && !Active(body)) s.stock = want; // the mode owns stock while it runs
        }

        private void Update()
        {
            // Gates run in order: full bar, key pressed, not paused, UI not focused, body alive,
            // skill found.
            if (!body || !body.hasEffectiveAuthority || charge < 1f) return;
            if (!LuffyConfig.UltimateKeyDown()) return;
            if (PauseManager.isPaused) return;
            var u = LocalUserManager.GetFirstLocalUser();
            if (u != null && u.isUIFocused) return;
            if (!body.healthComponent || !body.healthComponent.alive) return;
            var s = Skill();
            if (!s) return;
            // Stock is raised before executing, in case FixedUpdate has not synced it yet. Charge
            // resets only if the skill actually ran, so a refused activation keeps the bar full.
            if (s.stock < 1) s.stock = 1;
            if (s.ExecuteIfReady())
            {
                charge = 0f;
                Save();
            }
        }

        // Screen rect of the special skill icon (slot 3) of the HUD that
        // follows our body; the meter is drawn just above it.
        private bool SpecialIconRect(out Rect rect, out bool hudHidden)
        {
            rect = default;
            hudHidden = false;
            try
            {
                // Only the first HUD that targets this body is used; every path returns inside the
                // loop.
                foreach (var hud in HUD.readOnlyInstanceList)
                {
                    if (!hud || hud.targetBodyObject != gameObject) continue;
                    // A hidden HUD container, a camera on another target, a disabled root canvas
                    // or a near-invisible fade (alpha < 0.05) all count as HUD hidden.
                    if (hud.mainContainer && !hud.mainContainer.activeInHierarchy)
                    {
                        hudHidden = true;
                        return false;
                    }
                    if (hud.cameraRigController && hud.cameraRigController.target != gameObject)
                    {
                        hudHidden = true;
                        return false;
                    }
                    // A missing or short icon array fails without marking the HUD hidden.
                    if (hud.skillIcons == null || hud.skillIcons.Length < 4 || !hud.skillIcons[3]) return false;
                    var rt = hud.skillIcons[3].transform as RectTransform;
                    if (!rt || !rt.gameObject.activeInHierarchy) return false;
                    var canvas = rt.GetComponentInParent<Canvas>();
                    if (canvas) canvas = canvas.rootCanvas;
                    if (canvas && (!canvas.enabled || !canvas.gameObject.activeInHierarchy))
                    {
                        hudHidden = true;
                        return false;
                    }
                    var fade = rt.GetComponentInParent<CanvasGroup>();
                    if (fade && fade.alpha < 0.05f)
                    {
                        hudHidden = true;
                        return false;
                    }
                    // Overlay canvases need a null camera for the conversion; other render modes
                    // use their world camera.
                    var cam = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                    rt.GetWorldCorners(corners);
                    var bl = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
                    var tr = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
                    // Screen points start bottom-left and GUI rects top-left, so y is flipped:
                    // corners (100,50) and (164,114) on a 1080 screen give (100, 966, 64, 64).
                    rect = new Rect(Mathf.Round(bl.x), Mathf.Round(Screen.height - tr.y),
                        Mathf.Round(tr.x - bl.x), Mathf.Round(tr.y - bl.y));
                    // Rects 4 px or smaller in either dimension are rejected.
                    return rect.width > 4 && rect.height > 4;
                }
            }
            catch { }
            return false;
        }

        private void OnGUI()
        {
            if (!body || !body.hasEffectiveAuthority || !body.isPlayerControlled) return;
            if (!body.healthComponent || !body.healthComponent.alive) return;
            if (PauseManager.isPaused) return;
            // OnGUI runs for layout as well as repaint events; drawing only on Repaint avoids
            // drawing twice per frame.
            if (Event.current.type != EventType.Repaint) return; // one frame, not two
            if (!iconTex)
            {
                var s = skillDef ? skillDef.icon : null;
                // Without a skill icon, a plain white texture stands in.
                iconTex = s ? s.texture : Texture2D.whiteTexture;
            }
            if (!SpecialIconRect(out var r, out var hudHidden)) return;
            // Same size as the icon and 1.45 heights higher, which leaves a gap of 0.45 height.
            var rect = new Rect(r.x, r.y - r.height * 1.45f, r.width, r.height);
            float h = rect.height;
            var prev = GUI.color;
            GUI.color = new Color(0, 0, 0, 0.55f);
            GUI.DrawTexture(new Rect(rect.x - 3, rect.y - 3, rect.width + 6, rect.height + 6), Texture2D.whiteTexture);
            GUI.color = new Color(0.35f, 0.35f, 0.35f, 1f);
            GUI.DrawTexture(rect, iconTex);
            float f = Mathf.Clamp01(charge);
            if (f > 0f)
            {
                GUI.color = Color.white;
                // Texcoords start at the bottom, so (0,0,1,f) takes the lower f of the icon: at f
                // 0.4 the bottom 40% appears in the lower 40% of the rect.
                GUI.DrawTextureWithTexCoords(new Rect(rect.x, rect.y + rect.height * (1f - f), rect.width, rect.height * f),
                    iconTex, new Rect(0, 0, 1, f)); // fills bottom-up
            }
            if (f >= 1f)
            {
                // t swings 0–1 at 6 rad/s (about 1.05 s per cycle), starting at 0.5 when the bar
                // filled; the border alpha ranges from 0.35 to 0.8.
                float t = 0.5f + 0.5f * Mathf.Sin((Time.unscaledTime - readyTime) * 6f);
                GUI.color = new Color(1f, 0.85f, 0.2f, 0.35f + 0.45f * t);
                float o = 3f;
                // Four 3 px strips make a frame; the side strips fit between the top and bottom
                // ones.
                GUI.DrawTexture(new Rect(rect.x - o, rect.y - o, rect.width + 2f * o, o), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(rect.x - o, rect.yMax, rect.width + 2f * o, o), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(rect.x - o, rect.y, o, rect.height), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(rect.xMax, rect.y, o, rect.height), Texture2D.whiteTexture);
            }
            GUI.color = prev;
            if (labelStyle == null)
                labelStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            // Font is 24% of the icon height with a floor of 10: a 64 px icon gives 15.
            labelStyle.fontSize = Mathf.Max(10, Mathf.RoundToInt(h * 0.24f));
            // Flooring keeps 99.9% at 99%, so the key name appears only at a true full bar.
            string label = f >= 1f ? LuffyConfig.UltimateKeyName : Mathf.FloorToInt(f * 100f) + "%";
            // When full, the label sits below the icon; otherwise it is centered on it. Either way
            // it is widened by h on each side so text isn't clipped.
            var labelRect = f >= 1f
                ? new Rect(rect.x - h, rect.yMax + 2f, rect.width + 2f * h, h * 0.4f)
                : new Rect(rect.x - h, rect.y + rect.height * 0.3f, rect.width + 2f * h, rect.height * 0.4f);
            GUI.color = new Color(0, 0, 0, 0.8f);
            // A black copy offset by 1 px acts as a drop shadow under the colored label.
            GUI.Label(new Rect(labelRect.x + 1, labelRect.y + 1, labelRect.width, labelRect.height), label, labelStyle);
            GUI.color = f >= 1f ? new Color(1f, 0.85f, 0.2f, 1f) : Color.white;
            GUI.Label(labelRect, label, labelStyle);
            GUI.color = prev;
        }
    }
}
