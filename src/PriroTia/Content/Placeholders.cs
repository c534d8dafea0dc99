// Build-time maker of the game's placeholder content (blank, flat-coloured stand-ins for the art, fonts, sounds and
// songs), run by Placeholders.targets as an inline MSBuild task. It writes .xnb files as MonoGame's ContentManager
// reads them: "XNB", platform 'd', version 5, no compression, the reader list, then the asset. The sprite_mask effect
// is fx/sprite_mask.glsl wrapped into an MGFX (version 10, OpenGL) blob; songs point at mus/silence.ogg (0.1 s, made with
// `head -c 1600 /dev/zero | oggenc -Q -r -R 8000 -C 1 -B 16 -q -1 -s 1 -o silence.ogg -`). The font glyphs were
// rendered once from DejaVu Sans Bold at 14 px and thresholded; each entry is the character, its width in hex, then
// 14 rows of 14 bits (4 hex digits each, leftmost column in the highest bit).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

/// <summary>
/// Each call from Execute builds an asset in memory and passes a body writer to Xnb, which adds the
/// reader list and header and writes one file under ContentDir. The calls share no state, so their
/// order only decides which file is written first.
/// </summary>
public class MakePlaceholders : Task
{
    /// <summary>
    /// Root of the output tree. Each asset name, such as "gfx/null", becomes a relative path ending
    /// in .xnb below it, and its folders are created when needed.
    /// </summary>
    [Required]
    public string ContentDir { get; set; }

    /// <summary>
    /// Path to the GLSL pixel shader text, which only the last step of Execute reads.
    /// </summary>
    [Required]
    public string ShaderSource { get; set; }

    /// <summary>
    /// Used by Texture, Logo and Font. Font lists it second, so its nested texture is read with
    /// reader index 2.
    /// </summary>
    const string TextureReader = "Microsoft.Xna.Framework.Content.Texture2DReader";

