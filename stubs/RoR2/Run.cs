// Stand-in for the game's run: its start as the local player, its end (onClientGameOverGlobal) and the difficulties.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum DifficultyIndex
    {
        Invalid = -1, Easy, Normal, Hard,
        Eclipse1, Eclipse2, Eclipse3, Eclipse4, Eclipse5, Eclipse6, Eclipse7, Eclipse8,
        Count,
    }

    public class DifficultyDef
    {
        public float scalingValue;
        public bool countsAsHardMode;
        public string nameToken;
        public DifficultyDef(float scalingValue, string nameToken, bool countsAsHardMode)
        {
            this.scalingValue = scalingValue; this.nameToken = nameToken; this.countsAsHardMode = countsAsHardMode;
        }
    }

    public static class DifficultyCatalog
    {
        internal static readonly Dictionary<DifficultyIndex, DifficultyDef> defs = new Dictionary<DifficultyIndex, DifficultyDef>();
        public static DifficultyDef GetDifficultyDef(DifficultyIndex index) => defs.TryGetValue(index, out var d) ? d : null;
    }

    public class GameEndingDef : ScriptableObject
    {
        public bool isWin;
    }

    public class RuleBook
    {
        internal DifficultyIndex difficulty;
        /// <summary>
        /// Returns the stored difficulty directly; the game's RuleBook reads the difficulty from
        /// its rule choices.
        /// </summary>
        public DifficultyIndex FindDifficulty() => difficulty;
    }

    public class RunReport
    {
        public GameEndingDef gameEnding;
        public RuleBook ruleBook = new RuleBook();
    }

    public partial class Run : MonoBehaviour
    {
        public static event Action<Run, RunReport> onClientGameOverGlobal;
        internal static void GameOver(Run run, RunReport report) => onClientGameOverGlobal?.Invoke(run, report);
    }
}

namespace RoR2
{
    // A run as the game starts one for the local player: a flat stage, the chosen survivor's body under a player
    // master, the local user, a camera rig and a HUD; enemies spawned by body name. The player's keys come from
    // the host through Press/Release, aim and move.
    public partial class Run
    {
        public static Run instance { get; private set; }

        public CharacterMaster playerMaster { get; private set; }
        public CharacterBody playerBody => playerMaster ? playerMaster.GetBody() : null;
        public LocalUser localUser { get; private set; }
        public readonly List<CharacterMaster> enemies = new List<CharacterMaster>();
        // The point the player keeps the crosshair on.
        public Vector3 aimPoint = new Vector3(0f, 1.4f, 100f);
        public Vector3 moveVector;
        private readonly HashSet<string> held = new HashSet<string>();

        public static Run Begin(SurvivorDef survivor, int skinIndex = 0)
        {
            var go = new GameObject("Run");
            var run = go.AddComponent<Run>();
            instance = run;

            var ground = new GameObject("Ground");
            ground.layer = LayerIndex.world.intVal;
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(2000f, 1f, 2000f);

            run.localUser = LocalUserManager.GetFirstLocalUser();

            var masterObject = new GameObject("PlayerMaster");
            run.playerMaster = masterObject.AddComponent<CharacterMaster>();
            run.playerMaster.bodyPrefab = survivor.bodyPrefab;
            run.playerMaster.teamIndex = TeamIndex.Player;
            run.playerMaster.playerControlled = true;
            run.localUser.cachedMaster = run.playerMaster;
            var body = run.playerMaster.SpawnBody(new Vector3(0f, 0.91f, 0f), Quaternion.identity);
            var model = body.modelLocator ? body.modelLocator.modelTransform : null;
            var skins = model ? model.GetComponent<ModelSkinController>() : null;
            if (skins) skins.ApplySkin(skinIndex);

            var rig = new GameObject("CameraRig");
            var cam = new GameObject("SceneCamera");
            cam.transform.SetParent(rig.transform, false);
            var controller = rig.AddComponent<CameraRigController>();
            controller.sceneCam = cam.AddComponent<Camera>();
            controller.target = body.gameObject;
            controller.localUserViewer = run.localUser;
            var sprint = new GameObject("SprintingParticles");
            sprint.transform.SetParent(cam.transform, false);
            controller.sprintingParticleSystem = sprint.AddComponent<ParticleSystem>();

            run.BuildHud(body, controller);
            Debug.Log("run started as " + body.name + " (" + Language.GetString(body.baseNameToken) + "), arriving in "
                + (body.preferredPodPrefab ? body.preferredPodPrefab.name : "no pod") + ", crosshair " + (body._defaultCrosshairPrefab ? body._defaultCrosshairPrefab.name : "none"));
            return run;
        }

