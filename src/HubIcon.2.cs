/*
 * Builds the hub item's icon sprite in memory and installs it on the given item prototype. Apply
 * tries a PNG next to the plugin assembly first, then falls back to resampling the vanilla
 * assembler icon through Recolor. When both return null, the item's icon is left untouched. The
 * finished sprite is written into the prototype's private icon field by reflection.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DSPMolecularHub
{
    /// 本 mod 自己在内存里画「分子装配枢纽」的图标。
    ///   1. 优先读 dll 同目录的 Resources/molecularhub-hub.png（可选）
    ///   2. 否则把原版「制造台 Mk.IV」（item 2318）的图标采样进 80x80，
    ///      按亮度重映射到「青金」色阶，再按 (y-52.8)/27.2 向金色微调。
    ///      完全透明的像素保留透明。
    internal static class HubIcon
    {
        private const int Size = 80;

        public static void Apply(ItemProto item)
        {
            if (item == null) return;

            // The ?? tries the disk file first; the vanilla-based rebuild only runs when that
            // returns null.
            Sprite sprite = TryLoadFromDisk() ?? BuildFromVanillaIcon();
            if (sprite == null)
            {
                Plugin.Log.LogWarning("图标生成失败，沿用原版制造台 Mk.IV 图标。");
                return;
            }
            SetIconSprite(item, sprite);
        }

        private static Sprite TryLoadFromDisk()
        {
            try
            {
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string path = Path.Combine(dir, "Resources", "molecularhub-hub.png");
                if (!File.Exists(path)) return null;
                byte[] bytes = File.ReadAllBytes(path);
                Texture2D t = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                // LoadImage resizes the texture to the image's own size, so the file need not be
                // 80x80; the sprite rect below uses the loaded width and height.
                if (!ImageConversion.LoadImage(t, bytes)) return null;
                t.Apply();
                Plugin.Log.LogInfo("使用插件目录下的自定义图标：" + path);
                return Sprite.Create(t, new Rect(0f, 0f, t.width, t.height),
                    new Vector2(0.5f, 0.5f));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("读取自定义图标失败：" + ex.Message);
                return null;
            }
        }

        private static Sprite BuildFromVanillaIcon()
        {
            var vanilla = LDB.items.Select(HubConst.VanillaMk4ItemId);
            Sprite src = vanilla?.iconSprite;
            if (src == null || src.texture == null)
            {
                Plugin.Log.LogWarning("拿不到原版制造台 Mk.IV 的图标贴图。");
                return null;
            }
            Texture2D srcTex = src.texture;

            Texture2D dst = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            Color[] outPx = new Color[Size * Size];
            // Uses the sprite's rect rather than the whole texture, so an icon packed into an
            // atlas is sampled only from its own region.
            float srcW = src.rect.width;
            float srcH = src.rect.height;

            for (int ty = 0; ty < Size; ty++)
            {
                for (int tx = 0; tx < Size; tx++)
                {
                    // Nearest sampling at pixel centres. With a 256-wide rect, output column 0
                    // reads rect.x + 1.6 and column 79 reads rect.x + 254.4, each truncated to an
                    // integer pixel.
                    float sx = src.rect.x + ((tx + 0.5f) / Size) * srcW;
                    float sy = src.rect.y + ((ty + 0.5f) / Size) * srcH;
                    // Samples falling outside the texture become fully transparent, and Recolor
                    // keeps them transparent.
                    Color s = (sx >= 0 && sx < srcTex.width && sy >= 0 && sy < srcTex.height)
                        ? srcTex.GetPixel((int)sx, (int)sy)
                        : new Color(0f, 0f, 0f, 0f);
                    outPx[ty * Size + tx] = Recolor(s, tx, ty);
                }
            }

            dst.SetPixels(outPx);
            dst.Apply();
            dst.name = "molecularhub-hub-icon";
            return Sprite.Create(dst, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f));
        }

        private static Color Recolor(Color s, int x, int y)
        {
            // Near-transparent source pixels, with alpha at or below 0.01, become clear black
            // instead of being tinted.
            if (s.a <= 0.01f) return new Color(0f, 0f, 0f, 0f);

            // Luminance with the common 0.299/0.587/0.114 weights picks the position on the
            // three-stop ramp.
            float lum = Mathf.Clamp01(s.r * 0.299f + s.g * 0.587f + s.b * 0.114f);
            Color c0 = HubConst.TintTeal * 0.35f;        // 最暗：深翠青
            Color c1 = HubConst.TintTeal;                // 中：青金基色
            Color c2 = HubConst.TintGold;                // 最亮：橙金
            Color c;
            // Two-segment ramp: lum 0.25 lands halfway between the dark teal and the base teal,
            // and lum 0.75 halfway between teal and gold.
            if (lum < 0.5f) c = Color.Lerp(c0, c1, lum / 0.5f);
            else c = Color.Lerp(c1, c2, (lum - 0.5f) / 0.5f);

            // 用 Y 坐标再微调一次层次，让图标更立体。
            const float artMinY = 52.8f;
            const float artMaxY = 80f;
            // Rows below 52.8 get no shift. At y = 79, t = 26.2/27.2, about 0.96, so the colour
            // moves about 24% toward gold. Unity counts texture rows from the bottom, so this
            // warms the top of the icon.
            float t = Mathf.Clamp01((y - artMinY) / (artMaxY - artMinY));
            c = Color.Lerp(c, c2, t * 0.25f);

            // Keeps the source alpha so anti-aliased edges stay soft.
            c.a = s.a;
            // 各分量夹到 0~1
            c.r = Mathf.Clamp01(c.r);
            c.g = Mathf.Clamp01(c.g);
            c.b = Mathf.Clamp01(c.b);
            return c;
        }

        private static void SetIconSprite(ItemProto item, Sprite sprite)
        {
            // The icon lives in a field found by name across access levels; if the field is not
            // found, the item keeps its existing icon.
            FieldInfo f = typeof(ItemProto).GetField("_iconSprite",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f != null)
            {
                f.SetValue(item, sprite);
                Plugin.Log.LogInfo("已写入青金色图标。");
                return;
            }
            Plugin.Log.LogWarning("ItemProto._iconSprite 反射失败，图标保持原版。");
        }
    }
}
