/*
 * Gives the hub item its icon sprite. Apply first tries a PNG beside the plugin assembly. If that
 * file is absent or fails to load, it resamples the borrowed vanilla item's icon into an 80×80
 * texture and recolors each pixel onto a teal-to-gold ramp by brightness. The chosen sprite is
 * written into ItemProto's _iconSprite field by reflection; if no sprite can be made, the item
 * keeps its existing icon.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace DSPMolecularHub
{
    /// <summary>
    /// 枢纽物品的图标。优先读插件目录下的 Resources/molecularhub-hub.png（存在才用）；
    /// 否则用原版制造台 Mk.IV 图标 + 青金渐变。
    /// </summary>
    internal static class HubIcon
    {
        /// <summary>
        /// Side length of the generated texture. For the disk texture it is only the initial size,
        /// since LoadImage resizes the texture to the PNG's own dimensions.
        /// </summary>
        private const int Size = 80;

        public static void Apply(ItemProto item)
        {
            if (item == null) return;
            var sprite = TryLoadFromDisk() ?? BuildFromVanillaIcon();
            if (sprite == null) { Plugin.Log.LogWarning("图标生成失败，沿用原版制造台 Mk.IV 图标。"); return; }
            SetIconSprite(item, sprite);
        }

        // ---------------- 磁盘上的自定义图标 ----------------

        private static Sprite TryLoadFromDisk()
        {
            try
            {
                // Looks beside the executing assembly rather than in Plugin.PluginDir.
                var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var path = Path.Combine(dir, "Resources", "molecularhub-hub.png");
                if (!File.Exists(path)) return null;
                var bytes = File.ReadAllBytes(path);
                var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(tex, bytes)) return null;
                tex.Apply();
                Plugin.Log.LogInfo("使用插件目录下的自定义图标：" + path);
                // Uses tex.width and tex.height because LoadImage may have changed the size from
                // 80×80.
                return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("读取自定义图标失败：" + ex.Message);
                return null;
            }
        }

        // ---------------- 原版制造台 Mk.IV 图标 + 青金渐变 ----------------

        private static Sprite BuildFromVanillaIcon()
        {
            var source = LDB.items.Select(HubConst.VanillaMk4ItemId)?.iconSprite;
            if (source == null || source.texture == null) { Plugin.Log.LogWarning("拿不到原版制造台 Mk.IV 的图标贴图。"); return null; }
            var src = source.texture;
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            var pix = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // Samples the centre of each output pixel within the source sprite's rect in
                    // its atlas texture, nearest-neighbour. For x = 0 that is rect.x plus 0.5/80
                    // of the rect width.
                    float sx = source.rect.x + (x + 0.5f) / Size * source.rect.width;
                    float sy = source.rect.y + (y + 0.5f) / Size * source.rect.height;
                    // Sample points outside the atlas texture become transparent.
                    Color s = (sx >= 0 && sx < src.width && sy >= 0 && sy < src.height)
                        ? src.GetPixel((int)sx, (int)sy) : new Color(0f, 0f, 0f, 0f);
                    pix[y * Size + x] = Recolor(s, x, y);
                }
            }
            tex.SetPixels(pix);
            tex.Apply();
            tex.name = "molecularhub-hub-icon";
            return Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f));
        }

        private static Color Recolor(Color s, int x, int y)
        {
            // Near-transparent pixels are forced fully transparent so the ramp does not tint them.
            if (s.a <= 0.01f) return new Color(0f, 0f, 0f, 0f);
            // Luminance uses the 0.299/0.587/0.114 weights, clamped to 0..1.
            float lum = Mathf.Clamp01(s.r * 0.299f + s.g * 0.587f + s.b * 0.114f);
            // 青金几何：暗面 = 深青、中间 = 青、亮面 = 金；上部约三分之一再偏一点金
            Color deepTeal = HubConst.TintTeal * 0.35f;
            Color midColor = HubConst.TintTeal;
            Color hiColor = HubConst.TintGold;
            // For example, lum 0.25 lands halfway between deep teal and teal, and lum 0.75 halfway
            // between teal and gold.
            Color result = lum < 0.5f
                ? Color.Lerp(deepTeal, midColor, lum / 0.5f)
                : Color.Lerp(midColor, hiColor, (lum - 0.5f) / 0.5f);
            // This is 0 below y = 52.8 and rises toward 1 near y = 80; Unity textures count y from
            // the bottom, so this affects the top third. At y = 79: (79 − 52.8)/27.2 ≈ 0.96, which
            // gives a gold blend of about 0.24.
            float yNorm = Mathf.Clamp01((y - Size * 0.66f) / (Size * 0.34f));
            result = Color.Lerp(result, hiColor, yNorm * 0.25f);
            // Restores the source alpha, since scaling TintTeal by 0.35 also scaled its alpha.
            result.a = s.a;
            result.r = Mathf.Clamp01(result.r); result.g = Mathf.Clamp01(result.g); result.b = Mathf.Clamp01(result.b);
            return result;
        }

        private static void SetIconSprite(ItemProto item, Sprite sprite)
        {
            // The sprite is set through the _iconSprite field by reflection. If the field is not
            // found, the item keeps its current icon and a warning is logged.
            var field = typeof(ItemProto).GetField("_iconSprite", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (field != null) { field.SetValue(item, sprite); Plugin.Log.LogInfo("已写入青金色图标。"); }
            else Plugin.Log.LogWarning("ItemProto._iconSprite 反射失败，图标保持原版。");
        }
    }
}
