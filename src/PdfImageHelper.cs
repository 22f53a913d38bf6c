/*
 * Renders text in a font supplied as raw bytes into a transparent PNG and returns it as an
 * iTextSharp image for placing in a PDF. GenerateTextIntoImage loads the typeface and builds a
 * HarfBuzz shaper from it, and splits the text into lines. It measures each line to find the
 * widest, sizes a Skia surface from that width plus padding, and draws each non-empty line through
 * DrawShapedText. It renders at twice the requested size and shrinks the PDF display size back by
 * the same factor, giving a denser raster at the same layout size. GenerateTextIntoImage1 lays out
 * the same way without the scaling step, and GenerateTextIntoImageold draws the whole string as
 * one run without shaping.
 */
using iTextSharp.text;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using SkiaSharp;
using SkiaSharp.HarfBuzz;


public static class PdfImageHelper
{
        public static iTextSharp.text.Image GenerateTextIntoImage(string text, byte[] fontData, int fontSize = 10, int padding = 10)
        {
            // The typeface and shaper are declared outside the try so the finally block can
            // dispose whatever was created before a failure; the null-conditional disposal covers
            // a throw that happens before either exists.
            SKTypeface typeface = null;
            SKShaper shaper = null;
            // Every pixel measurement below is multiplied by this factor and divided back out when
            // the PDF size is set, so fontSize 10 is drawn at 20 px.
            float scaleFactor = 2.0f;
            
            try
            {
                using (var ms = new MemoryStream(fontData))
                {
                    typeface = SKTypeface.FromStream(ms);
                }

                // The same shaper is used to measure and to draw, so the widths used for sizing
                // match the glyph positions actually rendered.
                shaper = new SKShaper(typeface);

                using (var paint = new SKPaint())
                {
                    paint.Typeface = typeface;
                    paint.TextSize = fontSize * scaleFactor;
                    paint.IsAntialias = true;
                    paint.Color = SKColors.Black;
                    paint.SubpixelText = true;
                    paint.FilterQuality = SKFilterQuality.High;
                    paint.HintingLevel = SKPaintHinting.Full;

                    // "\r\n" is listed before "\r" so a CRLF pair counts as one break, not two;
                    // StringSplitOptions.None keeps empty entries, so "a\r\n\r\nb" gives three
                    // lines and the blank one still takes vertical space.
                    var lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                    
                    // Skia reports Ascent as negative, so Descent minus Ascent is the full glyph
                    // span; the 1.2 factor adds leading between lines.
                    float lineHeight = (paint.FontMetrics.Descent - paint.FontMetrics.Ascent) * 1.2f;
                    float maxWidth = 0;
                    foreach (var line in lines)
                    {
                        // Empty lines add no width but are still counted in the height below.
                        if (!string.IsNullOrEmpty(line))
                        {
                            var shapedLine = shaper.Shape(line, paint);
                            // The shaped advance is preferred; MeasureText is the fallback only
                            // when shaping reports zero width.
                            float lineWidth = shapedLine.Width > 0 ? shapedLine.Width : paint.MeasureText(line);
                            if (lineWidth > maxWidth) maxWidth = lineWidth;
                        }
                    }
                    
                    // Height counts every line, including empty ones, so trailing newlines make
                    // the image taller.
                    float totalHeight = lines.Length * lineHeight;
                    
                    // Width adds padding on both sides plus 10 units of slack, all scaled; with
                    // fontSize 10, padding 10 and a widest line of 180.4 px this is 181 + 40 + 20
                    // = 241 px.
                    int imageWidth = (int)Math.Ceiling(maxWidth) + (int)(padding * 2 * scaleFactor) + (int)(10 * scaleFactor);
                    // Height adds padding on both sides plus 5 units of slack, scaled; three lines
                    // of 28 px each give 84 + 40 + 10 = 134 px.
                    int imageHeight = (int)Math.Ceiling(totalHeight) + (int)(padding * 2 * scaleFactor) + (int)(5 * scaleFactor);

                    // Minimums of 200 by 60 px here become 100 by 30 once the display size is
                    // divided by the scale factor.
                    imageWidth = Math.Max(imageWidth, (int)(100 * scaleFactor));
                    imageHeight = Math.Max(imageHeight, (int)(30 * scaleFactor));

                    using (var surface = SKSurface.Create(new SKImageInfo(imageWidth, imageHeight, SKColorType.Rgba8888, SKAlphaType.Premul)))
                    {
                        var canvas = surface.Canvas;
                        // The surface is cleared to transparent so only the glyphs are opaque when
                        // the image is laid over PDF content.
                        canvas.Clear(SKColors.Transparent);

                        float x = padding * scaleFactor;
                        // y is a baseline, not a top edge: subtracting the negative Ascent moves
                        // the first baseline down by the ascent, so the tallest glyphs start at
                        // the padding edge.
                        float y = (padding * scaleFactor) - paint.FontMetrics.Ascent;
                        
                        foreach (var line in lines)
                        {
                            if (!string.IsNullOrEmpty(line))
                            {
                                DrawShapedText(canvas, shaper, line, x, y, paint);
                            }
                            // y advances for empty lines too, so blank lines leave a gap of one
                            // line height.
                            y += lineHeight;
                        }

                        // Flushing before the snapshot makes sure pending draw commands are in the
                        // pixels that get encoded.
                        canvas.Flush();

                        using (var image = surface.Snapshot())
                        using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                        {
                            var resultImage = iTextSharp.text.Image.GetInstance(data.ToArray());
                            // Sets the PDF display size to the pixel size divided by the scale
                            // factor, so a 241 by 134 px image is shown as 120.5 by 67 units.
                            resultImage.ScaleAbsolute(imageWidth / scaleFactor, imageHeight / scaleFactor);
                            return resultImage;
                        }
                    }
                }
            }
            finally
            {
                // Shaper before typeface, the reverse of creation order, since the shaper was
                // built from the typeface.
                shaper?.Dispose();
                typeface?.Dispose();
            }
        }

