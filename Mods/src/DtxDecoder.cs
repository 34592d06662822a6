/*
 * Decodes a texture from a stream into a PNG image. DTXParse checks a four-byte signature at
 * offset 4, reads the width and height, reads a format byte at offset 26 and decodes pixel data
 * from offset 164. The data is treated either as plain 32-bit pixels or as 4x4 blocks handed to
 * one of three block decoders. Each decoder reads its own block from the shared BinaryReader, so
 * blocks must be visited in order, row by row and left to right. The helpers at the end expand
 * 16-bit endpoint colors and 4-bit alpha to 8 bits.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace Mods {
    public static class DtxDecoder {
        private enum Type { RGBA = 3, DTX1 = 4, DTX3 = 5, DTX5 = 6 }
        /// <summary>
        /// Requires at least four bytes, so a truncated read returns false instead of throwing.
        /// </summary>
        private static bool isDTX(this byte[] b) {
            return b.Length >= 4 && b[0] == 0xFB && b[1] == 0xFF && b[2] == 0xFF && b[3] == 0xFF;
        }

        /// <summary>
        /// Whenever the signature matches, it writes a PNG, rewinds sout and returns true; an
        /// unrecognized format byte still yields a PNG with no pixels set. Passing alpha as false
        /// forces every pixel opaque.
        /// </summary>
        public static bool DTXParse(this Stream sin, Stream sout, bool alpha=true) {
            bool r = false;
            BinaryReader reader = new BinaryReader(sin);
            // Skips the first int32 so the signature is read from offsets 4 to 7; the width and
            // height follow at 8 and 10.
            reader.BaseStream.Seek(0, SeekOrigin.Begin); reader.ReadInt32();
            if (reader.ReadBytes(4).isDTX()) { // 'FB FF FF FF'
                ushort[] wh = { reader.ReadUInt16(), reader.ReadUInt16() };
                using (Bitmap img = new Bitmap(wh[0], wh[1])) {
                    reader.BaseStream.Seek(26, SeekOrigin.Begin); // Type: 3-RGBA|4-DTX1|5-DTX3|6-DTX5
                    byte type = reader.ReadByte(); reader.BaseStream.Seek(164, SeekOrigin.Begin);
                    if (type == (byte)Type.RGBA) { //RGBA
                        for (int y = 0; y < wh[1]; y++) {
                            for (int x = 0; x < wh[0]; x++) {
                                // Pixels are stored in B, G, R, A order, hence the reversed
                                // indices. Once the stream runs short, the remaining pixels are
                                // left unset.
                                byte[] rgbaB = reader.ReadBytes(4);
                                if (rgbaB.Length >= 4) {
                                    img.SetPixel(x, y, Color.FromArgb((alpha ? rgbaB[3] : 255), rgbaB[2], rgbaB[1], rgbaB[0]));
                                }
                            }
                        }
                    } else if (type == (byte)Type.DTX1) { //DXT1
                        // Rounds up to whole blocks: a width of 10 gives 3 block columns, and the
                        // last one covers x 8 to 11, with x 10 and 11 dropped by the decoder's
                        // bounds check.
                        int cBlocks = (wh[0] + 3) / 4;
                        for (int rBlocks = (wh[1] + 3) / 4, y = 0; y < rBlocks; y++) {
                            for (int x = 0; x < cBlocks; x++) {
                                DecompressDTX1(reader, x, y, cBlocks, img);
                            }
                        }
                    } else if (type == (byte)Type.DTX3) { //DXT3
                        int cBlocks = (wh[0] + 3) / 4;
                        for (int rBlocks = (wh[1] + 3) / 4, y = 0; y < rBlocks; y++) {
                            for (int x = 0; x < cBlocks; x++) {
                                DecompressDTX3(reader, x, y, cBlocks, img, alpha);
                            }
                        }
                    } else if (type == (byte)Type.DTX5) { //DXT5
                        int cBlocks = (wh[0] + 3) / 4;
                        for (int rBlocks = (wh[1] + 3) / 4, y = 0; y < rBlocks; y++) {
                            for (int x = 0; x < cBlocks; x++) {
                                // DecompressDTX5 clips columns against this pixel width, while the
                                // other two decoders clip against img.Width.
                                DecompressDTX5(reader, x, y, wh[0], img, alpha);
                            }
                        }
                    }
                    // img cannot be null inside the using block, so r becomes true for any input
                    // whose signature matched.
                    if (r = (img != null)) {
                        img.Save(sout, ImageFormat.Png);
                        sout.Seek(0, SeekOrigin.Begin);
                    }
                }
            }
            return r;
        }

        /// <summary>
        /// Reads one 8-byte block: two RGB565 endpoints, then a 32-bit mask holding a 2-bit palette
        /// index for each pixel, row by row from the lowest bits. For example, row 1, column 2 uses
        /// bits 12 and 13.
        /// </summary>
        private static void DecompressDTX1(BinaryReader reader, int x, int y, int width, Bitmap img) {
            ushort e0 = reader.ReadUInt16(), e1 = reader.ReadUInt16();
            byte[] c0 = ConvertRgb565ToRgb888(e0), c1 = ConvertRgb565ToRgb888(e1);
            uint lMask = reader.ReadUInt32();
            for (int i = 0; i < 4; i++) {
                for (int ii = 0; ii < 4; ii++) {
                    Color cQ = Color.Transparent;
                    uint B = (lMask >> (2 * ((4 * i) + ii))) & 3;
                    // Comparing the raw 16-bit endpoints picks the palette. When e0 > e1, indices
                    // 2 and 3 blend two-thirds toward c0 or c1. Otherwise index 2 is the midpoint
                    // and index 3 is opaque black, since Rgba defaults alpha to 255.
                    if (e0 > e1) {
                        switch (B) {
                            case 0:
                                cQ = Rgba(c0[0], c0[1], c0[2]); break;
                            case 1:
                                cQ = Rgba(c1[0], c1[1], c1[2]); break;
                            case 2:
                                cQ = Rgba((byte)((2 * c0[0] + c1[0]) / 3), (byte)((2 * c0[1] + c1[1]) / 3), (byte)((2 * c0[2] + c1[2]) / 3)); break;
                            case 3:
                                cQ = Rgba((byte)((c0[0] + 2 * c1[0]) / 3), (byte)((c0[1] + 2 * c1[1]) / 3), (byte)((c0[2] + 2 * c1[2]) / 3)); break;
                        }
                    } else {
                        switch (B) {
                            case 0:
                                cQ = Rgba(c0[0], c0[1], c0[2]); break;
                            case 1:
                                cQ = Rgba(c1[0], c1[1], c1[2]); break;
                            case 2:
                                cQ = Rgba((byte)((c0[0] + c1[0]) / 2), (byte)((c0[1] + c1[1]) / 2), (byte)((c0[2] + c1[2]) / 2)); break;
                            case 3:
                                cQ = Rgba(0, 0, 0); break;
                        }
                    }
                    // Skips the pixels of edge blocks that fall outside the image.
                    if ((x * 4) + ii < img.Width && (y * 4) + i < img.Height) { img.SetPixel((x * 4) + ii, (y * 4) + i, cQ); }
                }
            }
        }

        /// <summary>
        /// Reads 16 bytes per block: 8 bytes of explicit alpha, then the same endpoint and mask
        /// layout as DecompressDTX1, but always with the four-color palette. Each alpha byte covers
        /// two pixels, low nibble first, so pixel 5 uses the high nibble of byte 2.
        /// </summary>
        private static void DecompressDTX3(BinaryReader reader, int x, int y, int width, Bitmap img, bool alpha=true) {
            byte[] lAlpha = reader.ReadBytes(8);
            // Setting every alpha byte to 255 makes each nibble 15, which expands to 255. The
            // block becomes opaque while the stream still advances by the same 8 bytes.
            if (!alpha) { for (int i = 0; i < lAlpha.Length; i++) { lAlpha[i] = 255; } }
            ushort e0 = reader.ReadUInt16(), e1 = reader.ReadUInt16();
            byte[] c0 = ConvertRgb565ToRgb888(e0), c1 = ConvertRgb565ToRgb888(e1);
            uint lMask = reader.ReadUInt32();
            for (int i = 0; i < 4; i++) {
                for (int ii = 0; ii < 4; ii++) {
                    Color cQ = Color.Transparent;
                    switch ((lMask >> (2 * ((4 * i) + ii))) & 3) {
                        case 0:
                            cQ = Rgba(c0[0], c0[1], c0[2], Convert8BitTo4Bit(lAlpha[(4 * i + ii) / 2])[(4 * i + ii) % 2]); break;
                        case 1:
                            cQ = Rgba(c1[0], c1[1], c1[2], Convert8BitTo4Bit(lAlpha[(4 * i + ii) / 2])[(4 * i + ii) % 2]); break;
                        case 2:
                            cQ = Rgba((byte)((2 * c0[0] + c1[0]) / 3), (byte)((2 * c0[1] + c1[1]) / 3), (byte)((2 * c0[2] + c1[2]) / 3), Convert8BitTo4Bit(lAlpha[(4 * i + ii) / 2])[(4 * i + ii) % 2]); break;
                        case 3:
                            cQ = Rgba((byte)((c0[0] + 2 * c1[0]) / 3), (byte)((c0[1] + 2 * c1[1]) / 3), (byte)((c0[2] + 2 * c1[2]) / 3), Convert8BitTo4Bit(lAlpha[(4 * i + ii) / 2])[(4 * i + ii) % 2]); break;
                    }
                    if ((x * 4) + ii < img.Width && (y * 4) + i < img.Height) { img.SetPixel((x * 4) + ii, (y * 4) + i, cQ); }
                }
            }
        }

        /// <summary>
        /// Reads 16 bytes per block: two alpha endpoints, 48 bits of 3-bit alpha indices, then the
        /// color endpoints and a 2-bit color mask. The index bytes are split into l1, the first two
        /// bytes, which hold pixels 0 to 4 and one bit of pixel 5, and l0, the last four bytes.
        /// </summary>
        private static void DecompressDTX5(BinaryReader reader, int x, int y, int width, Bitmap img, bool alpha = true) {
            byte a0 = reader.ReadByte(), a1 = reader.ReadByte();
            byte[] ba = reader.ReadBytes(6);
            int l0 = ba[2] | ba[3] << 8 | ba[4] << 16 | ba[5] << 24;
            int l1 = ba[0] | ba[1] << 8;
            //Image:
            ushort e0 = reader.ReadUInt16(), e1 = reader.ReadUInt16();
            // Uses the same rounding as ConvertRgb565ToRgb888, written inline.
            int t = (e0 >> 11) * 255 + 16; byte c0r = (byte)((t / 32 + t) / 32);
            t = ((e0 & 2016) >> 5) * 255 + 32; byte c0g = (byte)((t / 64 + t) / 64);
            t = (e0 & 31) * 255 + 16; byte c0b = (byte)((t / 32 + t) / 32);
            t = (e1 >> 11) * 255 + 16; byte c1r = (byte)((t / 32 + t) / 32);
            t = ((e1 & 2016) >> 5) * 255 + 32; byte c1g = (byte)((t / 64 + t) / 64);
            t = (e1 & 31) * 255 + 16; byte c1b = (byte)((t / 32 + t) / 32);

            int lMask = reader.ReadInt32();
            for (int i = 0; i < 4; i++) {
                for (int ii = 0; ii < 4; ii++) {
                    int n = 3 * ((4 * i) + ii), idx;
                    // Pixel 5 starts at bit 15, so its index takes bit 15 of l1 as its low bit and
                    // the two lowest bits of l0 as bits 1 and 2; shifts bind tighter than & and |.
                    // Pixels 6 to 15 start at bit n - 16 of l0, up to bit 29 for pixel 15, and & 7
                    // discards the sign bits from the arithmetic shift.
                    if (n <= 12) { idx = (l1 >> n) & 7; }
                    else if (n == 15) { idx = l1 >> 15 | l0 << 1 & 6; }
                    else { idx = (l0 >> (n - 16)) & 7; }

                    byte pixelAlpha = 255;
                    if (alpha) {
                        if (idx == 0) {
                            pixelAlpha = a0;
                        } else if (idx == 1) {
                            pixelAlpha = a1;
                        } else if (a0 > a1) {
                            pixelAlpha = (byte)(((8 - idx) * a0 + (idx - 1) * a1) / 7);
                        } else if (idx == 6) {
                            pixelAlpha = 0;
                        } else if (idx == 7) {
                            pixelAlpha = 255;
                        } else {
                            pixelAlpha = (byte)(((6 - idx) * a0 + (idx - 1) * a1) / 5);
                        }
                    }

                    // Color always uses the four-color palette, whatever the endpoint order.
                    byte D = (byte)((lMask >> (2 * ((4 * i) + ii))) & 3);
                    Color cR = Color.Transparent;
                    switch (D) {
                        case 0:
                            cR = Rgba(c0r, c0g, c0b, pixelAlpha); break;
                        case 1:
                            cR = Rgba(c1r, c1g, c1b, pixelAlpha); break;
                        case 2:
                            cR = Rgba(
                                (byte)((2 * c0r + c1r) / 3),
                                (byte)((2 * c0g + c1g) / 3),
                                (byte)((2 * c0b + c1b) / 3),
                                pixelAlpha); break;
                        case 3:
                            cR = Rgba(
                                (byte)((c0r + 2 * c1r) / 3),
                                (byte)((c0g + 2 * c1g) / 3),
                                (byte)((c0b + 2 * c1b) / 3),
                                pixelAlpha); break;
                    }
                    if ((x * 4) + ii < width && (y * 4) + i < img.Height) { img.SetPixel((x * 4) + ii, (y * 4) + i, cR); }
                }
            }
        }

        /// <summary>
        /// Takes its arguments in r, g, b, a order, unlike Color.FromArgb, which takes alpha first.
        /// </summary>
        private static Color Rgba(byte r, byte g, byte b, byte a = 255) { return Color.FromArgb(a, r, g, b); }

        /// <summary>
        /// Scales 5-bit and 6-bit channels to 8 bits with rounding. For red 31, temp is 7921, 7921
        /// / 32 is 247, and (247 + 7921) / 32 = 255. Red 1 gives 8, close to 255 / 31.
        /// </summary>
        private static byte[] ConvertRgb565ToRgb888(UInt16 color) {
            int temp = (color >> 11) * 255 + 16;
            byte r = (byte)((temp / 32 + temp) / 32);
            temp = ((color & 0x07E0) >> 5) * 255 + 32;
            byte g = (byte)((temp / 64 + temp) / 64);
            temp = (color & 0x001F) * 255 + 16;
            byte b = (byte)((temp / 32 + temp) / 32);
            return new byte[] { r, g, b };
        }

        /// <summary>
        /// Repeats each nibble in both halves, so nibble n becomes n * 17: 0xA3 gives { 0x33, 0xAA
        /// }, low nibble first.
        /// </summary>
        private static byte[] Convert8BitTo4Bit(byte value) {
            byte lower = (byte)(value & 0xF);
            lower = (byte)(lower | (lower << 4));
            byte upper = (byte)(value & 0xF0);
            upper = (byte)(upper | (upper >> 4));
            return new byte[] { lower, upper };
        }
    }
}
