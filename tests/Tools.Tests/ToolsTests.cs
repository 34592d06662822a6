using System;
using System.IO;
using System.Linq;
using System.Drawing;
using Xunit;
using Tools;
using Type = Tools.Type;

namespace Tools.Tests {
    // Tools.exe's WPF types can't load under Mono, so conversions (which reflect over every loaded
    // assembly) are tested in Mods.Tests; these take the batch and viewer paths that end in Mods.
    public class ToolsTests {
        static string NewFolder() {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void CompressThenDecompressInPlace() {
            string dir = NewFolder();
            byte[] a = Enumerable.Range(0, 5000).Select(i => (byte)(i % 7)).ToArray(), b = { 0x5D, 0, 7, 0, 1, 4 }; // b only looks like LZMA
            File.WriteAllBytes(Path.Combine(dir, "a.cft"), a);
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllBytes(Path.Combine(dir, "sub", "b.dtx"), b);

            Assert.Equal(new[] { 2, 2 }, new[] { "/c", dir }.all(Type.Compress));
            foreach (string f in new[] { "a.cft", "sub/b.dtx" }) {
                Assert.Equal(new byte[] { 0x5D, 0, 0, 0, 1 }, File.ReadAllBytes(Path.Combine(dir, f)).Take(5).ToArray());
            }
            Assert.True(new FileInfo(Path.Combine(dir, "a.cft")).Length < a.Length / 10);
            // a file that is already compressed is refused and counted as not done
            Assert.Equal(new[] { 0, 1 }, new[] { Path.Combine(dir, "a.cft") }.all(Type.Compress));

            Assert.Equal(new[] { 2, 2 }, new[] { "/d", dir }.all(Type.Decompress));
            Assert.Equal(a, File.ReadAllBytes(Path.Combine(dir, "a.cft")));
            Assert.Equal(b, File.ReadAllBytes(Path.Combine(dir, "sub", "b.dtx")));
            // and a plain file is not decompressed
            Assert.Equal(new[] { 0, 1 }, new[] { Path.Combine(dir, "a.cft") }.all(Type.Decompress));
            Directory.Delete(dir, true);
        }

        static byte[] Dtx(byte type, ushort width, ushort height, byte[] data) {
            byte[] dtx = new byte[164 + data.Length];
            new byte[] { 0xFB, 0xFF, 0xFF, 0xFF }.CopyTo(dtx, 4);
            BitConverter.GetBytes(width).CopyTo(dtx, 8);
            BitConverter.GetBytes(height).CopyTo(dtx, 10);
            dtx[26] = type;
            data.CopyTo(dtx, 164);
            return dtx;
        }

        static Bitmap View(string file) {
            Stream png = file.dtx();
            Assert.NotNull(png);
            return new Bitmap(png);
        }

        [Fact]
        public void ViewDtx() {
            string dir = NewFolder(), rgba = Path.Combine(dir, "rgba.dtx"), dxt1 = Path.Combine(dir, "dxt1.dtx");
            // BGRA pixels; the viewer shows them opaque
            File.WriteAllBytes(rgba, Dtx(3, 2, 1, new byte[] { 255, 0, 0, 10, 0, 128, 255, 20 }));
            using (Bitmap img = View(rgba)) {
                Assert.Equal(2, img.Width);
                Assert.Equal(Color.FromArgb(255, 0, 0, 255), img.GetPixel(0, 0));
                Assert.Equal(Color.FromArgb(255, 255, 128, 0), img.GetPixel(1, 0));
            }

            // one 4x4 block: red and blue ends, the top row red, the rest blue
            byte[] block = { 0x00, 0xF8, 0x1F, 0x00, 0x00, 0x55, 0x55, 0x55 };
            File.WriteAllBytes(dxt1, Dtx(4, 4, 4, block));
            using (Bitmap img = View(dxt1)) {
                Assert.Equal(Color.FromArgb(255, 255, 0, 0), img.GetPixel(3, 0));
                Assert.Equal(Color.FromArgb(255, 0, 0, 255), img.GetPixel(0, 3));
            }

            // an LZMA-compressed texture shows the same
            Assert.Equal(new[] { 1, 1 }, new[] { dxt1 }.all(Type.Compress));
            using (Bitmap img = View(dxt1)) { Assert.Equal(Color.FromArgb(255, 0, 0, 255), img.GetPixel(0, 3)); }

            // DXT1, DXT3 and DXT5 blocks are cut off at an edge that is not a multiple of four
            string edge = Path.Combine(dir, "edge.dtx");
            foreach (byte type in new byte[] { 4, 5, 6 }) {
                File.WriteAllBytes(edge, Dtx(type, 5, 2, new byte[2 * 16]));
                using (Bitmap img = View(edge)) { Assert.Equal(new Size(5, 2), img.Size); }
            }

            Assert.Null(Path.Combine(dir, "missing.dtx").dtx());
            Directory.Delete(dir, true);
        }
    }
}