        // The HUD: a screen-space canvas whose main container holds the four skill icons, bottom right.
        private void BuildHud(CharacterBody body, CameraRigController rig)
        {
            var root = new GameObject("HUDSimple");
            var canvasObject = UI(root.transform, "Canvas", new Rect(0f, 0f, Screen.width, Screen.height));
            canvasObject.gameObject.AddComponent<Canvas>();
            var main = UI(canvasObject, "MainContainer", new Rect(0f, 0f, Screen.width, Screen.height));
            main.gameObject.AddComponent<CanvasGroup>();
            var hud = root.AddComponent<UI.HUD>();
            hud.targetBodyObject = body.gameObject;
            hud.mainContainer = main.gameObject;
            hud.cameraRigController = rig;
            var sl = body.skillLocator;
            hud.skillIcons = new UI.SkillIcon[4];
            for (int i = 0; i < 4; i++)
            {
                var icon = UI(main, "Skill" + (i + 1), new Rect(1500f + i * 90f, 40f, 80f, 80f)).gameObject.AddComponent<UI.SkillIcon>();
                icon.targetSkill = sl ? sl.GetSkill((SkillSlot)i) : null;
                hud.skillIcons[i] = icon;
            }
        }

        private static RectTransform UI(Transform parent, string name, Rect rect)
        {
            var go = new GameObject(name);
            var rt = go.ReplaceTransform<RectTransform>();
            rt.rect = rect;
            rt.SetParent(parent, false);
            return rt;
        }

        public void Press(string button) => held.Add(button);
        public void Release(string button) => held.Remove(button);

        // The player's controller: pushes the held buttons, aim and movement into the body's input bank.
        private void Update()
        {
            var body = playerBody;
            var input = body ? body.inputBank : null;
            if (!input) return;
            input.aimDirection = aimPoint - body.aimOrigin;
            input.moveVector = moveVector;
            input.skill1.PushState(held.Contains("primary"));
            input.skill2.PushState(held.Contains("secondary"));
            input.skill3.PushState(held.Contains("utility"));
            input.skill4.PushState(held.Contains("special"));
            input.jump.PushState(held.Contains("jump"));
        }

        public CharacterBody SpawnEnemy(string bodyName, Vector3 position)
        {
            var masterPrefab = MasterCatalog.FindMasterPrefab(bodyName.Replace("Body", "Master"));
            if (!masterPrefab) return null;
            var master = UnityEngine.Object.Instantiate(masterPrefab).GetComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Monster;
            enemies.Add(master);
            return master.SpawnBody(position, Quaternion.identity);
        }

        public static GameObject Block(Vector3 center, Vector3 size)
        {
            var go = new GameObject("Block");
            go.layer = LayerIndex.world.intVal;
            go.transform.position = center;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        // The game's ending of the run, won or lost, on a difficulty.
        public void End(bool win, DifficultyIndex difficulty)
        {
            var ending = ScriptableObject.CreateInstance<GameEndingDef>();
            ending.isWin = win;
            var report = new RunReport { gameEnding = ending };
            report.ruleBook.difficulty = difficulty;
            Debug.Log("run over: " + (win ? "win" : "loss") + " on " + DifficultyCatalog.GetDifficultyDef(difficulty)?.nameToken);
            GameOver(this, report);
            // The run is over: the player plays no body any more.
            localUser.cachedMaster = null;
            AchievementManager.UpdateBodyRequirements();
        }
    }
}