    /// <summary>
    /// Entries are found by their first character. Logo builds a dictionary from them, and Font
    /// keeps this order as its sheet order, so moving an entry moves its cell in the font sheets.
    /// </summary>
    static readonly string[] Glyphs =
    {
        "Ab0000038007c007c006c00ee00c601fe01ff018303838000000000000",
        "B900003f803fc038c039c03f803fc038e038e03fc03f80000000000000",
        "C8000007c01fc03c0038003000300038003c001fc007c0000000000000",
        "Da00003f803fc038e0387038703870387038e03fc03f80000000000000",
        "E800003f803f80380038003f803f80380038003fc03fc0000000000000",
        "F700003f803f80380038003f803f803800380038003800000000000000",
        "G9000007c01fe03c00380039e031e038603c601fe007c0000000000000",
        "H9000038603860386038603fe03fe03860386038603860000000000000",
        "I300003800380038003800380038003800380038003800000000000000",
        "J500000e000e000e000e000e000e000e000e000e000e000e003c003800",
        "Ka000038e039c03b803f003e003f003f803bc039e038f0000000000000",
        "L80000380038003800380038003800380038003fc03fc0000000000000",
        "Mc00003c3c3c3c3e7c3e7c3bdc3bdc3b9c399c381c381c000000000000",
        "N9000038603c603e603e603b603b6039e039e038e038e0000000000000",
        "Oa00000f801fe038f0387030703070387038f01fe00fc0000000000000",
        "P900003f803fc038e038e03fc03f803800380038003800000000000000",
        "Qa00000fc01fe038f0387030703070387038f01fe00fc000c000e00000",
        "R900003f803fc039c039c03f803f8039c038c038e038e0000000000000",
        "S800000f803f80380038001f000fc001c021c03fc01f80000000000000",
        "T900003fe03fe007000700070007000700070007000700000000000000",
        "U9000038e038e038e038e038e038e038e018e01fc00f80000000000000",
        "Vb0000383818301c701c600ce00ee006c007c007c00380000000000000",
        "Wc000031c431c439e439641b6c1b6c1f3c1e3c1e3c0e3c000000000000",
        "X9000038e038c01dc00f8007000f000f801dc038c030e0000000000000",
        "Ya000038701ce00ce00fc0078003800300030003000300000000000000",
        "Z900003fc03fc001c0038007000e001c0038003fe03fe0000000000000",
        "a70000000000001f003f8001801f80398031803f801d80000000000000",
        "b83800380038003b803fc039c038c038c039c03fc03b80000000000000",
        "c60000000000000f003f0038003000300038003f000f00000000000000",
        "d801c001c001c01dc03fc039c031c031c031c03fc01fc0000000000000",
        "e80000000000000f003f8031c03fc03f8030003f800f80000000000000",
        "f60f000f000c003f003f001c001c001c001c001c001c00000000000000",
        "g80000000000001dc03fc039c031c031c039c03fc01fc001c01f801f00",
        "h83800380038003b803fc039c039c039c039c039c039c0000000000000",
        "i338003800000038003800380038003800380038003800000000000000",
        "j41c001c0000001c001c001c001c001c001c001c001c001c0038003000",
        "k838003800380039c03b803f003e003e003f003b8039c0000000000000",
        "l338003800380038003800380038003800380038003800000000000000",
        "mc0000000000003f383ffc39cc39cc39cc39cc39cc39cc000000000000",
        "n80000000000003f803fc039c039c039c039c039c039c0000000000000",
        "o80000000000000f003f8039c031c031c039c03f800f00000000000000",
        "p80000000000003f803fc038c038c038c039c03fc03b80380038003800",
        "q80000000000001dc03fc039c031c031c039c03fc01fc001c001c001c0",
        "r60000000000003f003f00380038003800380038003800000000000000",
        "s70000000000001f003f0030003e001f0003803f003e00000000000000",
        "t600001c001c003f003f001c001c001c001c000f000f00000000000000",
        "u800000000000039c039c039c039c039c039c03fc01fc0000000000000",
        "v900000000000038e018c01cc00dc00d800f8007000700000000000000",
        "wb0000000000003398339833b83bb81ef01ef01ef01c70000000000000",
        "x700000000000031803b801f000e000e001f003b803180000000000000",
        "y900000000000038e018c01cc00dc00d800f800700070007000e001c00",
        "z60000000000003f003f0007000e001c0038003f003f00000000000000",
        "0800000f001f8039c031c031c031c031c039c01f800f00000000000000",
        "1700003c003c000c000c000c000c000c000c003f803f80000000000000",
        "2800001f003f8023800180038007000e001c003fc03fc0000000000000",
        "3800001f003f8001800f800f00038001c001c03f803f00000000000000",
        "480000078007800f801b80338033803fc03fc003800380000000000000",
        "5800003f803f8038003f003f8001c001c021c03f801f00000000000000",
        "6800000f801f8038003f003f8039c039c039c01f800f00000000000000",
        "7800003fc03fc0018003800300070006000e000c001c00000000000000",
        "8800001f003f8039c03f801f8019c031c039c03f801f00000000000000",
        "9800001f003f80318031c03fc01fc001c003803f801e00000000000000",
        "!200003000300030003000300030003000000030003000000000000000",
        ".300000000000000000000000000000000180038003800000000000000",
        ",300000000000000000000000000000000180038003800300030000000",
        "'200003000300030003000000000000000000000000000000000000000",
        "%d00000e181b30332013601e5c00b601b201320336061c000000000000",
        ":200000000000030003000300000000000300030003000000000000000",
        "?600003e003f00030007000e000c00080000001c001c00000000000000",
        "-40000000000000000000000003c003c00000000000000000000000000",
        "/500000600060004000c000c0008000800180010001000300000000000",
        "(40c001c001800180038003800380038003800180018000c000c000000",
        ")43000180018001c000c000c000c000c000c001c001800180010000000",
        "+90000000003000300030003003fe01fe0030003000300000000000000",
    };

