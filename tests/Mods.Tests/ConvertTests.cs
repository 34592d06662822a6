using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Globalization;
using Xunit;
using Mods;

namespace Mods.Tests {
    public class ConvertTests {
        // Converts as Tools' Convert does: by extension, through Mods.extends.Mods.
        public static byte[] Convert(byte[] input, string ext, string expectedExt) {
            using (MemoryStream sin = new MemoryStream(input), sout = new MemoryStream()) {
                Assert.Equal(expectedExt, Mods.extends.Mods(sin, sout, ext));
                Assert.Equal(0, sout.Position);
                return sout.ToArray();
            }
        }

        static byte[] Compress(byte[] input) {
            using (MemoryStream sin = new MemoryStream(input), sout = new MemoryStream()) {
                Assert.True(sin.Compress(sout));
                return sout.ToArray();
            }
        }

        static readonly string csv = string.Join(Environment.NewLine,
            "2,id,name,f", ",2,1,4", "1,10,plain,1.5", "2,-5,\"a,b \"\"c\"\"\",-0.25");

        [Fact]
        public void CsvToCftAndBack() {
            // floats keep their decimal point where the culture's is a comma
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            byte[] cft = Convert(Encoding.UTF8.GetBytes(csv), ".CSV", ".cft");
            Assert.Equal(0x73 ^ 0x10, cft[0]);
            Assert.Equal(csv, Encoding.UTF8.GetString(Convert(cft, ".cft", ".csv")).TrimStart('\uFEFF'));
            // an LZMA-compressed table is decompressed first
            Assert.Equal(csv, Encoding.UTF8.GetString(Convert(Compress(cft), ".cft", ".csv")).TrimStart('\uFEFF'));
            Thread.CurrentThread.CurrentCulture = culture;
        }

        [Fact]
        public void LtaToLtcAndBack() {
            StringBuilder sb = new StringBuilder("(lt-model-0\r\n");
            for (int i = 0; i < 600; i++) { sb.AppendFormat("\t(vertex ({0}.000000 1.500000 -2.250000))\r\n", i % 37); }
            byte[] lta = Encoding.ASCII.GetBytes(sb.ToString());
            Assert.True(lta.Length > 4096 * 4);

            byte[] ltc = Convert(lta, ".lta", ".ltc");
            Assert.True(ltc.Length < lta.Length / 3);
            Assert.Equal(lta, Convert(ltc, ".LTC", ".lta"));
            // every byte is scrambled: the plain stream opens with its 32-bit version, 0 0 0 1
            Assert.NotEqual(new byte[] { 0, 0, 0, 1 }, ltc.Take(4).ToArray());
        }

        [Fact]
        public void EmptyLtaRoundTrips() {
            byte[] ltc = Convert(new byte[0], ".lta", ".ltc");
            Assert.NotEmpty(ltc);
            Assert.Empty(Convert(ltc, ".ltc", ".lta"));
            // another file version is refused
            ltc[3] ^= 1;
            Assert.Throws<InvalidDataException>(() => Convert(ltc, ".ltc", null));
        }

        [Fact]
        public void TxtToEncAndBack() {
            byte[] txt = Encoding.UTF8.GetBytes("name=value\r\n한국어 text\r\n");
            byte[] enc = Convert(txt, ".txt", ".enc");
            Assert.Equal(txt.Length, enc.Length);
            Assert.NotEqual(txt, enc);
            Assert.Equal(txt, Convert(enc, ".enc", ".txt"));
        }

        [Fact]
        public void WhatNoConverterTakesIsRefused() {
            Assert.Empty(Convert(new byte[] { 1, 2, 3 }, ".xyz", null));
            Assert.Empty(Convert(new byte[] { 1, 2, 3, 4 }, ".cft", null)); // no 'su' header
        }
    }
}
