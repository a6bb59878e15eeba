/*
 * Draws every sprite the mod uses pixel by pixel into textures at runtime. EnsureBuilt fills the
 * static sprite properties once. Each Build method maps pixel coordinates onto a -1..1 square
 * around the texture centre, computes colour and alpha from distance formulas, and hands the
 * texture to MakeSprite. MakeSprite uploads it and wraps it as a centre-pivoted sprite whose
 * pixels-per-unit value sets its world size. The sprite properties stay null until EnsureBuilt has
 * run, while LineMaterial is created on its own the first time it is read.
 */
using UnityEngine;

namespace GallaTro.Assets
{
    /// <summary>
    /// Runtime-generated sprites and materials so the mod ships zero binary assets.
    /// </summary>
    internal static class ProceduralSprites
    {
        /// <summary>
        /// Guards EnsureBuilt so the sprites are generated at most once and later calls keep
        /// returning the same instances.
        /// </summary>
        static bool _built;
        /// <summary>
        /// Backing field for LineMaterial, created on first read rather than in EnsureBuilt.
        /// </summary>
        static Material _lineMat;

        public static Sprite WhiteSquare { get; private set; }
        public static Sprite SoftGlow { get; private set; }
        public static Sprite CrispCircle { get; private set; }
        public static Sprite Ring { get; private set; }
        public static Sprite TacticalCrate { get; private set; }
        public static Sprite GoldenVault { get; private set; }
        public static Sprite RelicCrystal { get; private set; }
        public static Sprite ShrineObelisk { get; private set; }
        public static Sprite HexDome { get; private set; }
        public static Sprite Reticle { get; private set; }
        public static Sprite WingmanDrone { get; private set; }
        public static Sprite Shard { get; private set; }

        public static Material LineMaterial
        {
            get
            {
                // Lazy creation: the shader lookup and material allocation happen on the first
                // read only. If "Sprites/Default" is not found, "UI/Default" is tried instead.
                if (_lineMat == null)
                {
                    Shader sh = Shader.Find("Sprites/Default");
                    if (sh == null) sh = Shader.Find("UI/Default");
                    _lineMat = new Material(sh);
                }
                return _lineMat;
            }
        }

        public static void EnsureBuilt()
        {
            // The flag is set before building, so repeated calls return at once without touching
            // the properties.
            if (_built) return;
            _built = true;

            WhiteSquare = BuildWhiteSquare();
            SoftGlow = BuildSoftGlow(128);
            CrispCircle = BuildCrispCircle(128);
            // Ring radii are in normalized units where 1 is the texture edge, so this ring sits
            // just inside the border of a 192-pixel texture.
            Ring = BuildRing(192, 0.86f, 0.97f);

            // The same builder draws both crates, switching only the palette and the gold lock
            // plate.
            TacticalCrate = BuildCrateSprite(128, false);
            GoldenVault = BuildCrateSprite(128, true);
            RelicCrystal = BuildCrystalSprite(128);
            ShrineObelisk = BuildShrineSprite(128);
            HexDome = BuildHexDomeSprite(256);
            Reticle = BuildReticleSprite(128);
            WingmanDrone = BuildDroneSprite(128);
            Shard = BuildShardSprite(64);
        }

