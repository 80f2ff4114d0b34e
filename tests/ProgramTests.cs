/*
 * Runs the SpriteFontMaker console program in-process and checks what it prints and writes in four
 * cases: usage, bmp, lsf and an unknown mode. xUnit builds a new instance for each test, so every
 * test gets its own temporary directory, and Dispose deletes it with its contents. Run captures
 * everything Main prints. AssertWhiteOnTransparent accepts only transparent or near-white pixels.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace SpriteFontMaker.Tests
{
    // Every test here redirects Console, so they all stay in this one class and never run in parallel.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// A random name under the temp path keeps each test's output apart from other tests and
        /// from older runs.
        /// </summary>
        private readonly string directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProgramTests()
        {
            Directory.CreateDirectory(directory);
        }

        public void Dispose()
        {
            Directory.Delete(directory, true);
        }

        private static string Run(params string[] args)
        {
            // Main is non-public, so it is found by reflection through its assembly-qualified type
            // name.
            var main = Type.GetType("SpriteFontMaker.Program, SpriteFontMaker")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                // The argument array is wrapped in an object array so it reaches Main as its
                // single string[] parameter.
                main.Invoke(null, new object[] { args });
            }
            finally
            {
                // Console.Out is restored in finally, so an exception from Main does not leave
                // later tests writing into a dead StringWriter.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private static void AssertWhiteOnTransparent(Bitmap bitmap)
        {
            var drawn = 0;
            for (var y = 0; y < bitmap.Height; y++)
                for (var x = 0; x < bitmap.Width; x++)
                {
                    var pixel = bitmap.GetPixel(x, y);
                    if (pixel.A == 0) continue;
                    drawn++;
                    // libgdiplus keeps premultiplied alpha, so white may come back as 254.
                    Assert.True(Math.Min(pixel.R, Math.Min(pixel.G, pixel.B)) >= 254, pixel.ToString());
                }
            // An image with no visible pixel fails, so a blank glyph cannot pass.
            Assert.True(drawn > 0);
        }

        [Fact]
        public void FewerThanSixArgumentsPrintUsageAndWriteNothing()
        {
            // Only five arguments are given, one short of the six that usage requires.
            var output = Run("--bmp", directory, "DejaVu Sans", "24", "none");

            Assert.StartsWith("[Usage]", output);
            Assert.Contains("--[bmp|lsf] [directory|filename] fontfamily fontsize [antialias|none] characters...", output);
            Assert.Empty(Directory.GetFileSystemEntries(directory));
        }

        [Fact]
        public void BmpSavesOnePngPerCharacterAndReportsARepeatAsFailed()
        {
            // With "AbA", the second 'A' is expected to fail extraction while the first is still
            // saved.
            var output = Run("--bmp", directory, "DejaVu Sans", "24", "antialias", "AbA");

            Assert.Contains("\"A(65)\" Extract failed.", output);
            Assert.Contains("\"A(65)\" Saved.", output);
            Assert.Contains("\"b(98)\" Saved.", output);
            Assert.DoesNotContain("Store Completed.", output);
            // Files are named by decimal code point ('A' is 65, 'b' is 98) and sorted, because
            // GetFiles gives no order.
            Assert.Equal(new[] { "65.png", "98.png" },
                Array.ConvertAll(Directory.GetFiles(directory), Path.GetFileName).OrderBy(name => name));
            foreach (var file in Directory.GetFiles(directory))
                using (var bitmap = new Bitmap(file))
                    AssertWhiteOnTransparent(bitmap);
        }

        [Fact]
        public void LsfStoresCountThenCharLengthAndPngPerRecord()
        {
            var filename = Path.Combine(directory, "font.lsf");

            var output = Run("--lsf", filename, "DejaVu Sans", "24", "none", "Hé!");

            Assert.EndsWith("Store Completed." + Environment.NewLine, output);
            using (var reader = new BinaryReader(File.OpenRead(filename)))
            {
                // The layout is an Int32 count, then for each record a char, an Int32 length and
                // that many PNG bytes.
                Assert.Equal(3, reader.ReadInt32());
                var found = "";
                for (var i = 0; i < 3; i++)
                {
                    var ch = reader.ReadChar();
                    found += ch;
                    Assert.Contains(string.Format("\"{0}({1})\" Stored.", ch, (int)ch), output);
                    var png = reader.ReadBytes(reader.ReadInt32());
                    using (var bitmap = new Bitmap(new MemoryStream(png)))
                        AssertWhiteOnTransparent(bitmap);
                }
                Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);
                // Records may come in any order, so the characters are sorted by code point: '!'
                // 33, 'H' 72, 'é' 233.
                Assert.Equal("!Hé", string.Concat(found.OrderBy(ch => ch)));
            }
        }

        [Fact]
        public void UnknownModeWritesNothing()
        {
            // "--png" is neither bmp nor lsf, so extraction is reported but no file may appear.
            var output = Run("--png", Path.Combine(directory, "out"), "DejaVu Sans", "24", "none", "A");

            Assert.Contains("\"A(65)\" Extract completed.", output);
            Assert.DoesNotContain("Store Completed.", output);
            Assert.Empty(Directory.GetFileSystemEntries(directory));
        }
    }
}