        /// <summary>
        /// Builds a single positioned glyph run for one line: each shaped glyph gets an absolute
        /// position equal to the line origin plus the shaper's offset for it, and the finished blob
        /// is drawn once.
        /// </summary>
        private static void DrawShapedText(SKCanvas canvas, SKShaper shaper, string text, float x, float y, SKPaint paint)
        {
            var shapedText = shaper.Shape(text, paint);
            
            using (var font = paint.ToFont())
            using (var blobBuilder = new SKTextBlobBuilder())
            {
                // The run is sized to the number of shaped entries, which may differ from the
                // number of characters in the line.
                var buffer = blobBuilder.AllocatePositionedRun(font, shapedText.Codepoints.Length);
                var glyphs = buffer.GetGlyphSpan();
                var positions = buffer.GetPositionSpan();

                for (int i = 0; i < shapedText.Codepoints.Length; i++)
                {
                    // After shaping, the Codepoints array holds glyph ids, which go into the run
                    // as 16-bit glyph indices.
                    glyphs[i] = (ushort)shapedText.Codepoints[i];
                    positions[i] = new SKPoint(
                        x + shapedText.Points[i].X,
                        y + shapedText.Points[i].Y
                    );
                }

                using (var blob = blobBuilder.Build())
                {
                    // Drawn at 0,0 because every glyph position already includes the x and y of
                    // the line.
                    canvas.DrawText(blob, 0, 0, paint);
                }
            }
        }




    /// <summary>
    /// Follows the same measure-then-draw path as GenerateTextIntoImage, but only the text size is
    /// doubled; padding, slack and minimums are in raw pixels and no display size is set.
    /// </summary>
    public static iTextSharp.text.Image GenerateTextIntoImage1(string text, byte[] fontData, int fontSize = 10, int padding = 10)
    {
        SKTypeface typeface = null;
        SKShaper shaper = null;
        float scaleFactor = 2.0f; // Higher scale for better quality
        
        try
        {
            using (var ms = new MemoryStream(fontData))
            {
                typeface = SKTypeface.FromStream(ms);
            }

            shaper = new SKShaper(typeface);

            using (var paint = new SKPaint())
            {
                paint.Typeface = typeface;
                paint.TextSize = fontSize * scaleFactor;
                paint.IsAntialias = true;
                paint.Color = SKColors.Black;
                paint.SubpixelText = true;

                // Split text into lines and calculate dimensions
                var lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                
                // Calculate total height and max width
                float lineHeight = (paint.FontMetrics.Descent - paint.FontMetrics.Ascent) * 1.2f;
                float maxWidth = 0;
                foreach (var line in lines)
                {
                    if (!string.IsNullOrEmpty(line))
                    {
                        var shapedLine = shaper.Shape(line, paint);
                        float lineWidth = shapedLine.Width > 0 ? shapedLine.Width : paint.MeasureText(line);
                        if (lineWidth > maxWidth) maxWidth = lineWidth;
                    }
                }
                
                float totalHeight = lines.Length * lineHeight;
                
                // Unscaled padding and slack: a widest line of 180.4 px with padding 10 gives 181
                // + 20 + 10 = 211 px.
                int imageWidth = (int)Math.Ceiling(maxWidth) + padding * 2 + 10;
                int imageHeight = (int)Math.Ceiling(totalHeight) + padding * 2 + 5;

                // Minimums of 100 by 30 px apply to the raw pixel size.
                imageWidth = Math.Max(imageWidth, 100);
                imageHeight = Math.Max(imageHeight, 30);

                using (var surface = SKSurface.Create(new SKImageInfo(imageWidth, imageHeight, SKColorType.Rgba8888, SKAlphaType.Premul)))
                {
                    var canvas = surface.Canvas;
                    canvas.Clear(SKColors.Transparent);

                    float x = padding;
                    float y = padding - paint.FontMetrics.Ascent;
                    
                    foreach (var line in lines)
                    {
                        if (!string.IsNullOrEmpty(line))
                        {
                            DrawShapedText(canvas, shaper, line, x, y, paint);
                        }
                        y += lineHeight;
                    }

                    canvas.Flush();

                    using (var image = surface.Snapshot())
                    using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                    {
                        // No ScaleAbsolute call, so the image's size in the PDF follows its pixel
                        // dimensions.
                        return iTextSharp.text.Image.GetInstance(data.ToArray());
                    }
                }
            }
        }
        finally
        {
            shaper?.Dispose();
            typeface?.Dispose();
        }
    }