        // ---------------------------------------------------------------
        // helpers
        // ---------------------------------------------------------------
        static Sprite MakeSprite(Texture2D tex, float ppu)
        {
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            // Apply uploads the SetPixel writes to the GPU, so it must come after all pixels are
            // written and before the sprite is used.
            tex.Apply();
            // The pivot is the centre, and world size is pixels divided by ppu. For example, a
            // 128-pixel glow at ppu 128 is 1 unit wide, while a 128-pixel crate at ppu 99.84 is
            // about 1.28 units.
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), ppu);
        }

        static Sprite BuildWhiteSquare()
        {
            Texture2D tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            Color[] cols = new Color[16];
            for (int i = 0; i < cols.Length; i++) cols[i] = Color.white;
            tex.SetPixels(cols);
            // Four pixels at ppu 4 make a 1x1 unit square that callers can scale and tint.
            return MakeSprite(tex, 4f);
        }

        static Sprite BuildSoftGlow(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            // For size 128, c is 63.5, so pixel 0 maps to -1 and pixel 127 maps to +1. Every
            // builder below uses this mapping, which means corners lie at distance about 1.414.
            float c = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - c) / c;
                    float dy = (y - c) / c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Clamp01(1f - d);
                    // Eases the linear falloff into a softer curve. At d = 0 alpha is 1, and at d
                    // = 0.5 it is 0.25 * 0.725 ≈ 0.18. Alpha stays 0 for d ≥ 1.
                    a = a * a * (0.45f + 0.55f * a);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            return MakeSprite(tex, size);
        }

        static Sprite BuildCrispCircle(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            float c = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - c) / c;
                    float dy = (y - c) / c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // The factor 28 makes a hard, anti-aliased edge: alpha is 1 up to d ≈ 0.924
                    // and 0 from d = 0.96.
                    float a = Mathf.Clamp01((0.96f - d) * 28f);
                    // Shades from pure white at the centre to 0.85 grey at the rim.
                    float white = Mathf.Lerp(1.0f, 0.85f, Mathf.Clamp01(d));
                    tex.SetPixel(x, y, new Color(white, white, white, a));
                }
            }
            return MakeSprite(tex, size);
        }

        static Sprite BuildRing(int size, float innerR, float outerR)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            float c = (size - 1) * 0.5f;
            // With the default radii, mid is 0.915 and half is 0.055.
            float mid = (innerR + outerR) * 0.5f;
            float half = (outerR - innerR) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - c) / c;
                    float dy = (y - c) / c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float dist = Mathf.Abs(d - mid);
                    // Alpha is 1 where |d - 0.915| ≤ 0.03, fades to 0 at the inner and outer radii
                    // (0.86 and 0.97), and is 0 everywhere else.
                    float a = Mathf.Clamp01((half - dist) * 40f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            return MakeSprite(tex, size);
        }

        static Sprite BuildCrateSprite(int size, bool golden)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color bodyA = golden ? new Color(0.28f, 0.20f, 0.08f, 1f) : new Color(0.14f, 0.19f, 0.27f, 1f);
            Color bodyB = golden ? new Color(0.46f, 0.34f, 0.12f, 1f) : new Color(0.21f, 0.28f, 0.38f, 1f);
            Color line = golden ? new Color(1f, 0.84f, 0.22f, 1f) : new Color(0.26f, 0.88f, 1f, 1f);
            Color core = golden ? new Color(1f, 0.96f, 0.65f, 1f) : new Color(0.65f, 0.97f, 1f, 1f);
            Color dark = new Color(0.06f, 0.08f, 0.12f, 1f);

            float c = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Here fy comes from the column and fx from the row, so fx grows toward the
                    // higher rows of the texture.
                    float fy = (x - c) / c;
                    float fx = (y - c) / c;
                    float ay = Mathf.Abs(fy);
                    float ax = Mathf.Abs(fx);
                    float linf = Mathf.Max(ay, ax);
                    float diamond = (ay + ax) * 0.72f;
                    // The square distance linf combined with the scaled diamond distance gives an
                    // octagon. An edge midpoint (ay 0, ax 0.9) has sh 0.9, but a corner point
                    // (0.9, 0.9) has diamond 1.156, so the corners are cut.
                    float sh = Mathf.Max(linf, diamond - 0.14f);

                    // Beyond the octagon the pixel is transparent.
                    if (sh > 0.95f)
                    {
                        tex.SetPixel(x, y, Color.clear);
                        continue;
                    }

                    Color col = bodyA;
                    // Layers from the outside in: a dark outline for sh 0.88–0.95, then accent
                    // colour only in the clipped corner bands, then the inner panel where both
                    // axes are below 0.74.
                    if (sh > 0.88f) col = dark;
                    else if (sh > 0.76f && ay > 0.42f && ax > 0.42f) col = line;
                    else if (ay < 0.74f && ax < 0.74f)
                    {
                        // A slight diagonal brightness ramp across the panel, ranging about 0.88 ±
                        // 0.14.
                        float grad = 0.88f + 0.18f * (fx * 0.6f - fy * 0.2f);
                        // Multiplying a Color by a float also scales its alpha.
                        col = bodyB * grad;
                        col.a = 1f;
                        // engraved cross hairline
                        if (Mathf.Abs(ay - ax) < 0.08f && ay > 0.28f) col = Color.Lerp(bodyA, line, 0.35f);
                        // core diamond
                        float cd = ay + ax;
                        if (cd < 0.34f)
                        {
                            // Inside the central diamond (|fx| + |fy| < 0.34), t runs from 1 at
                            // the centre to 0 at its edge. The squared blend keeps the pale core
                            // small, and a dark outline follows out to 0.42.
                            float t = 1f - (cd / 0.34f);
                            col = Color.Lerp(line, core, t * t);
                        }
                        else if (cd < 0.42f) col = dark;
                        // lock plate (gold)
                        if (golden && fx > 0.42f && fx < 0.62f && ay < 0.38f) col = line;
                    }
                    // side rivets
                    if (fx > 0.74f && fx < 0.86f && ay < 0.55f)
                        col = Color.Lerp(col, line, 0.45f);

                    // The final alpha replaces every earlier alpha. It is 1 up to sh ≈ 0.919 and
                    // falls to 0 at 0.95, which anti-aliases the octagon outline.
                    float border = Mathf.Clamp01((0.95f - sh) * 32f);
                    col.a = border;
                    tex.SetPixel(x, y, col);
                }
            }
            return MakeSprite(tex, size * 0.78f);
        }

        static Sprite BuildCrystalSprite(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            float c = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float fx = (x - c) / c;
                    float fy = (y - c) / c;
                    float ax = Mathf.Abs(fx);
                    float ay = Mathf.Abs(fy);
                    // elongated diamond
                    float d = ax * 1.28f + ay * 0.88f;
                    if (d > 0.92f)
                    {
                        tex.SetPixel(x, y, Color.clear);
                        continue;
                    }
                    // Brightness fades from 1 at the centre to 0 at d = 0.52.
                    float bright = Mathf.Clamp01(1f - d / 0.52f);
                    // faceting
                    float facet = 0.72f + (fx < 0f ? 0.14f : -0.08f) + (fy > 0f ? 0.16f : -0.1f);
                    float v = Mathf.Clamp01(facet + bright * 0.45f);
                    // edge glow
                    float core = d > 0.8f ? 1.15f : 1.0f;
                    // Opaque up to d ≈ 0.88, then fades to 0 at 0.92.
                    float a = Mathf.Clamp01((0.92f - d) * 26f);
                    tex.SetPixel(x, y, new Color(v * core, v * core, v * core, a));
                }
            }
            return MakeSprite(tex, size * 1.15f);
        }

        /// <summary>Dark monolith slab on a stepped base with bright inlay lines.</summary>
        static Sprite BuildShrineSprite(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            float c = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float fx = (x - c) / c;
                    float fy = (y - c) / c;
                    float ax = Mathf.Abs(fx);
                    // The base is a trapezoid from fy -0.92 to -0.58 whose half-width narrows from
                    // 0.72 at the bottom to 0.52 at the top.
                    bool base_ = fy >= -0.92f && fy <= -0.58f && ax <= Mathf.Lerp(0.72f, 0.52f, (fy + 0.92f) / 0.34f);
                    // The slab's half-width tapers from 0.42 at fy -0.58 to 0.16 at about 0.87,
                    // because the ramp spans 1.45.
                    float slabTop = Mathf.Lerp(0.42f, 0.16f, Mathf.Clamp01((fy + 0.58f) / 1.45f));
                    bool slab = fy > -0.58f && fy <= 0.88f && ax <= slabTop;
                    // The cap is a triangle starting with half-width about 0.145 at fy 0.70. Its
                    // apex would be at 1.02, so it is cut off at 0.96.
                    bool cap = fy > 0.70f && fy <= 0.96f && ax * 2.2f + (fy - 0.70f) <= 0.32f;
                    // No alpha ramp is used, so every pixel is either fully opaque or fully clear
                    // and the silhouette has hard edges.
                    if (!base_ && !slab && !cap)
                    {
                        tex.SetPixel(x, y, Color.clear);
                        continue;
                    }
                    Color mat = new Color(0.18f, 0.20f, 0.25f, 1f);
                    Color edge = new Color(0.32f, 0.35f, 0.44f, 1f);
                    Color col = mat;
                    // Lighter edge colour on the base's top strip and on the outer 0.06 of the
                    // slab on each side.
                    if (base_ && fy > -0.66f) col = edge;
                    else if (slab && ax > slabTop - 0.06f) col = edge;
                    // inlayDiamond below 0.24 marks a small diamond centred at fy 0.25.
                    float inlayDiamond = Mathf.Abs(fx) * 2.1f + Mathf.Abs(fy - 0.25f) * 1.4f;
                    bool inlayLine = ax < 0.055f && fy > -0.45f && fy < 0.62f;
                    // Two short horizontal bars at fy -0.15 and 0.5, crossing the thin vertical
                    // line from the previous check.
                    bool inlayBars = ax < 0.18f && (Mathf.Abs(fy + 0.15f) < 0.035f || Mathf.Abs(fy - 0.5f) < 0.035f);
                    // Inlay pixels are white regardless of which part they fall in.
                    if (inlayDiamond < 0.24f || inlayLine || inlayBars) col = Color.white;
                    tex.SetPixel(x, y, col);
                }
            }
            return MakeSprite(tex, size * 0.52f);
        }

        static Sprite BuildHexDomeSprite(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            float c = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float fx = (x - c) / c;
                    float fy = (y - c) / c;
                    float r = Mathf.Sqrt(fx * fx + fy * fy);
                    // Everything outside radius 0.99 is clear.
                    if (r > 0.99f) { tex.SetPixel(x, y, Color.clear); continue; }
                    // The rim is 0 up to r 0.84, ramps to full by 0.98, then fades out at 0.99.
                    float rim = Mathf.Clamp01((r - 0.84f) / 0.14f) * Mathf.Clamp01((0.99f - r) * 30f);
                    float inner = 0.08f + 0.18f * (r * r);
                    // Each |sin(kπ)| is small where its linear expression is near an integer.
                    // Three such families of parallel lines cross to form the lattice.
                    float h1 = Mathf.Abs(Mathf.Sin((fx * 9f + fy * 5.2f) * Mathf.PI));
                    float h2 = Mathf.Abs(Mathf.Sin((fx * 9f - fy * 5.2f) * Mathf.PI));
                    float h3 = Mathf.Abs(Mathf.Sin((fy * 10.4f) * Mathf.PI));
                    float latticeLine = h1 < 0.12f || h2 < 0.12f || h3 < 0.12f ? 0.22f : 0f;
                    // Multiplying lattice lines by r makes them fade toward the centre. The last
                    // factor fades the whole disc at its edge.
                    float a = Mathf.Clamp01(inner + latticeLine * r + rim * 0.85f) * Mathf.Clamp01((0.99f - r) * 24f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            return MakeSprite(tex, size * 0.5f);
        }

        static Sprite BuildReticleSprite(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            float c = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float fx = (x - c) / c;
                    float fy = (y - c) / c;
                    float r = Mathf.Sqrt(fx * fx + fy * fy);
                    float ax = Mathf.Abs(fx);
                    float ay = Mathf.Abs(fy);
                    // Outer ring centred at r 0.78, fully opaque within about 0.033 of that
                    // radius. The inner ring at 0.34 is slightly thinner.
                    float ring = Mathf.Clamp01((0.055f - Mathf.Abs(r - 0.78f)) * 45f);
                    float inner = Mathf.Clamp01((0.045f - Mathf.Abs(r - 0.34f)) * 45f);
                    // Crosshair bars 0.08 wide. They leave a gap inside |0.2| around the centre
                    // and stop at 0.96.
                    bool hairV = ax < 0.04f && ay > 0.2f && ay < 0.96f;
                    bool hairH = ay < 0.04f && ax > 0.2f && ax < 0.96f;
                    float a = Mathf.Clamp01(ring + inner + (hairV || hairH ? 0.95f : 0f));
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            return MakeSprite(tex, size * 0.65f);
        }

        static Sprite BuildDroneSprite(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            float c = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float fx = (x - c) / c;
                    float fy = (y - c) / c;
                    float r = Mathf.Sqrt(fx * fx + fy * fy);
                    float ax = Mathf.Abs(fx);
                    float ay = Mathf.Abs(fy);

                    bool body = r < 0.55f;
                    // Horizontal wings, tapered so they end in points before ax 0.94.
                    bool wing = ay < 0.22f && ax < 0.94f && (ax + ay * 1.4f) < 1.02f;
                    // The fin is a triangle on the positive-x side that narrows to a point at fx
                    // 0.95.
                    bool fin = fx > 0.45f && fx < 0.95f && ay < (0.95f - fx) * 0.45f;

                    if (!body && !wing && !fin) { tex.SetPixel(x, y, Color.clear); continue; }

                    Color col = new Color(0.18f, 0.24f, 0.32f, 1f);
                    // The radial checks come first, so the core and its dark ring override wing
                    // and fin colours inside r 0.36.
                    if (r < 0.28f) col = new Color(0.32f, 1f, 1f, 1f);
                    else if (r < 0.36f) col = new Color(0.06f, 0.1f, 0.15f, 1f);
                    else if (wing && ax > 0.64f) col = new Color(0.24f, 0.88f, 0.96f, 1f);
                    else if (fin) col = new Color(0.85f, 0.96f, 1f, 1f);

                    tex.SetPixel(x, y, col);
                }
            }
            return MakeSprite(tex, size * 1.35f);
        }

        static Sprite BuildShardSprite(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            float c = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float fx = (x - c) / c;
                    float fy = (y - c) / c;
                    // A narrow diamond: it reaches |fx| ≈ 0.54 and runs past the top and bottom
                    // edges (0.92 / 0.85 ≈ 1.08). The factor 20 gives an edge ramp about 0.05
                    // wide.
                    float d = Mathf.Abs(fx) * 1.7f + Mathf.Abs(fy) * 0.85f;
                    float a = Mathf.Clamp01((0.92f - d) * 20f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            // The high ppu makes this a small particle, 64 / 153.6 ≈ 0.42 units across.
            return MakeSprite(tex, size * 2.4f);
        }
    }
}
