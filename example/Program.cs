// The start: does the game's part for a plug-in (puts it into the plugins folder, loads it through the loader,
// loads content, shows character select), then plays a run from typed commands. See the README for the commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

/// <summary>
/// Character select, the skin choice and the run share the four static fields below. The run exists
/// only after the first command other than skin, and every later command acts on that run.
/// </summary>
internal static class Program
{
    /// <summary>
    /// CharacterSelect sets this to the survivor whose body prefab is named LuffyBody. It stays
    /// null when there is none; then StartRun throws and PickSkin reports no skin.
    /// </summary>
    private static SurvivorDef luffy;
    /// <summary>
    /// The instantiated character-select display; PickSkin repaints it and StartRun destroys it.
    /// </summary>
    private static GameObject display;
    /// <summary>
    /// Skin index handed to Run.Begin; it stays 0 unless a skin command succeeds before the run
    /// starts.
    /// </summary>
    private static int skin;
    /// <summary>
    /// Null until StartRun; while it is null, Command starts a run for any first word except skin.
    /// </summary>
    private static Run run;

    private static int Main(string[] args)
    {
        // As Windows does, a native library a plug-in imports is also looked for beside the program (the winmm stand-in).
        System.Runtime.Loader.AssemblyLoadContext.Default.ResolvingUnmanagedDll += (assembly, name) =>
            System.Runtime.InteropServices.NativeLibrary.TryLoad(Path.Combine(AppContext.BaseDirectory, "lib" + name + ".so"), out IntPtr lib) ? lib : IntPtr.Zero;
        // The game root is the first argument, or a folder named game under the current directory,
        // made absolute.
        string game = Path.GetFullPath(args.Length > 0 ? args[0] : "game");
        string plugins = Path.Combine(game, "BepInEx", "plugins", "LuffyMod");
        // The built plug-in is copied from the plugin folder beside the program into
        // plugins/LuffyMod before the chainloader scans that folder. Existing files are
        // overwritten, so each start loads what sits beside the program.
        CopyDir(Path.Combine(AppContext.BaseDirectory, "plugin"), plugins);
        // Seeds UnityEngine.Random with 1 so random draws repeat the same way from one start to
        // the next.
        UnityEngine.Random.InitState(1);

        // Marks the R2API modules as present. The chainloader skips any plug-in whose hard
        // dependency is not yet in its table, so this must come before Start.
        Chainloader.Provide(R2API.R2API.PluginGUID, R2API.PrefabAPI.PluginGUID, R2API.RecalculateStatsAPI.PluginGUID, R2API.LanguageAPI.PluginGUID);
        Chainloader.Start(game);
        // This user's profile is the one whose unlocks PickSkin checks.
        LocalUserManager.AddUser(Path.Combine(game, "UserProfiles", "profile.txt"));
        ContentManager.LoadContent();
        CharacterSelect();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Words are split on runs of spaces. An empty line, or one whose first word starts
            // with #, is skipped; quit or end of input ends the loop.
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) continue;
            if (words[0] == "quit") break;
            // An exception from any command, such as a missing argument (index out of range) or a
            // bad number, is printed after "! " and the next line is read, so one bad line does
            // not end the session.
            try { Command(words); }
            catch (Exception e) { Console.WriteLine("! " + e.Message); }
        }
        Application.Quit();
        System.Threading.Thread.Sleep(200);
        return 0;
    }

    /// <summary>
    /// Copies every file under from to the same relative path under to, creating folders as needed
    /// and overwriting files, so plugin/a/b.dll becomes to/a/b.dll. Folders that hold no files are
    /// not recreated.
    /// </summary>
    private static void CopyDir(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string dest = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            File.Copy(file, dest, true);
        }
    }

    private static string T(string token) => Language.GetString(token);
    /// <summary>
    /// At most two decimals, always with a dot: 3.14159 gives 3.14, 2.5 gives 2.5 and 7 gives 7.
    /// </summary>
    private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    private static void CharacterSelect()
    {
        Console.WriteLine("== Character select ==");
        foreach (var s in SurvivorCatalog.orderedSurvivorDefs) Console.WriteLine("  " + T(s.displayNameToken));
        // Luffy is found by body prefab name, not by token. If he is missing, the method returns
        // after the survivor list and leaves luffy and display null.
        luffy = SurvivorCatalog.orderedSurvivorDefs.FirstOrDefault(s => s.bodyPrefab && s.bodyPrefab.name == "LuffyBody");
        if (!luffy) { Console.WriteLine("Luffy is not registered."); return; }
        var body = luffy.bodyPrefab.GetComponent<CharacterBody>();
        Console.WriteLine();
        Console.WriteLine(T(luffy.displayNameToken) + ", \"" + T(body.subtitleNameToken) + "\"");
        Console.WriteLine(T(luffy.descriptionToken));
        var sl = body.skillLocator;
        Console.WriteLine("Passive: " + T(sl.passiveSkill.skillNameToken) + " - " + T(sl.passiveSkill.skillDescriptionToken));
        // Each GenericSkill on the body prefab is one slot, and variant 0 of its family is the one
        // shown. The slot title falls back to skillName when no loadout title token is set.
        foreach (var skill in luffy.bodyPrefab.GetComponents<GenericSkill>())
        {
            var def = skill.skillFamily.variants[0].skillDef;
            string slot = skill.loadoutTitleToken != null ? T(skill.loadoutTitleToken) : skill.skillName;
            Console.WriteLine(slot + ": " + T(def.skillNameToken) + " [icon " + Icon(def.icon) + "] - " + T(def.skillDescriptionToken));
        }
        Console.WriteLine("Stats: health " + F(body.baseMaxHealth) + " (+" + F(body.levelMaxHealth) + "/level), regen " + F(body.baseRegen) + ", armor " + F(body.baseArmor)
            + ", damage " + F(body.baseDamage) + ", attack speed " + F(body.baseAttackSpeed) + ", crit " + F(body.baseCrit) + "%, move speed " + F(body.baseMoveSpeed) + ", jump " + F(body.baseJumpPower));
        var msc = body.modelLocator.modelTransform.GetComponent<ModelSkinController>();
        // The printed indices are the numbers the skin command takes.
        if (msc) Console.WriteLine("Skins: " + string.Join(", ", msc.skins.Select((s, i) => i + " " + T(s.nameToken))));
        // Kept in display so a later skin pick can repaint it and StartRun can remove it.
        if (luffy.displayPrefab) display = UnityEngine.Object.Instantiate(luffy.displayPrefab);
        if (display) Console.WriteLine("Display: " + luffy.displayPrefab.name + " showing " + display.transform.GetChild(0).name);
        Engine.Step();
    }

    /// <summary>
    /// Gives "none" for no sprite and "drawn" when the texture name is empty; otherwise the name
    /// and size, so a 128 by 128 texture named X gives "X 128x128".
    /// </summary>
    private static string Icon(Sprite s) => !s ? "none" : (string.IsNullOrEmpty(s.texture.name) ? "drawn" : s.texture.name) + " " + s.texture.width + "x" + s.texture.height;

    /// <summary>
    /// Reads three numbers starting at word i: for "spawn B 1 0 5", V(w, 2) is (1, 0, 5). Fewer
    /// than three words left throws IndexOutOfRangeException.
    /// </summary>
    private static Vector3 V(string[] w, int i) => new Vector3(P(w[i]), P(w[i + 1]), P(w[i + 2]));
    /// <summary>
    /// Parsed in the invariant culture, so 1.5 means one and a half whatever the system locale is.
    /// Bad text throws FormatException, which Main's loop reports.
    /// </summary>
    private static float P(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private static void Command(string[] w)
    {
        // skin is handled only before the run. Once a run exists, skin falls to the default case
        // and is reported as an unknown command.
        if (w[0] == "skin" && run == null) { PickSkin(int.Parse(w[1])); return; }
        // Any other command starts the run first, so the skin must be picked before the first
        // other command.
        if (run == null) StartRun();
        var body = run.playerBody;
        switch (w[0])
        {
            case "spawn":
                var enemy = run.SpawnEnemy(w[1], V(w, 2));
                Console.WriteLine(enemy ? "spawned " + enemy.name + " at " + enemy.transform.position : "! no such body: " + w[1]);
                break;
            // Takes six numbers: a position starting at word 1 and a size starting at word 4.
            case "block": Run.Block(V(w, 1), V(w, 4)); Console.WriteLine("block at " + V(w, 1) + " size " + V(w, 4)); break;
            // Velocity is zeroed so the motor does not carry its old speed past the teleport.
            case "tp": body.transform.position = V(w, 1); body.characterMotor.velocity = Vector3.zero; break;
            case "aim": run.aimPoint = V(w, 1); break;
            case "move": run.moveVector = V(w, 1); break;
            case "press":
            case "release":
                bool down = w[0] == "press";
                // Only text of at most two characters that parses as a KeyCode, such as Q or F1,
                // goes to the simulated keyboard. Longer text, even a valid key name such as
                // Space, goes to run.Press as a named input. Numeric text such as 12 also parses
                // as a KeyCode value.
                if (Enum.TryParse(w[1], true, out KeyCode key) && w[1].Length <= 2) { if (down) Input.Press(key); else Input.Release(key); }
                else if (down) run.Press(w[1]); else run.Release(w[1]);
                break;
            case "wait": Engine.Run(P(w[1])); break;
            case "hurt": Hurt(P(w[1])); break;
            case "status": Console.Write(Status()); break;
            // "end win monsoon" ends the run as a win on DifficultyIndex.Hard; any second word
            // other than win counts as a loss.
            case "end": run.End(w[1] == "win", Difficulty(w[2])); break;
            default: Console.WriteLine("! unknown command " + w[0]); break;
        }
    }

    // The game offers only the skins the player has unlocked; the display shows the one picked.
    private static void PickSkin(int index)
    {
        // Skins are read from the body prefab's model, so the indices match the list
        // CharacterSelect printed.
        var skins = luffy ? luffy.bodyPrefab.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>() : null;
        // An index out of range, or a missing Luffy or skin controller, prints an error and leaves
        // the current skin unchanged.
        if (!skins || index < 0 || index >= skins.skins.Length) { Console.WriteLine("! no skin " + index); return; }
        var def = skins.skins[index];
        // A locked skin is refused without changing skin or the display.
        if (!LocalUserManager.GetFirstLocalUser().userProfile.HasUnlockable(def.unlockableDef)) { Console.WriteLine("! skin " + index + " " + T(def.nameToken) + " is locked"); return; }
        skin = index;
        // Only the display is repainted now; the run receives the index later through StartRun.
        var shown = display ? display.GetComponentInChildren<ModelSkinController>() : null;
        if (shown) shown.ApplySkin(index);
        Console.WriteLine("skin " + index + " " + T(def.nameToken));
    }

    private static void StartRun()
    {
        // This exception reaches Main's loop as "! Luffy is not registered". run stays null, so
        // every later command tries again.
        if (!luffy) throw new InvalidOperationException("Luffy is not registered");
        if (display) UnityEngine.Object.Destroy(display);
        run = Run.Begin(luffy, skin);
        Engine.Step();
    }

    // A part skinned to a chain of bones also shows where it reaches: from its first bone to the one farthest from it.
    private static string Part(SkinnedMeshRenderer r)
    {
        // A renderer with fewer than four bones shows only its name. Otherwise the first bone's
        // position and the bone position farthest from it follow: bones at (0,0,0), (0,1,0),
        // (0,3,0) and (0,2,0) give the name, (0,0,0), an arrow and (0,3,0).
        if (r.bones.Length < 4) return r.name;
        var from = r.bones[0].position;
        // Sorting by distance and taking Last gives the farthest bone. Because OrderBy is stable,
        // the later bone wins among equal distances.
        return r.name + " " + from + "->" + r.bones.Select(t => t.position).OrderBy(p => Vector3.Distance(p, from)).Last();
    }

    // The point of the baked copies' meshes farthest from `from`.
    private static Vector3 Farthest(IEnumerable<GameObject> copies, Vector3 from)
        => copies.SelectMany(c => c.GetComponent<MeshFilter>().sharedMesh.vertices.Select(c.transform.TransformPoint)).OrderBy(p => Vector3.Distance(p, from)).LastOrDefault();

    private static DifficultyIndex Difficulty(string name)
    {
        // The named difficulties match in any case.
        switch (name.ToLowerInvariant())
        {
            case "drizzle": return DifficultyIndex.Easy;
            case "rainstorm": return DifficultyIndex.Normal;
            case "monsoon": return DifficultyIndex.Hard;
            case "inferno": return VanillaContent.Inferno;
            default:
                // The eclipse form is checked on the text as typed, so it must be lower case.
                // eclipse3 gives Eclipse1 + 2, while eclipse9, eclipse0 or a bare eclipse throw.
                if (name.StartsWith("eclipse") && int.TryParse(name.Substring(7), out int n) && n >= 1 && n <= 8) return DifficultyIndex.Eclipse1 + n - 1;
                throw new ArgumentException("unknown difficulty " + name);
        }
    }

    // The nearest enemy hits the player.
    private static void Hurt(float amount)
    {
        var body = run.playerBody;
        // The attacker is the nearest enemy whose body still exists, dead or alive. With no such
        // body, the damage has no attacker.
        var attacker = run.enemies.Select(m => m.GetBody()).Where(b => b).OrderBy(b => Vector3.Distance(b.transform.position, body.transform.position)).FirstOrDefault();
        // The damage lands at the player's core position.
        body.healthComponent.TakeDamage(new DamageInfo { damage = amount, attacker = attacker ? attacker.gameObject : null, position = body.corePosition });
    }

    /// <summary>
    /// Builds the status report, one line per item: player position, motion and health, stats,
    /// buffs, skills, visible parts, mesh copies, then each enemy.
    /// </summary>
    private static string Status()
    {
        var sb = new StringBuilder();
        var b = run.playerBody;
        sb.AppendLine("Luffy at " + b.transform.position + " velocity " + b.characterMotor.velocity + (b.characterMotor.isGrounded ? " grounded" : " airborne")
            + ", health " + F(b.healthComponent.health) + "/" + F(b.maxHealth) + (b.healthComponent.alive ? "" : " (dead)"));
        sb.AppendLine("  stats: damage " + F(b.damage) + ", attack speed " + F(b.attackSpeed) + ", move speed " + F(b.moveSpeed) + ", crit " + F(b.crit) + "%, armor " + F(b.armor));
        // Lists each timed buff with its seconds left, or none.
        sb.AppendLine("  buffs: " + string.Join(", ", b.TimedBuffs.Select(x => x.def.name + " " + F(x.left) + "s").DefaultIfEmpty("none")));
        // Each skill shows its current skill def's name, or "-" when it has none, with stock out
        // of maximum and the cooldown left.
        foreach (var s in b.GetComponents<GenericSkill>())
            sb.AppendLine("  " + s.skillName + ": " + (s.skillDef ? s.skillDef.skillName : "-") + " stock " + s.stock + "/" + s.maxStock + ", cooldown " + F(s.cooldownRemaining) + "s");
        var model = b.modelLocator ? b.modelLocator.modelTransform : null;
        if (model) sb.AppendLine("  " + model.name + " shows " + string.Join(", ", model.GetComponentsInChildren<SkinnedMeshRenderer>().Select(Part)));
        // Copies are scene roots that carry a MeshRenderer, plus every object with a MeshRenderer
        // under the player's model.
        var copies = Engine.SceneRoots.Where(r => r.GetComponent<MeshRenderer>()).Concat(model ? model.GetComponentsInChildren<MeshRenderer>().Select(r => r.gameObject) : new GameObject[0]);
        // Copies are grouped by name, so three roots named X give "X x3 reaching" followed by the
        // vertex of their meshes farthest from the player. With no copies this prints none.
        sb.AppendLine("  copies: " + string.Join(", ", copies.GroupBy(c => c.name).Select(g => g.Key + " x" + g.Count() + " reaching " + Farthest(g, b.transform.position)).DefaultIfEmpty("none")));
        foreach (var m in run.enemies)
        {
            var e = m.GetBody();
            // Enemies whose body is gone are skipped; dead ones are still listed, with negative
            // health shown as 0.
            if (e) sb.AppendLine("  enemy " + e.name + " at " + e.transform.position + ", health " + F(Math.Max(0f, e.healthComponent.health)) + "/" + F(e.maxHealth) + (e.healthComponent.alive ? "" : " (dead)"));
        }
        return sb.ToString();
    }
}
