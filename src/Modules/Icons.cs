/*
 * Builds the portrait and skill icons, preferring PNG files named luffy_icon_<name>.png beside the
 * assembly and falling back to 128-pixel art drawn in code. Each getter first calls FromFile,
 * which returns a true null on a missing file, unreadable data or any exception, and then uses ??
 * to pick the drawn version. The drawn versions fill a texture with Blank, paint filled ellipses
 * and rectangles over it in order, so later shapes cover earlier ones, then call Apply before
 * ToSprite wraps the texture. Passive and Buff have no file lookup and are always drawn.
 */
using System;
using System.IO;
using UnityEngine;

namespace LuffyMod.Modules
{
    internal static class Icons
    {
        /// <summary>
        /// Side length of every drawn texture; Ellipse and Rect clip against it, so it must match
        /// the size Blank creates.
        /// </summary>
        private const int Size = 128;

        // Loads luffy_icon_<name>.png from beside the deployed dll, or from its
        // AssetBundles subfolder. TextureFormat.RGBA32 keeps real alpha, so backing
        // sprites' transparent corners stay transparent; anisoLevel 2 helps UI
        // minification of the detailed art.
        private static Texture2D FromFile(string name)
        {
            // Any failure ends in a null return, so callers fall through to the drawn icon instead
            // of throwing.
            try
            {
                string dir = Path.GetDirectoryName(typeof(Icons).Assembly.Location);
                string file = "luffy_icon_" + name + ".png";
                string path = Path.Combine(dir, file);
                if (!File.Exists(path))
                {
                    path = Path.Combine(dir, "AssetBundles", file);
                }
                if (!File.Exists(path))
                {
                    Log.Warning("LuffyMod: icon missing, using placeholder: " + file);
                    return null;
                }
                // The 2x2 size is a placeholder: LoadImage resizes the texture to the image's own
                // dimensions.
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                // Passing false keeps the pixel data readable on the CPU after loading.
                if (!ImageConversion.LoadImage(t, File.ReadAllBytes(path), false))
                {
                    Log.Warning("LuffyMod: could not read " + file);
                    return null;
                }
                t.name = "texLuffyIcon_" + name;
                t.wrapMode = TextureWrapMode.Clamp;
                t.filterMode = FilterMode.Bilinear;
                t.anisoLevel = 2;
                t.Apply(generateMipMaps: true, makeNoLongerReadable: false);
                return t;
            }
            catch (Exception e)
            {
                Log.Warning("LuffyMod: icon " + name + " failed: " + e.Message);
                return null;
            }
        }

        private static Sprite FileSprite(string name)
        {
            Texture2D t = FromFile(name);
            // FromFile returns either a texture or null, so this gives null when there is no file,
            // which lets the caller's ?? pick the drawn sprite.
            return t ? ToSprite(t) : null;
        }

        internal static Texture2D Portrait()
        {
            // ?? works here because FromFile returns a real null, not a destroyed Unity object.
            return FromFile("portrait") ?? DrawnPortrait();
        }

        internal static Sprite Pistol()
        {
            return FileSprite("pistol") ?? DrawnPistol();
        }

        internal static Sprite Gatling()
        {
            return FileSprite("gatling") ?? DrawnGatling();
        }

        internal static Sprite Rocket()
        {
            return FileSprite("rocket") ?? DrawnRocket();
        }

        internal static Sprite Gear2()
        {
            return FileSprite("gear2") ?? DrawnGear2();
        }

        internal static Sprite GiantGatling()
        {
            // Without its own file, the giant version reuses the drawn Gatling art.
            return FileSprite("giantgatling") ?? DrawnGatling();
        }

        private static Texture2D DrawnPortrait()
        {
            // Texture coordinates start at the bottom-left pixel, so a larger y is higher in the
            // icon.
            Texture2D t = Blank(new Color(0.12f, 0.2f, 0.45f, 1f));
            Ellipse(t, 64, 52, 58, 16, new Color(0.93f, 0.8f, 0.35f, 1f)); // hair band
            Ellipse(t, 64, 70, 32, 26, new Color(0.95f, 0.84f, 0.4f, 1f)); // blonde head
            Rect(t, 33, 56, 95, 64, new Color(0.8f, 0.1f, 0.1f, 1f));      // red band
            // Apply uploads both Blank's fill and the shapes; without it the sprite would not show
            // these pixels.
            t.Apply();
            return t;
        }

        internal static Sprite PortraitSprite()
        {
            return ToSprite(Portrait());
        }

        private static Sprite DrawnPistol()
        {
            Texture2D t = Blank(new Color(0.55f, 0.1f, 0.1f, 1f));
            Rect(t, 14, 56, 92, 72, LuffyAssets.skinColor);      // arm
            Ellipse(t, 100, 64, 18, 18, LuffyAssets.skinColor);  // fist
            t.Apply();
            return ToSprite(t);
        }

