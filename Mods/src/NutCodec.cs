using System;
using System.IO;

namespace Mods {
    public static class NutCodec {
        static byte[] key { get { return new[] { (byte)0x4E, (byte)0x55, (byte)0x54, (byte)0x21 }; } } //NUT!

        /// <summary>
        /// XOR with a repeating key means one call encodes and a second decodes. Byte i uses k[i %
        /// k.Length], so with 4 key bytes, byte 5 uses k[1].
        /// </summary>
        static bool crypt(this Stream sin, Stream sout, byte[] k) {
            bool r = false;
            k = k ?? key;
            sin.Seek(0, SeekOrigin.Begin);
            int b;
            for (long i = 0; (b = sin.ReadByte()) >= 0; i++) {
                sout.WriteByte((byte)(b ^ k[i % k.Length]));
            }
            sout.Seek(0, SeekOrigin.Begin);
            r = true;
            return r;
        }

        public static bool txt2nut(this Stream sin, Stream sout, byte[] key) { return sin.crypt(sout, key); }

        public static bool nut2txt(this Stream sin, Stream sout, byte[] key) { return sin.crypt(sout, key); }
    }
}
