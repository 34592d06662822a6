// Stand-in for the LZMA SDK's C# coder (SevenZip.CoderPropID, SevenZip.Compression.LZMA.Encoder and
// Decoder), which no package registry serves. It holds only the members that Mods calls and hands
// the coding on to SharpCompress's LzmaStream. The streams handed in are never closed.
using System;
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip {
    public enum CoderPropID { DictionarySize, PosStateBits, LitContextBits, LitPosBits, NumFastBytes, MatchFinder, Algorithm }
}

namespace SevenZip.Compression.LZMA {
    public class Encoder {
        int dictionarySize = 1 << 22, numFastBytes = 32, lc = 3, lp = 0, pb = 2;

        public void SetCoderProperties(CoderPropID[] propIDs, object[] properties) {
            for (int i = 0; i < propIDs.Length; i++) {
                switch (propIDs[i]) {
                    case CoderPropID.DictionarySize: dictionarySize = (int)properties[i]; break;
                    case CoderPropID.NumFastBytes: numFastBytes = (int)properties[i]; break;
                    case CoderPropID.LitContextBits: lc = (int)properties[i]; break;
                    case CoderPropID.LitPosBits: lp = (int)properties[i]; break;
                    case CoderPropID.PosStateBits: pb = (int)properties[i]; break;
                }
            }
            // SharpCompress codes with lc 3, lp 0 and pb 2 only.
            if (lc != 3 || lp != 0 || pb != 2) { throw new ArgumentException("lc, lp and pb must be 3, 0 and 2"); }
        }

        // The 5 property bytes: lc, lp and pb in one byte, then the dictionary size, little-endian.
        public void WriteCoderProperties(Stream outStream) {
            outStream.WriteByte((byte)((pb * 5 + lp) * 9 + lc));
            for (int i = 0; i < 4; i++) { outStream.WriteByte((byte)(dictionarySize >> (8 * i))); }
        }

        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, object progress) {
            LzmaStream lzma = new LzmaStream(new LzmaEncoderProperties(false, dictionarySize, numFastBytes), false, outStream);
            inStream.CopyTo(lzma);
            lzma.Dispose(); // writes what the coder still holds; outStream stays open
        }
    }

    public class Decoder {
        byte[] properties;

        public void SetDecoderProperties(byte[] properties) { this.properties = properties; }

        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, object progress) {
            LzmaStream lzma = new LzmaStream(properties, inStream, inSize, outSize);
            byte[] buffer = new byte[1 << 16];
            for (long done = 0; done < outSize;) {
                int n = lzma.Read(buffer, 0, (int)Math.Min(buffer.Length, outSize - done));
                if (n <= 0) { throw new InvalidDataException("LZMA data ends early"); }
                outStream.Write(buffer, 0, n);
                done += n;
            }
        }
    }
}