        private static Sprite DrawnGatling()
        {
            Texture2D t = Blank(new Color(0.55f, 0.1f, 0.1f, 1f));
            // Each row is the x,y centre of one fist, giving seven circles of radius 13.
            int[,] fs = { {40, 40}, {88, 40}, {64, 64}, {40, 88}, {88, 88}, {64, 104}, {64, 24} };
            for (int i = 0; i < fs.GetLength(0); i++)
                Ellipse(t, fs[i, 0], fs[i, 1], 13, 13, LuffyAssets.skinColor);
            t.Apply();
            return ToSprite(t);
        }

        private static Sprite DrawnRocket()
        {
            Texture2D t = Blank(new Color(0.1f, 0.3f, 0.55f, 1f));
            Rect(t, 20, 50, 30, 78, LuffyAssets.skinColor);   // stretch arm segment
            Rect(t, 98, 50, 108, 78, LuffyAssets.skinColor);  // fist
            // Row y is a strip at height 70+y whose half-width is (40-y)/2, so it spans x 44 to 84
            // at y=0 and narrows to nothing by y=39, a tapering trail.
            for (int y = 0; y < 40; y++)                       // trail
                Rect(t, 64 - (40 - y) / 2, 70 + y, 64 + (40 - y) / 2, 71 + y, Color.white);
            Rect(t, 58, 20, 70, 72, Color.white);              // rocket body
            t.Apply();
            return ToSprite(t);
        }

        private static Sprite DrawnGear2()
        {
            Texture2D t = Blank(new Color(0.85f, 0.25f, 0.4f, 1f));
            Ellipse(t, 64, 60, 30, 30, LuffyAssets.gear2SkinColor);
            Ellipse(t, 40, 100, 14, 10, new Color(1f, 1f, 1f, 0.9f));  // steam
            Ellipse(t, 64, 108, 16, 11, new Color(1f, 1f, 1f, 0.9f));
            Ellipse(t, 88, 100, 14, 10, new Color(1f, 1f, 1f, 0.9f));
            t.Apply();
            return ToSprite(t);
        }

        internal static Sprite Passive()
        {
            Texture2D t = Blank(new Color(0.3f, 0.3f, 0.3f, 1f));
            Ellipse(t, 64, 64, 40, 24, LuffyAssets.skinColor);  // rubber arm
            Ellipse(t, 64, 64, 24, 40, LuffyAssets.skinColor);
            t.Apply();
            return ToSprite(t);
        }

        internal static Sprite Buff()
        {
            // Fully transparent background, so only the white shapes show.
            Texture2D t = Blank(new Color(0f, 0f, 0f, 0f));
            Ellipse(t, 64, 50, 34, 34, Color.white);   // white so the overlay tint works
            Ellipse(t, 40, 100, 16, 12, Color.white);
            Ellipse(t, 88, 100, 16, 12, Color.white);
            t.Apply();
            return ToSprite(t);
        }

        private static Texture2D Blank(Color c)
        {
            // No mipmaps for drawn icons, unlike file icons, which get them in FromFile.
            var t = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            Color[] pixels = new Color[Size * Size];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = c;
            t.SetPixels(pixels);
            return t;
        }

        /// <summary>
        /// Fills pixels whose normalised distance satisfies (dx)²+(dy)²≤1; with rx=18, a pixel 9 to
        /// the right on the centre row has dx=0.5 and is painted. Pixels outside the texture are
        /// skipped.
        /// </summary>
        private static void Ellipse(Texture2D t, int cx, int cy, int rx, int ry, Color c)
        {
            for (int y = cy - ry; y <= cy + ry; y++)
            {
                for (int x = cx - rx; x <= cx + rx; x++)
                {
                    if (x < 0 || y < 0 || x >= Size || y >= Size) continue;
                    float dx = (float)(x - cx) / rx;
                    float dy = (float)(y - cy) / ry;
                    if (dx * dx + dy * dy <= 1f)
                        t.SetPixel(x, y, c);
                }
            }
        }

        /// <summary>
        /// Half-open bounds: x0 to x1-1 and y0 to y1-1, clamped to the texture. Rect(33,56,95,64)
        /// fills 62×8 pixels.
        /// </summary>
        private static void Rect(Texture2D t, int x0, int y0, int x1, int y1, Color c)
        {
            for (int y = Mathf.Max(0, y0); y < Mathf.Min(Size, y1); y++)
                for (int x = Mathf.Max(0, x0); x < Mathf.Min(Size, x1); x++)
                    t.SetPixel(x, y, c);
        }

        private static Sprite ToSprite(Texture2D t)
        {
            // Covers the whole texture with a centred pivot.
            return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
        }
    }
}
