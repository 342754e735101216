/*
 * Renders two images per car from text lines: CreatePaintjob fills the vinyl render target with an
 * ambient color and draws each layer line over it, and CreateDecals lays decal slots onto a
 * smaller target. Both save their target to disk and report whether anything was skipped. Layer
 * placement comes from Vinylnfo records supplied by VinylContainer, which must be initialized
 * before either method runs. The two render targets and their scale factors are shared static
 * state that only SetQuality replaces, so ApplyRequestedQuality must run between renders and never
 * during one. A crew logo layer can make CreatePaintjob return RetryLater while the logo file is
 * still missing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;

namespace MibeLix
{
    /// <summary>
    /// Renders the paintjob (PNT) and decal overlays (DCL) for the current vehicle into render targets of the current quality, using the vinyl data of VinylContainer and ImageAttributes color matrices.
    /// The render targets are recreated with the requested quality by RequestQuality/ApplyRequestedQuality.
    /// </summary>
    static class Vinilizer
    {
        // base layout size of the vinyl coordinates
        const int RT_X = 768;
        const int RT_Y = 592;

        /// <summary>
        /// ParseColor reads this as hue, saturation and value on the 0..9 scales of
        /// fRGB.FromStringHSV, followed by opacity in percent. It is used for a single-color layer
        /// without a color and for each missing color of a multi-color layer.
        /// </summary>
        const string DefaultLayerColor = "180,0,9,100"; // white, fully opaque

        /// <summary>
        /// Quality whose sizes the render targets currently have; only SetQuality changes it.
        /// </summary>
        static VinilizerQuality _Quality = VinilizerQuality.HIGH;
        public static VinilizerQuality Quality
        {
            get { return _Quality; }
        }

        /// <summary>requested quality, applied by ApplyRequestedQuality</summary>
        static volatile VinilizerQuality _RequestedQuality = VinilizerQuality.HIGH; // HIGH == current quality

        /// <summary>
        /// Only records the wish and leaves the targets alone until ApplyRequestedQuality, so
        /// another thread may call it while a render is running. The field is volatile so that this
        /// write is seen by the thread that applies it.
        /// </summary>
        public static void RequestQuality(VinilizerQuality quality)
        {
            _RequestedQuality = quality;
        }

        /// <summary>
        /// Must run while neither CreateDecals nor CreatePaintjob is drawing, because SetQuality
        /// disposes the bitmaps they draw into. Returns early when the request equals the current
        /// quality, so repeated calls don't recreate the targets.
        /// </summary>
        public static void ApplyRequestedQuality()
        {
            VinilizerQuality requested = _RequestedQuality;
            if (requested == _Quality)
                return;
            SetQuality(requested);
        }

        // render targets and scales of the current quality (HIGH by default), see SetQuality
        static float RT_SCALEX = 1024f / RT_X;
        /// <summary>
        /// HIGH maps the 768x592 layout onto a square 1024x1024 target, so the scales differ:
        /// 1024/768 ≈ 1.333 horizontally and 1024/592 ≈ 1.730 vertically.
        /// </summary>
        static float RT_SCALEY = 1024f / RT_Y;
        /// <summary>
        /// Decal slot coordinates are laid out for a 512x512 target; 0.5 halves them for the
        /// 256x256 MEDIUM target.
        /// </summary>
        static float DRT_SCALE = 1f; // decal render target scale

        static Bitmap VinilizerRT = new Bitmap(1024, 1024); // see SetQuality for the VERY_HIGH/MEDIUM sizes
        static Bitmap DecalizerRT = new Bitmap(512, 512, PixelFormat.Format32bppArgb); // see SetQuality for the VERY_HIGH/MEDIUM sizes

        /// <summary>
        /// Recomputes the scales together with the bitmaps so that positions in DrawLayer and
        /// DrawDecal keep matching the target size. Only MEDIUM shrinks the decal target; VERY_HIGH
        /// keeps it at 512.
        /// </summary>
        static void SetQuality(VinilizerQuality quality)
        {
            Log.Info("Vinyl quality set to " + quality);
            _Quality = quality;
            VinilizerRT.Dispose();
            DecalizerRT.Dispose();
            switch (quality)
            {
                case VinilizerQuality.VERY_HIGH:
                    RT_SCALEX = 2048f / RT_X;
                    RT_SCALEY = 2048f / RT_Y;
                    DRT_SCALE = 1f;
                    VinilizerRT = new Bitmap(2048, 2048);
                    DecalizerRT = new Bitmap(512, 512, PixelFormat.Format32bppArgb);
                    break;
                case VinilizerQuality.MEDIUM:
                    // MEDIUM scales are 512/768 ≈ 0.667 and 512/592 ≈ 0.865.
                    RT_SCALEX = 512f / RT_X;
                    RT_SCALEY = 512f / RT_Y;
                    DRT_SCALE = 0.5f;
                    VinilizerRT = new Bitmap(512, 512);
                    DecalizerRT = new Bitmap(256, 256, PixelFormat.Format32bppArgb);
                    break;
                default: // HIGH
                    RT_SCALEX = 1024f / RT_X;
                    RT_SCALEY = 1024f / RT_Y;
                    DRT_SCALE = 1f;
                    VinilizerRT = new Bitmap(1024, 1024);
                    DecalizerRT = new Bitmap(512, 512, PixelFormat.Format32bppArgb);
                    break;
            }
        }

        /// <summary>
        /// Draws the decal slots into the decal render target and saves it as PNG.
        /// </summary>
        public static RenderResult CreateDecals(string[] lines, string outputPng)
        {
            bool complete = true;
            // lines[1] holds space-separated slot entries, and an entry's position is its slot
            // index. "0" marks an empty slot; any other entry is a decal name, optionally followed
            // by ";h,s,v" to tint it. Empty entries are removed, so a double space doesn't shift
            // the slots.
            string[] Slots = lines[1].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            using (Graphics g = Graphics.FromImage(DecalizerRT))
            {
                g.Clear(Color.Transparent); // nothing of the previous car may survive
                for (int i = 0; i < Slots.Length; i++)
                {
                    string DecalName = Slots[i];
                    if (DecalName == "0")
                        continue;
                    fRGB DecalColor = null;
                    // Example: "abc;120,9,9" tints decal abc with hue 120 at full saturation and
                    // value, which FromStringHSV turns into pure green.
                    int ColorPos = DecalName.IndexOf(';');
                    if (ColorPos >= 0)
                    {
                        string[] cp = DecalName.Substring(ColorPos + 1).Split(new char[] { ',' });
                        DecalName = DecalName.Substring(0, ColorPos);
                        // A malformed color is only logged; DecalColor stays null, so the decal is
                        // still drawn, untinted.
                        try { DecalColor = fRGB.FromStringHSV(cp[0], cp[1], cp[2]); }
                        catch (Exception) { Log.Warn("Bad decal color in slot " + (i + 1) + ": " + Slots[i]); }
                    }
                    // A missing decal makes the result Partial, but the remaining slots are still
                    // drawn.
                    Image Decal = VinylContainer.GetDecal(DecalName);
                    if (Decal == null)
                    {
                        complete = false;
                        continue;
                    }
                    using (ImageAttributes attr = new ImageAttributes())
                    {
                        // TileFlipXY mirrors the source at its border instead of sampling the
                        // transparent outside, so edge pixels don't fade when the image is scaled.
                        attr.SetWrapMode(WrapMode.TileFlipXY);
                        // The matrix scales only the color channels and keeps alpha as it is, so
                        // the decal's shape and transparency stay unchanged.
                        if (DecalColor != null)
                            attr.SetColorMatrix(new ColorMatrix(new float[][]
                            {
                                new float[]{ DecalColor.R, 0f, 0f, 0f, 0f },
                                new float[]{ 0f, DecalColor.G, 0f, 0f, 0f },
                                new float[]{ 0f, 0f, DecalColor.B, 0f, 0f },
                                new float[]{ 0f, 0f, 0f, 1f, 0f },
                                new float[]{ 0f, 0f, 0f, 0f, 1f },
                            }));
                        float x = 0, y = 0;
                        // Slots 12 and 13 each fill a full row: y is 384 for slot 12 and 448 for
                        // slot 13 (i % 2 gives 0 and 1), and the decal is drawn at both x 0 and x
                        // 256.
                        if (i == 12 || i == 13)
                        {
                            y = 384f + i % 2 * 64;
                            DrawDecal(g, Decal, attr, x * DRT_SCALE, y * DRT_SCALE);
                            DrawDecal(g, Decal, attr, (x + 256f) * DRT_SCALE, y * DRT_SCALE);
                            continue;
                        }
                        // The other slots fill a grid of 256x64 cells. Slots 0..3 and 4..7 are the
                        // left and right columns of the top four rows; 8..9 and 10..11 are the two
                        // rows below, at y 256 and 320. Example: slot 6 gives x 256, y 128.
                        if (i <= 3)
                            y = i * 64;
                        else if (i <= 7)
                        {
                            y = (i - 4) * 64;
                            x = 256f;
                        }
                        else if (i <= 9)
                            y = (i - 8) * 64 + 256;
                        else if (i <= 11)
                        {
                            y = (i - 10) * 64 + 256;
                            x = 256f;
                        }
                        DrawDecal(g, Decal, attr, x * DRT_SCALE, y * DRT_SCALE);
                    }
                }
            }
            // The target keeps this image until the next call, which clears it first.
            DecalizerRT.Save(outputPng, ImageFormat.Png);
            return complete ? RenderResult.Complete : RenderResult.Partial;
        }

        /// <summary>
        /// Stretches the whole source image into one 256x64 cell scaled by DRT_SCALE. The three
        /// points are the cell's top-left, top-right and bottom-left corners, so no rotation or
        /// shear is applied. At MEDIUM a cell is 128x32.
        /// </summary>
        static void DrawDecal(Graphics g, Image image, ImageAttributes attr, float x, float y)
        {
            float w = 256f * DRT_SCALE, h = 64f * DRT_SCALE;
            g.DrawImage(image,
                new PointF[] { new PointF(x, y), new PointF(x + w, y), new PointF(x, y + h) },
                new RectangleF(0f, 0f, image.Width, image.Height), GraphicsUnit.Pixel, attr);
        }

        /// <summary>
        /// Draws the paintjob layers over the ambient color and saves the result as BMP.
        /// A missing crew logo delays the render for a while, then it is drawn without the logo; layers that can't be drawn are skipped with a warning.
        /// </summary>
        public static RenderResult CreatePaintjob(string[] lines, string outputBmp)
        {
            // lines[1] holds the crew name, lines[2] the ambient color as "h s v", and every line
            // from lines[3] on one layer; lines[0] is not read here.
            string Crew = lines[1].Trim();
            string[] amb = lines[2].Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            fRGB Ambient = fRGB.FromStringHSV(amb[0], amb[1], amb[2]);

            // "false", "nil" or an empty name mean the car has no crew, and DrawLayer then skips
            // crew logo layers.
            bool hasCrew = !(Crew == "false" || Crew == "nil" || Crew.Length == 0);
            // The wait applies only when some layer uses the logo and the crew name is usable as a
            // file name; otherwise rendering starts at once.
            if (hasCrew && NeedsCrewLogo(lines) && Utility.IsSafeFileName(Crew))
            {
                string logo = BPath.GetFENLEFEN("ngui-cache\\cl\\") + Crew;
                if (!File.Exists(logo))
                {
                    // wait for the crew logo download, give up (render without the logo) after a while.
                    DateTime waitingSince;
                    // The first miss records the time for that crew name, and later calls measure
                    // against it. The paintjob is retried for up to CrewLogoWait (20 s) and then
                    // drawn without the logo. The entry is removed only once the file exists, so
                    // until then every later render of that crew draws at once.
                    if (!crewLogoMissingSince.TryGetValue(Crew, out waitingSince))
                        crewLogoMissingSince[Crew] = waitingSince = DateTime.UtcNow;
                    if (DateTime.UtcNow - waitingSince < CrewLogoWait)
                        return RenderResult.RetryLater;
                    Log.Warn("Crew logo for \"" + Crew + "\" still not downloaded, drawing paintjob without it.");
                }
                else
                    crewLogoMissingSince.Remove(Crew);
            }

            bool complete = true;
            using (Graphics g = Graphics.FromImage(VinilizerRT))
            {
                // 2048 covers the largest (VERY_HIGH) target, so the fill overwrites the whole
                // bitmap at any quality and leaves nothing of the previous car.
                using (SolidBrush ambient = new SolidBrush(Ambient.ToColor()))
                    g.FillRectangle(ambient, 0, 0, 2048, 2048); // starting with ambient color
                // Layers are drawn in line order, each over the ones before it.
                for (int i = 3; i < lines.Length; i++)
                {
                    string layerLine = lines[i];
                    if (layerLine.Trim().Length == 0)
                        continue;
                    try
                    {
                        if (!DrawLayer(g, layerLine, Crew, hasCrew))
                            complete = false;
                    }
                    catch (Exception ex)
                    {
                        complete = false; // skip the broken layer, keep rendering the rest
                        // A throw inside DrawCopy can leave its translation and rotation on the
                        // Graphics; resetting keeps the next layer from inheriting them.
                        g.ResetTransform();
                        Log.Warn("Skipping vinyl layer \"" + layerLine + "\": " + ex.Message);
                    }
                }
            }
            // The image is saved even when the result is Partial.
            VinilizerRT.Save(outputBmp, ImageFormat.Bmp);
            return complete ? RenderResult.Complete : RenderResult.Partial;
        }

        /// <summary>
        /// Any layer line starting with CREWLOGO counts, including names such as CREWLOGOHOOD.
        /// </summary>
        static bool NeedsCrewLogo(string[] lines)
        {
            for (int i = 3; i < lines.Length; i++)
                if (lines[i].StartsWith("CREWLOGO"))
                    return true;
            return false;
        }

        /// <summary>
        /// Draws a single paintjob layer.
        /// Returns false when the vinyl or the crew logo could not be used.
        /// </summary>
        static bool DrawLayer(Graphics g, string layerLine, string crew, bool hasCrew)
        {
            // A layer line reads "name;x y scaleX scaleY rotation [sides];colors", where each
            // color is "h,s,v[,opacity]" and colors are separated by spaces. A line without a ';'
            // throws here, and CreatePaintjob then skips that layer.
            string[] colon = layerLine.Split(new char[] { ';' });
            string layerName = colon[0];

            // transform: x, y, scale x, scale y, rotation, optional sides
            string[] tr = colon[1].Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // layer colors
            string[] col = (colon.Length > 2 ? colon[2] : "").Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // A crew logo layer on a car without a crew counts as drawn, so it doesn't make the
            // result Partial.
            if (layerName.StartsWith("CREWLOGO") && !hasCrew)
                return true;

            // Slider values 0..300 map to -1..1 with 150 as neutral: 150 gives 0, 300 gives 1 and
            // 0 gives -1. Rotation maps 0..360 the same way around 180.
            float px = Utility.ParseFloat(tr[0]) / 150f - 1f;
            float py = Utility.ParseFloat(tr[1]) / 150f - 1f;
            float scaleX = Utility.ParseFloat(tr[2]) / 150f - 1f;
            float scaleY = Utility.ParseFloat(tr[3]) / 150f - 1f;
            float rot = Utility.ParseFloat(tr[4]) / 180f - 1f;
            int firstSide, secondSide;
            ParseSides(tr.Length > 5 ? tr[5] : null, out firstSide, out secondSide);

            Vinylnfo layer;
            if (layerName.StartsWith("CREWLOGO"))
            {
                // Any state other than Ok makes the result Partial. This includes a logo still
                // missing after CreatePaintjob's wait has run out.
                if (VinylContainer.GetCrewVinyl(layerName, crew, out layer) != VinylContainer.CrewLogoState.Ok)
                    return false; // logo missing or unusable
            }
            else
            {
                layer = VinylContainer.GetVinyl(layerName);
                if (layer == null)
                {
                    Log.Warn("Vinyl \"" + layerName + "\" not found in vinyls.pack, skipping it.");
                    return false;
                }
            }

            // Base position and size come from the vinyl record in the 768x592 layout and are
            // scaled to the current target. w and h stay in source pixels and later select the
            // whole image as the source rectangle.
            float x = layer.posx * RT_SCALEX;
            float y = layer.posy * RT_SCALEY;
            float w = layer.sizew;
            float h = layer.sizeh;
            float ow = w * layer.dscalex * RT_SCALEX;
            float oh = h * layer.dscaley * RT_SCALEY;

            // transx and transy are the movement at full slider deflection. Example: at HIGH,
            // transx 100 with px 0.5 moves x by 100 * 1.333 * 0.5 ≈ 66.7 pixels to the right.
            x += layer.transx * RT_SCALEX * px;
            y += layer.transy * RT_SCALEY * py;

            // shrinking never goes below zero size
            float scx = layer.scalex;
            float scy = layer.scaley;
            // Capping at 100 percent stops a shrink from going past zero size. With scalex 200 and
            // scaleX -1, the change would be -2 * ow, a negative width; capped, it is -ow, giving
            // width 0.
            if (scaleX < 0f)
                scx = Math.Min(scx, 100f);
            if (scaleY < 0f)
                scy = Math.Min(scy, 100f);

            float scalew = ow * (scx / 100f) * scaleX;
            float scaleh = oh * (scy / 100f) * scaleY;

            ow += scalew;
            oh += scaleh;

            // Half of the size change is taken off the left and top, so the layer grows or shrinks
            // around its center.
            x -= scalew / 2f;
            y -= scaleh / 2f;

            // rotate is the angle range at full deflection, added to the default rotation defrot.
            // Example: rotate 180, slider 270 (rot 0.5) and defrot 90 give 180 degrees.
            float angle = layer.defrot + layer.rotate * rot;

            Image source = layer.layers[0];
            Bitmap tinted = null;
            fRGB color = fRGB.White;
            float opacity = 1f;
            // Multi-color vinyls are colored pixel by pixel into a new bitmap and then drawn with
            // the identity tint (white, opacity 1). Single-color vinyls keep the pack image and
            // are tinted by the matrix with their first color, or with DefaultLayerColor when the
            // line has none. coloring 1 mixes two colors and coloring 2 mixes three.
            if (layer.IsMultiColor)
                source = tinted = ColorizeMultiColor((Bitmap)source, col, layer.coloring + 1);
            else
                ParseColor(col.Length != 0 ? col[0] : DefaultLayerColor, out color, out opacity);
            // The tinted copy belongs to this call only; the finally block disposes it on every
            // path, including the early return of the unmirrored case.
            try
            {
                using (ImageAttributes attr = new ImageAttributes())
                {
                    attr.SetColorMatrix(new ColorMatrix(new float[][] // layer tint and opacity
                    {
                        new float[]{ color.R,   0f,      0f,      0f,      0f },
                        new float[]{ 0f,        color.G, 0f,      0f,      0f },
                        new float[]{ 0f,        0f,      color.B, 0f,      0f },
                        new float[]{ 0f,        0f,      0f,      opacity, 0f },
                        new float[]{ 0f,        0f,      0f,      0f,      1f },
                    }));
                    attr.SetWrapMode(WrapMode.TileFlipXY);

                    // Mirroring 0 draws one copy; 1 and 2 draw up to two copies whose orientation
                    // comes from the sides digits. Any other value draws nothing and still counts
                    // as drawn.
                    if (layer.mirroring == 0)
                    {
                        DrawCopy(g, source, attr, x, y, ow, oh, w, h, angle, false);
                        return true;
                    }
                    if (layer.mirroring == 1 || layer.mirroring == 2)
                    {
                        // mirrored copy across the horizontal middle of the render target
                        float symY = y + RT_Y * RT_SCALEY / 2f;
                        float mirroredY = symY - RT_Y * RT_SCALEY / 2f;
                        mirroredY = RT_Y * RT_SCALEY / 2f - mirroredY - oh;

                        // firstSide 0 draws no first copy; 2 flips it vertically and turns it by
                        // 180 minus the angle.
                        if (firstSide == 1)
                            DrawCopy(g, source, attr, x, symY, ow, oh, w, h, angle, false);
                        else if (firstSide == 2)
                            DrawCopy(g, source, attr, x, symY, ow, oh, w, h, 180f - angle, true);

                        // The two mirroring modes differ only in how the second copy is flipped
                        // and turned.
                        if (layer.mirroring == 1)
                        {
                            if (secondSide == 1)
                                DrawCopy(g, source, attr, x, mirroredY, ow, oh, w, h, -angle, true);
                            else if (secondSide == 2)
                                DrawCopy(g, source, attr, x, mirroredY, ow, oh, w, h, angle + 180f, false);
                        }
                        else
                        {
                            if (secondSide == 1)
                                DrawCopy(g, source, attr, x, mirroredY, ow, oh, w, h, 180f - angle, false);
                            else if (secondSide == 2)
                                DrawCopy(g, source, attr, x, mirroredY, ow, oh, w, h, angle, true);
                        }
                    }
                }
            }
            finally
            {
                if (tinted != null)
                    tinted.Dispose();
            }
            return true;
        }

        /// <summary>Rotates around the middle of the copy, mirrored copies invert their vertical direction.</summary>
        static void DrawCopy(Graphics g, Image source, ImageAttributes imageAttr, float x, float y, float ow, float oh, float w, float h, float angle, bool mirrored)
        {
            // ow and oh are the scaled size, w and h the image size, as DrawLayer names them.
            // Moving the origin to the copy's center lets RotateTransform turn the copy in place,
            // with the destination centered on the origin.
            g.TranslateTransform(x + ow / 2f, y + oh / 2f);
            g.RotateTransform(angle);
            // Flipping the vertical axis draws the image upside down into the same area; a
            // negative destination height would do the same in GDI+, but libgdiplus draws nothing.
            if (mirrored)
                g.ScaleTransform(1f, -1f);
            Rectangle dest = new Rectangle((int)(-ow / 2f), (int)(-oh / 2f), (int)ow, (int)oh);
            // The source rectangle is the whole image, w x h in its own pixels, and imageAttr
            // applies tint and opacity.
            g.DrawImage(source, dest, 0, 0, w, h, GraphicsUnit.Pixel, imageAttr);
            // Resetting leaves the Graphics untransformed for the next copy or layer.
            g.ResetTransform();
        }

        static void ParseSides(string spec, out int first, out int second)
        {
            // A missing or invalid spec keeps the defaults 1 and 1, so both copies are drawn as
            // the mirroring mode orients them.
            first = 1;
            second = 1;
            double value;
            if (spec == null || !double.TryParse(spec.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return;
            // two digits: first and second side, each 0..2, not both 0
            if (value < 0 || value > 22 || value != Math.Floor(value))
                return;
            int n = (int)value;
            int s1 = n / 10, s2 = n % 10;
            if (s1 > 2 || s2 > 2 || (s1 == 0 && s2 == 0))
                return;
            first = s1;
            second = s2;
        }

        static void ParseColor(string spec, out fRGB color, out float alpha)
        {
            // Example: "0,9,9,50" gives pure red (hue 0, full saturation and value) at alpha 0.5.
            // Without a fourth part alpha is 1, and fewer than three parts throws.
            string[] p = spec.Split(new char[] { ',' });
            color = fRGB.FromStringHSV(p[0], p[1], p[2]);
            alpha = p.Length > 3 ? Utility.ParseFloat(p[3]) / 100f : 1f;
        }

        /// <summary>
        /// Mixes up to three layer colors by the red, green and (with three colors) blue channel of the source mask.
        /// The resulting alpha is the mixed opacity times the source alpha.
        /// </summary>
        static unsafe Bitmap ColorizeMultiColor(Bitmap source, string[] vcolors, int count)
        {
            // The mask's red, green and blue bytes (0..255) weigh colors 0, 1 and 2. Dividing the
            // 0..1 colors and alphas by 255 here makes each weighted sum land in 0..1 for ToByte.
            // Entries at or beyond count stay 0.
            float[] ar = new float[3], ag = new float[3], ab = new float[3], alpha = new float[3];
            for (int i = 0; i < count; i++)
            {
                fRGB c;
                // A missing color falls back to DefaultLayerColor.
                ParseColor(i < vcolors.Length ? vcolors[i] : DefaultLayerColor, out c, out alpha[i]);
                ar[i] = c.R / 255f; ag[i] = c.G / 255f; ab[i] = c.B / 255f; alpha[i] = alpha[i] / 255f;
            }

            int sw = source.Width, sh = source.Height;
            Rectangle bounds = new Rectangle(0, 0, sw, sh);
            Bitmap dest = new Bitmap(sw, sh, PixelFormat.Format32bppArgb);
            // Locking both bitmaps as 32bpp ARGB gives the BGRA byte order used below, whatever
            // format the pack image had.
            BitmapData sourceData = source.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            BitmapData destData = dest.LockBits(bounds, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < sh; y++)
                {
                    byte* src = (byte*)sourceData.Scan0 + y * sourceData.Stride; // 32bpp BGRA
                    byte* dst = (byte*)destData.Scan0 + y * destData.Stride;
                    for (int x = 0; x < sw; x++)
                    {
                        // With only two colors the blue channel is ignored. Example: a pure red
                        // mask pixel (255,0,0) gives exactly color 0, at its opacity times the
                        // mask alpha. A pixel with red and green at 128 gives half of color 0 plus
                        // half of color 1.
                        float R = src[2], G = src[1], B = count > 2 ? src[0] : 0f;
                        dst[2] = ToByte(ar[0] * R + ar[1] * G + ar[2] * B); // BGRA
                        dst[1] = ToByte(ag[0] * R + ag[1] * G + ag[2] * B);
                        dst[0] = ToByte(ab[0] * R + ab[1] * G + ab[2] * B);
                        dst[3] = ToByte((alpha[0] * R + alpha[1] * G + alpha[2] * B) * (src[3] / 255f));
                        src += 4; dst += 4;
                    }
                }
            }
            finally
            {
                // Unlocking in finally releases both bitmaps even when a pixel write throws; the
                // caller owns and disposes the returned bitmap.
                source.UnlockBits(sourceData);
                dest.UnlockBits(destData);
            }
            return dest;
        }

        /// <summary>
        /// Clamps to 0..1 and rounds to the nearest byte: 0.5 gives 128 and 0.999 gives 255.
        /// </summary>
        static byte ToByte(float f)
        {
            if (f >= 1f)
                return 255;
            if (f <= 0f)
                return 0;
            return (byte)(f * 255f + 0.5f);
        }

        /// <summary>how long a paintjob waits for a missing crew logo before it is drawn without it</summary>
        static readonly TimeSpan CrewLogoWait = TimeSpan.FromSeconds(20);
        static readonly Dictionary<string, DateTime> crewLogoMissingSince = new Dictionary<string, DateTime>();
    }

    /// <summary>
    /// Placement parameters and images of one vinyl.
    /// </summary>
    class Vinylnfo
    {
        /// <summary>
        /// posx, posy, transx and transy are in the 768x592 layout units Vinilizer scales from;
        /// scalex and scaley are percents, and rotate is degrees at full slider deflection.
        /// </summary>
        public string name;
        public int posx, posy;
        public float dscalex, dscaley; // pixel size factor
        public int coloring; // 1 and 2: multi-color
        public int mirroring; // 0: none, 1 or 2: mirrored copies
        public int transx, transy, scalex, scaley, rotate, defrot;
        public int sizew, sizeh;

        /// <summary>
        /// sizew and sizeh are zero until Load reads them from the first image.
        /// </summary>
        bool loaded;
        public Image[] layers; // only layer1 is loaded
        public DateTime sourceStamp; // crew logo cache files only (file write time used as revision)

        public bool IsMultiColor
        {
            get { return coloring == 1 || coloring == 2; }
        }

        /// <summary>
        /// Regular vinyls read their .layer1 image from vinyls.pack on first use; crew logo vinyls
        /// must already have layers set. If the pack image can't be decoded, Load throws and leaves
        /// the vinyl unloaded, so the next call tries again.
        /// </summary>
        public void Load()
        {
            if (loaded)
                return;
            if (!name.StartsWith("CREWLOGO")) // crew logos were loaded onto the vinyl by VinylContainer.GetCrewVinyl
                layers = new Image[] { VinylContainer.GetImageFromPack(name + ".layer1") };
            sizew = layers[0].Width;
            sizeh = layers[0].Height;
            loaded = true;
        }

        /// <summary>
        /// Disposes and drops the images so that the next Load reads them again;
        /// VinylContainer.DeInitialize calls this for every vinyl.
        /// </summary>
        public void Unload()
        {
            if (layers != null)
            {
                for (int i = 0; i < layers.Length; i++)
                {
                    if (layers[i] != null)
                    {
                        layers[i].Dispose();
                        layers[i] = null;
                    }
                }
                layers = null;
            }
            loaded = false;
        }
    }
}