    /// <summary>
    /// Builds the same absolutely positioned glyph run as DrawShapedText, from the shaped glyphs
    /// and the line origin.
    /// </summary>
    private static void DrawShapedText1(SKCanvas canvas, SKShaper shaper, string text, float x, float y, SKPaint paint)
    {
        var shapedText = shaper.Shape(text, paint);
        
        using (var font = paint.ToFont())
        using (var blobBuilder = new SKTextBlobBuilder())
        {
            var buffer = blobBuilder.AllocatePositionedRun(font, shapedText.Codepoints.Length);
            var glyphs = buffer.GetGlyphSpan();
            var positions = buffer.GetPositionSpan();

            for (int i = 0; i < shapedText.Codepoints.Length; i++)
            {
                glyphs[i] = (ushort)shapedText.Codepoints[i];
                positions[i] = new SKPoint(
                    x + shapedText.Points[i].X,
                    y + shapedText.Points[i].Y
                );
            }

            using (var blob = blobBuilder.Build())
            {
                canvas.DrawText(blob, 0, 0, paint);
            }
        }
    }

    /// <summary>
    /// Draws the whole text as one run with DrawText, without line splitting or shaping, at
    /// fontSize with no scale factor. It rejects empty text or font data up front.
    /// </summary>
    public static iTextSharp.text.Image GenerateTextIntoImageold(string text, byte[] fontData, int fontSize = 10, int padding = 10)
    {
        // Input validation
        if (string.IsNullOrEmpty(text))
            throw new ArgumentException("Text cannot be null or empty");
        
        if (fontData == null || fontData.Length == 0)
            throw new ArgumentException("Font data cannot be null or empty");

        // Load custom font from byte[] with error handling
        using (var ms = new MemoryStream(fontData))
        {
            var typeface = SKTypeface.FromStream(ms);
            // A null typeface means Skia could not read the bytes as a font, so it is reported as
            // invalid input rather than failing later.
            if (typeface == null)
                throw new ArgumentException("Invalid font data - could not create typeface");

            try
            {
                using (var paint = new SKPaint())
                {
                    paint.Typeface = typeface;
                    paint.TextSize = fontSize;
                    paint.IsAntialias = true;
                    paint.Color = SKColors.Black;
                    paint.TextEncoding = SKTextEncoding.Utf8;
                    paint.SubpixelText = true;

                    // Measure the text size
                    var textBounds = new SKRect();
                    // Width is the measured advance rounded up plus padding on both sides; an
                    // advance of 95.2 with padding 10 gives 96 + 20 = 116 px.
                    var textWidth = (int)Math.Ceiling(paint.MeasureText(text, ref textBounds)) + padding * 2;
                    // Height covers one line only, ascent to descent plus padding, with no extra
                    // leading.
                    var textHeight = (int)Math.Ceiling(paint.FontMetrics.Descent - paint.FontMetrics.Ascent) + padding * 2;

                    // Ensure minimum dimensions
                    if (textWidth < 1) textWidth = 100;
                    // These fallbacks apply only when a computed size is below 1, for example zero
                    // padding around text that measures zero.
                    if (textHeight < 1) textHeight = 50;

                    // Create an SKSurface to draw the text on
                    using (var surface = SKSurface.Create(new SKImageInfo(textWidth, textHeight, SKColorType.Rgba8888, SKAlphaType.Premul)))
                    {
                        // A failed surface creation is turned into an exception instead of a null
                        // dereference on Canvas.
                        if (surface == null)
                            throw new Exception("Failed to create SKSurface");
                            
                        var canvas = surface.Canvas;
                        canvas.Clear(SKColors.Transparent);

                        // Draw the text
                        var x = padding;
                        var y = padding - paint.FontMetrics.Ascent; // Adjust for top padding
                        canvas.DrawText(text, x, y, paint);

                        // Get the image data
                        using (var image = surface.Snapshot())
                        using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                        {
                            // A failed PNG encode is reported as an exception before iTextSharp is
                            // handed any data.
                            if (data == null)
                                throw new Exception("Failed to encode image");
                                
                            // Create an iTextSharp Image from the SKImage data
                            return iTextSharp.text.Image.GetInstance(data.ToArray());
                        }
                    }
                }
            }
            finally
            {
                // The typeface is disposed inside the stream's using block, so it is released
                // before the stream is.
                typeface?.Dispose();
            }
        }
    }
}
