// Stand-in for the game's camera and HUD: camera params and overrides, rigs, shake, HUD, local user and profile, pause, volume convars.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using HG.BlendableTypes;
using UnityEngine;

namespace HG.BlendableTypes
{
    public struct BlendableFloat { public float value; public float alpha; }
    public struct BlendableVector3 { public Vector3 value; public float alpha; }
}

namespace RoR2
{
    public struct CharacterCameraParamsData
    {
        public BlendableFloat fov;
        public BlendableVector3 idealLocalCameraPos;
    }

    public class CharacterCameraParams : ScriptableObject
    {
        public CharacterCameraParamsData data;
    }

    public class CameraTargetParams : MonoBehaviour
    {
        public struct CameraParamsOverrideRequest
        {
            public CharacterCameraParamsData cameraParamsData;
            public float priority;
        }
        public struct CameraParamsOverrideHandle { internal int id; }

        public CharacterCameraParams cameraParams;
        private readonly List<(int id, CameraParamsOverrideRequest request)> overrides = new List<(int, CameraParamsOverrideRequest)>();
        private static int nextId;

        /// <summary>
        /// This stub ignores transitionDuration in both adding and removing an override, so the
        /// camera params switch at once, unlike the game, which blends them over that duration.
        /// </summary>
        public CameraParamsOverrideHandle AddParamsOverride(CameraParamsOverrideRequest request, float transitionDuration)
        {
            int id = ++nextId;
            overrides.Add((id, request));
            Debug.Show("Camera", "override on: fov " + request.cameraParamsData.fov.value.ToString("0.#", CultureInfo.InvariantCulture) + ", offset " + request.cameraParamsData.idealLocalCameraPos.value);
            return new CameraParamsOverrideHandle { id = id };
        }

        public void RemoveParamsOverride(CameraParamsOverrideHandle handle, float transitionDuration)
        {
            if (overrides.RemoveAll(o => o.id == handle.id) > 0) Debug.Show("Camera", "override off");
        }

        // The params in force: the override of highest priority, else the body's own.
        public CharacterCameraParamsData currentData
        {
            get
            {
                CharacterCameraParamsData d = cameraParams ? cameraParams.data : default;
                float best = float.MinValue;
                foreach (var o in overrides) if (o.request.priority >= best) { best = o.request.priority; d = o.request.cameraParamsData; }
                return d;
            }
        }
    }

    public class CameraRigController : MonoBehaviour
    {
        private static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = new ReadOnlyCollection<CameraRigController>(instances);

        public Camera sceneCam;
        public GameObject target;
        public LocalUser localUserViewer;
        public ParticleSystem sprintingParticleSystem;
        public CharacterBody targetBody => target ? target.GetComponent<CharacterBody>() : null;

        private void OnEnable() => instances.Add(this);
        private void OnDisable() => instances.Remove(this);

        // Follows the target from behind, at its camera params' offset.
        private void LateUpdate()
        {
            if (!sceneCam || !target) return;
            var ctp = target.GetComponent<CameraTargetParams>();
            var data = ctp ? ctp.currentData : default;
            var input = target.GetComponent<InputBankTest>();
            Quaternion look = Quaternion.LookRotation(input ? input.aimDirection : target.transform.forward);
            sceneCam.transform.position = target.transform.position + look * data.idealLocalCameraPos.value;
            sceneCam.transform.rotation = look;
            if (data.fov.value > 0f) sceneCam.fieldOfView = data.fov.value;
        }
    }

    public struct Wave
    {
        public float amplitude, frequency, cycleOffset;
    }

    /// <summary>
    /// This stub only prints when the shake starts and ends and never moves a camera, unlike the
    /// game, which shakes nearby cameras by the wave, radius and decay settings.
    /// </summary>
    public class ShakeEmitter : MonoBehaviour
    {
        public Wave wave;
        public float duration, radius;
        public bool amplitudeTimeDecay, scaleShakeRadiusWithLocalScale, shakeOnStart;
        private float age;
        private bool shaking;

        private void Start()
        {
            if (!shakeOnStart) return;
            shaking = true;
            Debug.Show("Shake", name + " start: amplitude " + wave.amplitude.ToString("0.##", CultureInfo.InvariantCulture) + ", frequency " + wave.frequency.ToString("0.#", CultureInfo.InvariantCulture) + ", " + duration.ToString("0.##", CultureInfo.InvariantCulture) + "s");
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (shaking && age >= duration) End();
        }

        private void OnDestroy() { if (shaking) End(); }

        private void End()
        {
            shaking = false;
            Debug.Show("Shake", name + " end");
        }
    }

    // The player's saved profile: the unlockables earned so far, one name a line in a plain file.
    public class UserProfile
    {
        private readonly string path;
        private readonly HashSet<string> unlocks = new HashSet<string>();

        public UserProfile(string path)
        {
            this.path = path;
            if (System.IO.File.Exists(path)) unlocks.UnionWith(System.IO.File.ReadAllLines(path));
        }

        public bool HasUnlockable(UnlockableDef def) => !def || unlocks.Contains(def.cachedName);

        public void GrantUnlockable(UnlockableDef def)
        {
            if (!def || !unlocks.Add(def.cachedName)) return;
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            System.IO.File.WriteAllLines(path, unlocks);
            Debug.Show("Unlock", def.cachedName);
        }
    }

    public class LocalUser
    {
        public UserProfile userProfile;
        public bool isUIFocused;
        public CharacterMaster cachedMaster;
        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;
    }

    public static class LocalUserManager
    {
        internal static readonly List<LocalUser> users = new List<LocalUser>();
        public static LocalUser GetFirstLocalUser() => users.Count > 0 ? users[0] : null;

        // The game signs the player in at start with the profile saved under its folder.
        public static LocalUser AddUser(string profilePath)
        {
            var user = new LocalUser { userProfile = new UserProfile(profilePath) };
            users.Add(user);
            AchievementManager.OnUserSignedIn(user);
            return user;
        }
    }

    public static class PauseManager
    {
        public static bool isPaused;
    }

    public static class AudioManager
    {
        public static readonly ConVar.BaseConVar cvVolumeMaster = new ConVar.BaseConVar("volume_master", "100");
        public static readonly ConVar.BaseConVar cvVolumeSfx = new ConVar.BaseConVar("volume_sfx", "100");
    }
}

namespace RoR2.ConVar
{
    public class BaseConVar
    {
        public readonly string name;
        private string value;
        public BaseConVar(string name, string defaultValue) { this.name = name; value = defaultValue; }
        public string GetString() => value;
        public void SetString(string newValue) => value = newValue;
    }
}

namespace RoR2.UI
{
    public class SkillIcon : MonoBehaviour
    {
        public GenericSkill targetSkill;
    }

    public class HUD : MonoBehaviour
    {
        private static readonly List<HUD> instances = new List<HUD>();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = new ReadOnlyCollection<HUD>(instances);

        public GameObject targetBodyObject;
        public GameObject mainContainer;
        public CameraRigController cameraRigController;
        public SkillIcon[] skillIcons = new SkillIcon[0];

        private void OnEnable() => instances.Add(this);
        private void OnDisable() => instances.Remove(this);
    }
}
