/*
 * Routes a file to a converter chosen by its extension, first unpacking the input if it starts
 * with an LZMA signature. Each converter lists one or two extensions and picks a conversion
 * direction from the one it is given. extends finds every concrete converter by reflection and
 * tries those that accept the extension until one succeeds. Compress and Decompress share a stream
 * layout of five coder property bytes, an eight-byte little-endian length and then the LZMA data.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace Mods {
    public abstract class FileConverter {
        protected string[] SupportedExtensions;
        public abstract bool convert(Stream sin, Stream sout, string ext);
        public abstract string extOut(string ext);
        /// <summary>
        /// Lowercases ext before comparing, so ".CFT" matches; a null ext returns false.
        /// </summary>
        public bool IsExtension(string ext) { return ext != null && this.SupportedExtensions.Any(x => x == ext.ToLower()); }
    }
    public class LtcConverter : FileConverter {
        public LtcConverter() { SupportedExtensions = new[] { ".ltc", ".lta" }; }
        public override bool convert(Stream sin, Stream sout, string ext) {
            // string.Contains is a substring test, but convert is reached only after IsExtension,
            // so ext is exactly one of the two entries. ".ltc" selects ltc2lta and ".lta" selects
            // lta2ltc, and extOut names the other extension.
            return !SupportedExtensions.First().Contains(ext.ToLower()) ? sin.lta2ltc(sout, true) : sin.ltc2lta(sout);
        }
        public override string extOut(string ext) { return !SupportedExtensions[0].Contains(ext.ToLower()) ? SupportedExtensions[0] : SupportedExtensions[1]; }
    }
    public class LtbConverter : FileConverter {
        public LtbConverter() { SupportedExtensions = new[] { ".ltb" }; }
        public override bool convert(Stream sin, Stream sout, string ext) { return sin.ltb2lta(sout); }
        public override string extOut(string ext) { return ".lta"; }
    }
    public class CftConverter : FileConverter {
        public CftConverter() { SupportedExtensions = new[] { ".cft", ".csv" }; }
        public override bool convert(Stream sin, Stream sout, string ext) {
            // ".cft" input goes to cft2csv and ".csv" input to csv2cft, and extOut gives the
            // opposite extension.
            return !SupportedExtensions.First().Contains(ext.ToLower()) ? sin.csv2cft(sout) : sin.cft2csv(sout);
        }
        public override string extOut(string ext) { return !SupportedExtensions[0].Contains(ext.ToLower()) ? SupportedExtensions[0] : SupportedExtensions[1]; }
    }
    public class NutConverter : FileConverter {
        public NutConverter() { SupportedExtensions = new[] { ".enc", ".txt" }; }
        public override bool convert(Stream sin, Stream sout, string ext) {
            // Makes the same two-way choice: ".enc" goes to nut2txt and ".txt" to txt2nut.
            return !SupportedExtensions.First().Contains(ext.ToLower()) ? sin.txt2nut(sout, null) : sin.nut2txt(sout, null);
        }
        public override string extOut(string ext) { return !SupportedExtensions[0].Contains(ext.ToLower()) ? SupportedExtensions[0] : SupportedExtensions[1]; }
    }
    public static class extends {
        /// <summary>
        /// getAll returns a deferred LINQ query, so every foreach over xmods scans the loaded
        /// assemblies again and creates new converter instances.
        /// </summary>
        private static IEnumerable<FileConverter> xmods = getAll();
        
        /// <summary>
        /// Paired by position with properties below, so both arrays must keep the same length and
        /// order; for example, DictionarySize pairs with 1 &lt;&lt; 24.
        /// </summary>
        static SevenZip.CoderPropID[] propIDs = { SevenZip.CoderPropID.Algorithm, SevenZip.CoderPropID.DictionarySize, SevenZip.CoderPropID.NumFastBytes, SevenZip.CoderPropID.MatchFinder, SevenZip.CoderPropID.LitContextBits, SevenZip.CoderPropID.LitPosBits, SevenZip.CoderPropID.PosStateBits, };
        static object[] properties = { 2, 1 << 24, 128, "bt4", 3, 0, 2, };

        /// <summary>
        /// Returns false for input that is empty or already passes the lzma check. Any exception
        /// from the encoder is swallowed and also returns false.
        /// </summary>
        public static bool Compress(this Stream sin, Stream sout) {
            bool r = false;
            try {
                sin.Seek(0, SeekOrigin.Begin);
                byte[] b = new byte[5];
                if (sin.Read(b, 0, 5) > 0 && !b.lzma()) {
                    sin.Seek(0, SeekOrigin.Begin);
                    SevenZip.Compression.LZMA.Encoder encoder = new SevenZip.Compression.LZMA.Encoder();
                    BinaryWriter writer = new BinaryWriter(sout);
                    encoder.SetCoderProperties(propIDs, properties);
                    encoder.WriteCoderProperties(sout);
                    // Stores the uncompressed length as eight bytes after the property bytes;
                    // Decompress reads it back as fileLength.
                    writer.Write(sin.Length - sin.Position);
                    encoder.Code(sin, sout, -1, -1, null);
                    sout.Seek(0, SeekOrigin.Begin);
                    r = true;
                }
            }
            catch { }
            return r;
        }

        public static bool Decompress(this Stream sin, Stream sout) {
            bool r = false;
            sin.Seek(0, SeekOrigin.Begin);
            byte[] properties = new byte[5];
            if (sin.Read(properties, 0, 5) > 0 && properties.lzma()) {
                SevenZip.Compression.LZMA.Decoder decoder = new SevenZip.Compression.LZMA.Decoder();
                long fileLength = 0;
                // Assembles the length little-endian, so bytes 00 10 00 00 00 00 00 00 give 4096.
                // Fewer than eight bytes returns false.
                for (int i = 0; i < 8; i++) {
                    int v = sin.ReadByte();
                    if (v < 0) { return r; }
                    fileLength |= ((Int64)v) << (8 * i);
                }
                decoder.SetDecoderProperties(properties);
                long compressedSize = sin.Length - sin.Position;
                try {
                    decoder.Code(sin, sout, compressedSize, fileLength, null);
                    sout.Seek(0, SeekOrigin.Begin);
                }
                catch { return r; }
                return true;
            }
            return r;
        }

        private static bool lzma(this byte[] bytes) { return bytes.Length >= 5 && (bytes[0] == 0x5D && bytes[1] == 0 && bytes[2] == 0 && bytes[3] == 0 && bytes[4] == 1); } //5 bytes -> 93 0 0 0 1

        public static IEnumerable<FileConverter> getAll() {
            return AppDomain.CurrentDomain.GetAssemblies().SelectMany(x => x.GetTypes()).Where(x => typeof(FileConverter).IsAssignableFrom(x) && !x.IsInterface && !x.IsAbstract).Select<Type, object>(Activator.CreateInstance).OfType<FileConverter>();
        }

        /// <summary>
        /// Returns the output extension of the first converter that accepts ext and succeeds, or
        /// null. Decompress rewinds its output, so converters read the unpacked data from the
        /// start. The MemoryStream is disposed on return, so every conversion must finish before
        /// then.
        /// </summary>
        public static string Mods(this Stream sin, Stream sout, string ext) {
            string r = null;
            using (Stream s = new MemoryStream()) {
                if (sin.Decompress(s)) { sin = s; }
                foreach (var mod in xmods) {
                    if (mod.IsExtension(ext) && mod.convert(sin, sout, ext)) { r = mod.extOut(ext); break; }
                }
            }
            return r;
        }

        /// <summary>
        /// Unpacks LZMA input the same way as Mods, then decodes the texture.
        /// </summary>
        public static bool DTXViewer(this Stream sin, Stream sout, bool alpha = true) {
            using (Stream s = new MemoryStream()) {
                if (sin.Decompress(s)) { sin = s; }
                return sin.DTXParse(sout, alpha);
            }
        }
    }
}
