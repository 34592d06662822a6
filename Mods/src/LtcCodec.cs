using System;
using System.IO;

namespace Mods {
    public static class LtcCodec {
        public static bool lta2ltc(this Stream sin, Stream sout, bool isCrypt = true) {
            bool r = false;
            sin.Seek(0, SeekOrigin.Begin);
            using (LTCompressed ltc = new LTCompressed(sout, LTMode.Write, isCrypt)) {
                int b;
                while ((b = sin.ReadByte()) >= 0) { ltc.WriteByte((byte)b); }
                // Release's result becomes the return value, and it runs before the using block
                // disposes the compressor.
                r = ltc.Release();
            }
            sout.Seek(0, SeekOrigin.Begin);
            return r;
        }

        public static bool ltc2lta(this Stream sin, Stream sout, bool isCrypt = true) {
            bool r = false;
            sin.Seek(0, SeekOrigin.Begin);
            using (LTCompressed ltc = new LTCompressed(sin, LTMode.Read, isCrypt)) {
                byte b = 0;
                while (ltc.ReadByte(ref b)) { sout.WriteByte(b); }
                r = true;
            }
            // The output is rewound so callers get all of it, since Stream.CopyTo reads from the
            // current position.
            sout.Seek(0, SeekOrigin.Begin);
            return r;
        }
    }
}