    /// <summary>
    /// Writes every asset in turn and returns true. An I/O or format exception propagates out of
    /// the task instead of becoming false.
    /// </summary>
    public override bool Execute()
    {
        // name, width, height, frames, colour (RGB), shape
        Texture("gfx/null", 1, 1, 1, 0xFFFFFF, "full");
        // Backgrounds are single 1920x1080 frames filled edge to edge.
        Texture("gfx/moon_bg", 1920, 1080, 1, 0x5A5A64, "full");
        Texture("gfx/mars_bg", 1920, 1080, 1, 0x8C3C28, "full");
        Texture("gfx/space_bg", 1920, 1080, 1, 0x0A0F32, "full");
        Texture("gfx/shadow", 256, 256, 1, 0x141414, "shadow");
        Texture("gfx/omni_logo", 64, 64, 1, 0xFFFFFF, "full");
        Texture("gfx/moon_icon", 64, 64, 1, 0x5A5A64, "circle");
        Texture("gfx/mars_icon", 64, 64, 1, 0x8C3C28, "circle");
        Texture("gfx/space_dust", 960, 540, 1, 0xC8C8FF, "dust");
        Texture("gfx/force_field", 512, 512, 1, 0x50C8FF, "ring");
        // Sheets lay their frames out side by side: 1280 / 5 gives square 256-pixel frames, the
        // SpriteSize that the fly's drawing code cuts.
        Texture("gfx/sprites/fly", 1280, 256, 5, 0x3C8C3C, "enemy");
        Texture("gfx/sprites/botfly", 1280, 256, 5, 0x3C5AB4, "enemy");
        // 1536 / 6 also gives 256-pixel frames; the spider shape leaves frame 3 blank.
        Texture("gfx/sprites/bombspider", 1536, 256, 6, 0xB43C3C, "spider");
        Texture("gfx/sprites/raygun_projectile", 64, 64, 1, 0x64FF64, "circle");
        Texture("gfx/sprites/stinger_projectile", 32, 96, 1, 0xFFDC32, "full");
        // 1800 / 3 gives 600-pixel frames. Frame 0 is empty and the disc grows in frames 1 and 2.
        Texture("gfx/sprites/nuke", 1800, 600, 3, 0xFFF0B4, "nuke");
        // Poses whose names contain "back" get the darker orange and all others the lighter one;
        // every pose is the same circle.
        foreach (string name in new[] { "idle_front", "idle_back", "idle_side", "walk_front_0", "walk_front_1", "walk_back_0", "walk_back_1", "walk_side_0", "walk_side_1" })
            Texture("gfx/sprites/player/" + name, 256, 256, 1, name.Contains("back") ? 0xC89632 : 0xF0B43C, "circle");
        Texture("gfx/icons/raygun", 128, 128, 1, 0x64FF64, "circle");
        Texture("gfx/icons/stinger_icon", 128, 128, 1, 0xFFDC32, "circle");
        Texture("gfx/icons/force_field", 128, 128, 1, 0x50C8FF, "circle");
        Texture("gfx/icons/fireball", 128, 128, 1, 0xFF7828, "circle");
        Texture("gfx/icons/health", 128, 128, 1, 0xE63C50, "circle");
        Texture("gfx/icons/aimbot_module", 128, 128, 1, 0xB45AE6, "circle");
        Texture("gfx/icons/escape_module", 128, 128, 1, 0x5AE6B4, "circle");
        Texture("gfx/icons/inventory_slot", 128, 128, 1, 0x3C3C50, "full");
        Texture("gfx/ui/button_back", 512, 160, 1, 0x46286E, "full");
        // Shapes use coordinates normalised to each axis, so on 191x428 the 0.08 border is about
        // 7.6 pixels at the sides and about 17 pixels at the top and bottom.
        Texture("gfx/ui/health_tank", 191, 428, 1, 0xA0A0B4, "frame");
        Texture("gfx/ui/health", 191, 378, 1, 0xDC2832, "full");
        Texture("gfx/ui/health_mask", 191, 378, 1, 0xFFFFFF, "oval");
        Texture("gfx/ui/bubble", 256, 256, 1, 0x96DCFF, "ring");
        Texture("gfx/ui/bubble_pop", 1536, 256, 6, 0x96DCFF, "pop");
        Texture("gfx/ui/xpbar", 2048, 192, 1, 0xA0A0B4, "frame");
        Texture("gfx/ui/xpbar_mask", 2048, 192, 1, 0xFFFFFF, "oval");
        Texture("gfx/ui/xp", 2048, 192, 1, 0x3CC8FF, "full");
        Texture("gfx/ui/xp_back", 2048, 192, 1, 0x1E1E32, "full");
        // Every character of the text needs an entry in Glyphs, or Logo throws
        // KeyNotFoundException.
        Logo("gfx/cc_logo", 1138, 373, "PriroTia");

        // A null filter takes every glyph. Block 4 makes each 14x14 bitmap 56 pixels square.
        Font("font/pixels_handwriting", 4, null);
        // Keeps only the 11 digit and colon glyphs, so the sheet has a single row.
        Font("font/pixels_digi_numbers", 5, "0123456789:");

        // Every sound gets the same silent body; only the file name differs.
        foreach (string name in new[] { "bubble_pop", "raygun", "explosion", "small_explosion", "nuke" })
            Sound("sfx/" + name);
        Song("mus/menu");
        Song("mus/moon");

        // Runs last and is the only step that reads an input file. A missing ShaderSource throws
        // here after every other asset has already been written.
        Effect("fx/sprite_mask", File.ReadAllText(ShaderSource));
        return true;
    }

