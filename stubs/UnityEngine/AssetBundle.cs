// Stand-in for UnityEngine.AssetBundle: reads a bundle written in a plain text format of its own into prefabs.
//
// The format: one material or object a line, fields split by spaces (so names hold none), '#' starts a comment.
//   mat NAME SHADER [_Prop=f | _Prop=r,g,b,a]... [KEYWORD]...
//       a material on the shader of that name, with float or colour properties and enabled keywords.
//   NAME [x,y,z] [@x,y,z] [-] [anim] [box:x,y,z | capsule:radius,height,axis | sphere:radius] [skin:MAT,..:BONE,..]
//       an object, one leading space per level below its parent; the top-level ones are the bundle's assets.
//       x,y,z is its local position, @x,y,z its local rotation (Euler degrees), - leaves it inactive, anim adds an
//       Animator, box/capsule/sphere a collider, skin a SkinnedMeshRenderer with those materials and bones (found
//       by name in the same asset) and an empty mesh whose bind poses are the bones' placement at load.
//   *ASSET [..]  a copy of an asset read earlier, placed here (a nested prefab).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            var stack = new List<Transform>();
            var skins = new List<(SkinnedMeshRenderer smr, string[] bones)>();
            int n = 0;
            foreach (string raw in File.ReadLines(path))
            {
                n++;
                string line = raw.TrimEnd();
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                int depth = line.Length - line.TrimStart(' ').Length;
                string[] f = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (depth == 0 && f[0] == "mat") { bundle.assets[f[1]] = bundle.ReadMaterial(f); continue; }
                    if (depth > stack.Count) throw new FormatException("indented below no parent");
                    if (depth == 0) bundle.Bind(skins);
                    stack.RemoveRange(depth, stack.Count - depth);
                    GameObject go = bundle.ReadObject(f, skins);
                    if (depth == 0) { Engine.MakePrefab(go); bundle.assets[go.name] = go; }
                    else go.transform.SetParent(stack[depth - 1], false);
                    stack.Add(go.transform);
                }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is KeyNotFoundException)
                {
                    throw new FormatException(bundle.name + " line " + n + ": " + e.Message);
                }
            }
            bundle.Bind(skins);
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out var a) ? a as T : null;

        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        private static float[] Fs(string s) => s.Split(',').Select(F).ToArray();
        private static Vector3 V(string s) { var v = Fs(s); return new Vector3(v[0], v[1], v[2]); }

        private readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        private Material ReadMaterial(string[] f)
        {
            if (!shaders.TryGetValue(f[2], out var shader)) shaders[f[2]] = shader = new Shader(f[2]);
            var m = new Material(shader) { name = f[1] };
            foreach (string p in f.Skip(3))
            {
                int eq = p.IndexOf('=');
                if (eq < 0) { m.EnableKeyword(p); continue; }
                var v = Fs(p.Substring(eq + 1));
                string prop = p.Substring(0, eq);
                if (v.Length == 1) m.SetFloat(prop, v[0]);
                else m.SetColor(prop, new Color(v[0], v[1], v[2], v.Length > 3 ? v[3] : 1f));
            }
            return m;
        }

        private GameObject ReadObject(string[] f, List<(SkinnedMeshRenderer, string[])> skins)
        {
            GameObject go;
            if (f[0].StartsWith("*"))
            {
                if (!(assets.TryGetValue(f[0].Substring(1), out var a) && a is GameObject src)) throw new FormatException("no asset " + f[0].Substring(1));
                go = Prefabs.Copy(src, new Dictionary<Object, Object>());
            }
            else go = new GameObject(f[0], false);
            foreach (string t in f.Skip(1))
            {
                int colon = t.IndexOf(':');
                string kind = colon < 0 ? t : t.Substring(0, colon), arg = colon < 0 ? "" : t.Substring(colon + 1);
                if (t == "-") go.activeSelfValue = false;
                else if (t == "anim") go.AddComponent<Animator>();
                else if (t.StartsWith("@")) go.transform.localRotation = Quaternion.Euler(V(t.Substring(1)));
                else if (kind == "box") go.AddComponent<BoxCollider>().size = V(arg);
                else if (kind == "sphere") go.AddComponent<SphereCollider>().radius = F(arg);
                else if (kind == "capsule")
                {
                    var v = Fs(arg);
                    var c = go.AddComponent<CapsuleCollider>();
                    c.radius = v[0]; c.height = v[1]; c.direction = (int)v[2];
                }
                else if (kind == "skin")
                {
                    string[] parts = arg.Split(':');
                    var smr = go.AddComponent<SkinnedMeshRenderer>();
                    smr.sharedMaterials = parts[0].Split(',').Select(m => assets[m] as Material ?? throw new FormatException(m + " is not a material")).ToArray();
                    smr.sharedMesh = new Mesh { name = go.name };
                    skins.Add((smr, parts.Length > 1 ? parts[1].Split(',') : new string[0]));
                }
                else if (t.Contains(',')) go.transform.localPosition = V(t);
                else throw new FormatException("unknown field " + t);
            }
            return go;
        }

        // Once an asset is read: each renderer's bones by name within its asset, and their bind poses as they sit.
        private void Bind(List<(SkinnedMeshRenderer smr, string[] bones)> skins)
        {
            foreach (var (smr, names) in skins)
            {
                var all = smr.transform.root.GetComponentsInChildren<Transform>(true);
                smr.bones = names.Select(b => all.FirstOrDefault(t => t.name == b) ?? throw new FormatException(smr.name + ": no bone " + b)).ToArray();
                smr.sharedMesh.bindposes = smr.bones.Select(b => b.worldToLocalMatrix * smr.transform.localToWorldMatrix).ToArray();
            }
            skins.Clear();
        }
    }
}
