/*
 * Builds procedural 64×64 white sprites in rim and glow pairs, shared and reference-counted by
 * shield height. Acquire makes a pair on first use of a height key and returns the key. Release
 * must be called once per Acquire with that key; at zero users both textures and sprites are
 * destroyed and the entry is removed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ImprovedMagicShield;

internal static class ShieldOutlineSprites
{
    private sealed class Pair { internal Sprite Rim, Glow; internal int Users; }
    private static readonly Dictionary<int, Pair> cache = new Dictionary<int, Pair>();
    private const int Size = 64;

    internal static int Acquire(float height, out Sprite rimSprite, out Sprite glowSprite)
    {
        // Heights round to hundredths, so 0.123 and 0.119 both map to key 12 and share sprites.
        int key = Mathf.RoundToInt(height * 100f);
        if (!cache.TryGetValue(key, out Pair pair)) cache.Add(key, pair = new Pair {
            Rim = Create("Rim", height, 3f, false), Glow = Create("Glow", height, 5f, true) });
        pair.Users++;
        rimSprite = pair.Rim; glowSprite = pair.Glow;
        return key;
    }

    private static Sprite Create(string name, float height, float margin, bool soft)
    {
        Color[] pixels = new Color[Size * Size];
        // Inner half-size in pixels, for example height 10 and margin 3 give 10 / 16 × 32 = 20.
        float halfHeight = height / (height + 2f * margin) * Size * 0.5f;
        for (int y = 0; y < Size; y++) for (int x = 0; x < Size; x++)
        {
            float dx = x + 0.5f - 32f, dy = y + 0.5f - 32f;
            // Signed distance to the inscribed circle of radius 32, negative inside.
            float round = (float)Math.Sqrt(dx * dx + dy * dy) - 32f;
            // Signed square distance to the inner square of half-size halfHeight, negative inside.
            float rectangle = Math.Max(Math.Abs(dx), Math.Abs(dy)) - halfHeight;
            // Opaque between the inner square and the circle, with half-pixel soft edges.
            float alpha = Clamp(0.5f - round) * (1f - Clamp(0.5f - rectangle));
            // The glow fades further over 3 pixels from both the circle and the inner square.
            if (soft) alpha *= Clamp((0.5f - round) / 3f) * Clamp((rectangle + 0.5f) / 3f);
            pixels[y * Size + x] = new Color(1f, 1f, 1f, alpha);
        }
        Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
        { name = "ImprovedMagicShield." + name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        texture.SetPixels(pixels); texture.Apply(false, false);
        // Borders of 32 on every side mark the texture for nine-slice stretching at 100 pixels per
        // unit.
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, Size, Size), new Vector2(.5f, .5f), 100f,
            0, SpriteMeshType.FullRect, new Vector4(Size * .5f, Size * .5f, Size * .5f, Size * .5f));
        sprite.name = texture.name;
        return sprite;
    }

    private static float Clamp(float value) => Math.Max(0f, Math.Min(1f, value));

    internal static void Release(int key)
    {
        if (!cache.TryGetValue(key, out Pair pair)) return;
        if (--pair.Users != 0) return;
        UnityEngine.Object.Destroy(pair.Rim.texture); UnityEngine.Object.Destroy(pair.Glow.texture);
        UnityEngine.Object.Destroy(pair.Rim); UnityEngine.Object.Destroy(pair.Glow);
        cache.Remove(key);
    }
}