    /// <summary>
    /// Writes the value as little-endian 7-bit groups, with the high bit set on every byte except
    /// the last, the form XNB counts and reader indices use. For example, 300 becomes 0xAC 0x02.
    /// </summary>
    static void Write7(BinaryWriter w, int value)
    {
        // The uint cast makes the shift logical, so a negative int ends after five bytes.
        uint v = (uint)value;
        while (v >= 0x80) { w.Write((byte)(v | 0x80)); v >>= 7; }
        w.Write((byte)v);
    }

    /// <summary>
    /// The body goes to memory first because the header's size field, which comes before it, needs
    /// the payload length.
    /// </summary>
    void Xnb(string name, string[] readers, Action<BinaryWriter> body)
    {
        MemoryStream payload = new MemoryStream();
        BinaryWriter w = new BinaryWriter(payload);
        // Reader list: a count, then each type name as a length-prefixed string followed by
        // version 0.
        Write7(w, readers.Length);
        foreach (string reader in readers) { w.Write(reader); w.Write(0); }
        // No shared resources.
        Write7(w, 0);
        // The primary object uses reader index 1, the first reader listed; index 0 would mean a
        // null object.
        Write7(w, 1);
        body(w);
        w.Flush();

        string path = Path.Combine(ContentDir, name + ".xnb");
        // Creates subfolders such as gfx/sprites/player before the file is opened.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (BinaryWriter f = new BinaryWriter(File.Create(path)))
        {
            f.Write(Encoding.ASCII.GetBytes("XNBd"));
            f.Write((byte)5);
            f.Write((byte)0);
            // The header is 10 bytes (four magic and platform bytes, version, flags and this int),
            // so the stored size is the whole file length.
            f.Write((int)(10 + payload.Length));
            payload.WriteTo(f.BaseStream);
        }
    }

    /// <summary>
    /// A Texture2D body with surface format 0 (colour) and one mip level, 4 bytes per pixel.
    /// </summary>
    static void TextureBody(BinaryWriter w, int width, int height, uint[] pixels)
    {
        w.Write(0);
        w.Write(width);
        w.Write(height);
        w.Write(1);
        w.Write(width * height * 4);
        // Reorders 0xAARRGGBB into R, G, B, A bytes; for example, 0xFF5A5A64 is written as 5A 5A
        // 64 FF.
        foreach (uint p in pixels) { w.Write((byte)(p >> 16)); w.Write((byte)(p >> 8)); w.Write((byte)p); w.Write((byte)(p >> 24)); }
    }

