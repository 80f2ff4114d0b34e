/*
 * Renders each character given on the command line to its own white-on-transparent bitmap in a
 * chosen font. It then writes the bitmaps either as one PNG file per character in a directory or
 * packed into a single binary file. Main parses the arguments and draws every character through
 * GetCharBitmap, which sizes its canvas with GetFontSize using a shared 1x1 measuring surface. The
 * results are gathered in a dictionary keyed by character. The measuring surface and brush are
 * released before the output stage, which consumes and disposes each bitmap.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;

namespace SpriteFontMaker
{
    class Program
    {
        /// <summary>
        /// Measures the text with MeasureString and truncates the float width and height toward
        /// zero, so 12.7 by 18.2 becomes 12 by 18.
        /// </summary>
        private static Size GetFontSize(
            Graphics tempGraphics,
            Font font,
            string testString
            )
        {
            var fontSize = tempGraphics.MeasureString(testString, font);

            return new Size((int)fontSize.Width, (int)fontSize.Height);
        }

        private static Bitmap GetCharBitmap(
            Graphics tempGraphics,
            Font font,
            Brush whiteBrush,
            bool antialias,
            char ch
            )
        {
            // The canvas is exactly the measured size of this one character, so each sprite keeps
            // the padding that the measurement includes around the glyph.
            var charSize = GetFontSize(tempGraphics, font, ch.ToString());

            var charBitmap = new Bitmap(charSize.Width, charSize.Height);

            var g = Graphics.FromImage(charBitmap);

            // Starting from transparent leaves only the white glyph pixels visible.
            g.Clear(Color.Transparent);

            // With antialias the glyph edges are smoothed; otherwise each pixel is drawn fully on
            // or off.
            if (antialias)
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            else
                g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;

            g.DrawString(
                ch.ToString(),
                font,
                whiteBrush,
                new Rectangle(0, 0, charSize.Width, charSize.Height),
                new StringFormat
                {
                    Alignment = StringAlignment.Center
                }
                );

            g.Dispose();

            return charBitmap;
        }


        static void Main(string[] args)
        {
            // All six leading arguments are required. Characters come only from args[5], and any
            // further arguments are ignored.
            if (args.Length < 6)
            {
                System.Console.WriteLine("[Usage]");
                System.Console.WriteLine(
                    "SpriteFontMaker.exe --[bmp|lsf] [directory|filename] fontfamily fontsize [antialias|none] characters..."
                    );
                return;
            }

            var mode = args[0].ToLower();
            var filename = args[1];

            var fontFamily = args[2];
            var fontSize = int.Parse(args[3]);
            // Any fifth argument other than "antialias", in any letter case, turns smoothing off.
            var antialias = args[4].ToLower() == "antialias";

            var characters = args[5];

            var characterBitmapDictionary = new System.Collections.Generic.Dictionary<char, Bitmap>();

            var font = new Font(fontFamily, fontSize);
            var whiteBrush = new SolidBrush(Color.White);

            var tempBitmap = new Bitmap(1, 1);
            var tempGraphics = Graphics.FromImage(tempBitmap);

            // The foreach consumes the parallel query on this thread, so Add runs for one
            // character at a time, but the order may differ from the input string.
            foreach (var ch in characters.AsParallel())
            {
                Bitmap bitmap = null;
                try
                {
                    bitmap = GetCharBitmap(
                        tempGraphics,
                        font,
                        whiteBrush,
                        antialias,
                        ch
                        );

                    characterBitmapDictionary.Add(ch, bitmap);

                    System.Console.WriteLine(
                        "\"{0}({1})\" Extract completed.",
                        ch,
                        (int)ch
                        );
                }
                catch (System.ArgumentException)
                {
                    System.Console.WriteLine(
                        "\"{0}({1})\" Extract failed.",
                        ch,
                        (int)ch
                        );
                    if (bitmap != null) bitmap.Dispose();
                }
            }

            // Drawing is finished here, so the measuring surface and brush are no longer needed.
            tempGraphics.Dispose();
            tempBitmap.Dispose();
            whiteBrush.Dispose();

            switch (mode)
            {
                case "--bmp":
                case "-b":
                    // Each sprite is saved under its code point, so 'A' becomes 65.png inside the
                    // given directory, and is disposed after saving.
                    foreach (var kvPair in characterBitmapDictionary.AsParallel())
                    {
                        var pngFilename = string.Format("{0}/{1}.png", filename, (int)kvPair.Key);
                        kvPair.Value.Save(pngFilename);
                        kvPair.Value.Dispose();
                        System.Console.WriteLine(
                            "\"{0}({1})\" Saved.",
                            kvPair.Key,
                            (int)kvPair.Key
                            );
                    }
                    return;
                case "--lsf":
                case "-l":
                    // The file holds an Int32 entry count, then for each entry the character as
                    // BinaryWriter writes it (UTF-8 by default), an Int32 byte length and that
                    // many PNG bytes.
                    using (var fileStream = new FileStream(filename, FileMode.Create, FileAccess.Write))
                    using (var binaryWriter = new BinaryWriter(fileStream))
                    {
                        binaryWriter.Write(characterBitmapDictionary.Count);

                        foreach (var kvPair in characterBitmapDictionary.AsParallel())
                        {
                            binaryWriter.Write(kvPair.Key);

                            // Encoding to memory first makes the PNG length known, so it can be
                            // written before the data.
                            var memoryStream = new MemoryStream();
                            kvPair.Value.Save(memoryStream, ImageFormat.Png);
                            binaryWriter.Write((int)memoryStream.Length);
                            binaryWriter.Write(memoryStream.ToArray());

                            kvPair.Value.Dispose();

                            System.Console.WriteLine(
                                "\"{0}({1})\" Stored.",
                                kvPair.Key,
                                (int)kvPair.Key
                                );
                        }
                    }
                    break;
                // An unrecognized mode returns without writing any output.
                default:
                    return;
            }

            System.Console.WriteLine("Store Completed.");
        }
    }
}