    // Binary alpha only, so premultiplied and straight blending look the same. A pixel is 0xAARRGGBB.
    void Texture(string name, int width, int height, int frames, int rgb, string shape)
    {
        uint[] pixels = new uint[width * height];
        // Every width passed divides evenly by its frame count, so each frame is fw pixels wide.
        int fw = width / frames;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int f = x / fw;
                // u and v run from -1 to 1 across the current frame and the full height, sampled
                // at pixel centres; with fw 256 the leftmost pixel has u of about -0.996. r is the
                // distance from the frame centre in these units, so shapes stretch with the aspect
                // ratio.
                double u = (x % fw + 0.5) / fw * 2 - 1, v = (y + 0.5) / height * 2 - 1, r = Math.Sqrt(u * u + v * v);
                int c = rgb;
                bool on;
                switch (shape)
                {
                    case "circle": on = r <= 0.8; break;
                    case "oval": on = r <= 1; break;
                    // An ellipse centred below the middle at v 0.55 and three times flatter than
                    // it is wide: it reaches u ±0.55 but v only 0.55 ± 0.18.
                    case "shadow": on = u * u + (v - 0.55) * (v - 0.55) * 9 <= 0.3; break;
                    case "ring": on = r <= 0.95 && r >= 0.8; break;
                    case "frame": on = Math.Abs(u) >= 0.92 || Math.Abs(v) >= 0.92; break;
                    // Lights whole 6x6-pixel blocks; a block is lit when the hash of its block
                    // coordinates is a multiple of 53, positive or negative.
                    case "dust": on = ((x / 6) * 73856093 ^ (y / 6) * 19349663) % 53 == 0; break;
                    // A ring 0.1 wide whose radius grows 0.12 per frame: frame 0 covers 0.2 to 0.3
                    // and frame 5 covers 0.8 to 0.9.
                    case "pop": on = r <= 0.3 + f * 0.12 && r >= 0.2 + f * 0.12; break;
                    // Frame 0 stays transparent. Frame 1 is a disc of radius 0.5, and frame 2 a
                    // disc of radius 1 that touches the frame edges.
                    case "nuke": on = f > 0 && r <= 0.5 * f; break;
                    // frames 0-1 flap, 2 hit (white), 3-4 corpse (grey)
                    case "enemy":
                        // Frame 1 is slightly smaller, which is the only difference between the
                        // two flap frames.
                        on = r <= (f == 1 ? 0.55 : 0.6);
                        if (f == 2) c = 0xFFFFFF;
                        if (f >= 3) c = 0x505050;
                        break;
                    // frames 0-2 walk (2 also hit), 3 unused, 4-5 corpse
                    case "spider":
                        // A body of radius 0.45 plus a thin horizontal band reaching 0.6 on each
                        // side.
                        on = f != 3 && r <= 0.6 && (r <= 0.45 || Math.Abs(v) < 0.08);
                        if (f == 2) c = 0xFFC8C8;
                        if (f >= 4) c = 0x505050;
                        break;
                    default: on = true; break;
                }
                // Off pixels are 0, which is transparent black; on pixels get alpha 0xFF over the
                // 24-bit colour.
                pixels[y * width + x] = on ? 0xFF000000u | (uint)c : 0;
            }
        Xnb(name, new[] { TextureReader }, w => TextureBody(w, width, height, pixels));
    }

    /// <summary>
    /// Reads the hex digit after the character; an entry whose second character is 'c' is 12
    /// columns wide.
    /// </summary>
    static int GlyphWidth(string glyph) => Convert.ToInt32(glyph.Substring(1, 1), 16);

    static bool GlyphBit(string glyph, int x, int y)
    {
        // Row y is the four hex digits at offset 2 + 4y, so row 0 is characters 2 to 5.
        int row = Convert.ToInt32(glyph.Substring(2 + y * 4, 4), 16);
        // Column 0 reads bit 13 and column 13 reads bit 0; bits 14 and 15 are never read.
        return ((row >> (13 - x)) & 1) != 0;
    }

    // Draws a glyph's set bits as white block x block squares with its top-left at (left, top).
    static void DrawGlyph(uint[] pixels, int width, string glyph, int left, int top, int block)
    {
        // There are no bounds checks: the scaled glyph must fit inside the image, or writes spill
        // into the next row or throw IndexOutOfRangeException.
        for (int gy = 0; gy < 14; gy++)
            for (int gx = 0; gx < GlyphWidth(glyph); gx++)
                if (GlyphBit(glyph, gx, gy))
                    for (int by = 0; by < block; by++)
                        for (int bx = 0; bx < block; bx++)
                            pixels[(top + gy * block + by) * width + left + gx * block + bx] = 0xFFFFFFFF;
    }

    void Logo(string name, int width, int height, string text)
    {
        uint[] pixels = new uint[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                double u = (x + 0.5) / width * 2 - 1, v = (y + 0.5) / height * 2 - 1;
                // An opaque orange ellipse that fills the image rectangle; pixels outside it stay
                // transparent.
                if (u * u + v * v <= 1) pixels[y * width + x] = 0xFFE6781E;
            }
        Dictionary<char, string> table = new Dictionary<char, string>();
        foreach (string glyph in Glyphs) table[glyph[0]] = glyph;
        const int block = 12;
        int left = width;
        // Each glyph advances by its width plus two blocks, and that sum, trailing gap included,
        // is what gets centred.
        foreach (char c in text) left -= (GlyphWidth(table[c]) + 2) * block;
        left /= 2;
        foreach (char c in text)
        {
            // Vertically centred: with height 373 and block 12, the 168-pixel-tall text starts at
            // (373 - 168) / 2 = 102.
            DrawGlyph(pixels, width, table[c], left, (height - 14 * block) / 2, block);
            // Must match the advance used in the width sum above, or the centring drifts.
            left += (GlyphWidth(table[c]) + 2) * block;
        }
        Xnb(name, new[] { TextureReader }, w => TextureBody(w, width, height, pixels));
    }

    // White glyphs on a 16-per-row sheet of 14x16-bit cells, each bit a block x block square.
    void Font(string name, int block, string only)
    {
        List<string> glyphs = new List<string>();
        foreach (string glyph in Glyphs)
            if (only == null || only.IndexOf(glyph[0]) >= 0)
                glyphs.Add(glyph);
        // A cell is 14 blocks wide and 16 high, which leaves a one-block margin above and below
        // the 14 glyph rows; with block 4 a cell is 56x64.
        int cellW = 14 * block, cellH = 16 * block;
        // There are always 16 cells per row, and the row count rounds up. All 74 glyphs at block 4
        // give 5 rows, a 896x320 sheet; the 11 digit glyphs at block 5 give 1120x80.
        int width = 16 * cellW, height = (glyphs.Count + 15) / 16 * cellH;
        uint[] pixels = new uint[width * height];
        for (int i = 0; i < glyphs.Count; i++)
            DrawGlyph(pixels, width, glyphs[i], i % 16 * cellW, i / 16 * cellH + block, block);
        // Reader 1 reads the font as the primary object, and reader 2 reads its nested texture.
        Xnb(name, new[] { "MonoGame.Extended.BitmapFonts.BitmapFontReader, MonoGame.Extended", TextureReader }, w =>
        {
            // The font body begins with a nested object, and index 2 selects TextureReader.
            Write7(w, 2);
            TextureBody(w, width, height, pixels);
            w.Write(cellH);
            // One extra record for the space, which has no entry in the table.
            w.Write(glyphs.Count + 1);
            // space: no picture, only an advance
            w.Write((int)' ');
            // The space has an empty source rectangle and an advance of 5 blocks; DrawString skips
            // drawing empty sources but still advances.
            w.Write(0); w.Write(0); w.Write(0); w.Write(0);
            w.Write(0); w.Write(0); w.Write(5 * block);
            for (int i = 0; i < glyphs.Count; i++)
            {
                w.Write((int)glyphs[i][0]);
                // The source rectangle sits at the cell origin, spans the glyph width and the full
                // cell height, and the advance of width plus two blocks matches Logo's spacing.
                w.Write(i % 16 * cellW); w.Write(i / 16 * cellH); w.Write(GlyphWidth(glyphs[i]) * block); w.Write(cellH);
                w.Write(0); w.Write(0); w.Write((GlyphWidth(glyphs[i]) + 2) * block);
            }
        });
    }

    // 100 ms of 16-bit mono PCM silence.
    void Sound(string name)
    {
        // Body layout: format size, WAVEFORMATEX, data length and bytes, loop start and length in
        // samples, then duration in milliseconds.
        Xnb(name, new[] { "Microsoft.Xna.Framework.Content.SoundEffectReader" }, w =>
        {
            w.Write(18);
            // PCM, 1 channel, 22050 Hz, 44100 bytes per second (22050 × 2), 2-byte blocks, 16
            // bits, no extra format bytes.
            w.Write((short)1); w.Write((short)1); w.Write(22050); w.Write(44100); w.Write((short)2); w.Write((short)16); w.Write((short)0);
            // 4410 bytes at 2 bytes per sample is 2205 samples, which is 0.1 s at 22050 Hz,
            // matching the 100 ms below.
            w.Write(4410);
            w.Write(new byte[4410]);
            w.Write(0);
            // The loop spans the whole clip, from sample 0 for 2205 samples.
            w.Write(2205);
            w.Write(100);
        });
    }

    // The song file name is relative to the .xnb; the duration is a nested Int32 object (reader 2).
    void Song(string name)
    {
        // Reader order matters: SongReader is index 1 for the song, and Int32Reader is index 2 for
        // the nested duration.
        Xnb(name, new[] { "Microsoft.Xna.Framework.Content.SongReader", "Microsoft.Xna.Framework.Content.Int32Reader" }, w =>
        {
            // Both mus songs refer to this one file beside them.
            w.Write("silence.ogg");
            Write7(w, 2);
            w.Write(100);
        });
    }

    /// <summary>
    /// Builds the whole MGFX blob in memory, then stores it in the .xnb as a length-prefixed byte
    /// array.
    /// </summary>
    void Effect(string name, string glsl)
    {
        MemoryStream blob = new MemoryStream();
        BinaryWriter w = new BinaryWriter(blob);
        w.Write(Encoding.ASCII.GetBytes("MGFX"));
        w.Write((byte)10);                      // MGFX version
        w.Write((byte)0);                       // OpenGL profile
        w.Write(0x534D4B31);                    // effect key, one per distinct effect
        w.Write(0);                             // constant buffers
        w.Write(1);                             // shaders
        w.Write(false);                         // pixel shader
        // ASCII encoding turns any non-ASCII character in the shader text into '?'.
        byte[] code = Encoding.ASCII.GetBytes(glsl);
        w.Write(code.Length);
        w.Write(code);
        w.Write((byte)2);                       // samplers: type 2D, texture slot, sampler slot, state, GLSL name, parameter
        // Sampler 0, ps_s0, has no state of its own and binds to parameter 0, TextureSampler.
        w.Write((byte)0); w.Write((byte)0); w.Write((byte)0); w.Write(false); w.Write("ps_s0"); w.Write((byte)0);
        // Sampler 1 uses texture and sampler slot 1 and carries the explicit state that follows.
        w.Write((byte)0); w.Write((byte)1); w.Write((byte)1); w.Write(true);
        w.Write((byte)1); w.Write((byte)1); w.Write((byte)1); // clamp U, V, W
        w.Write(0);                             // border colour
        w.Write((byte)0);                       // linear filter
        w.Write(0); w.Write(0); w.Write(0f);    // max anisotropy, max mip level, mip LOD bias
        // GLSL name of sampler 1 and its parameter index, 1, which is MaskSampler.
        w.Write("ps_s1"); w.Write((byte)1);
        w.Write((byte)0);                       // constant buffer indices
        w.Write((byte)0);                       // vertex attributes
        w.Write(2);                             // parameters: class Object, type Texture2D
        // This order gives the parameter indices 0 and 1 that the samplers refer to.
        foreach (string parameter in new[] { "TextureSampler", "MaskSampler" })
        {
            // The name is followed by an empty semantic, and the remaining size and count fields
            // are zero.
            w.Write((byte)3); w.Write((byte)7); w.Write(parameter); w.Write("");
            w.Write(0); w.Write((byte)0); w.Write((byte)0); w.Write(0); w.Write(0);
        }
        w.Write(1);                             // techniques
        w.Write("SpriteMask"); w.Write(0);
        w.Write(1);                             // passes
        w.Write("P0"); w.Write(0);
        w.Write(-1); w.Write(0);                // no vertex shader, pixel shader 0
        // The pass has no blend, depth-stencil or rasterizer state objects.
        w.Write(false); w.Write(false); w.Write(false);
        // The blob ends with the same four magic bytes it began with.
        w.Write(Encoding.ASCII.GetBytes("MGFX"));
        w.Flush();
        byte[] bytes = blob.ToArray();
        // The effect body is a 4-byte length followed by the blob.
        Xnb(name, new[] { "Microsoft.Xna.Framework.Content.EffectReader, MonoGame.Framework" }, x => { x.Write(bytes.Length); x.Write(bytes); });
    }
}
