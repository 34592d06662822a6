/*
 * Converts between comma-separated text and a binary table in which every byte is XORed with 0x10.
 * csv2cft reads records through csv: the first record gives column names, the second gives numeric
 * column types, and the rest are data rows whose first cell is an int32 id. It writes the header,
 * the name slots, the type block and the rows, then seeks back to fill in the column and row
 * counts. cft2csv checks the two-byte header, reads those counts and writes the same three parts
 * back as text. Both need seekable streams.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace Mods { 
    public static class CftCodec {
        /// <summary>
        /// XOR with this mask is its own inverse, so crypt both encodes and decodes.
        /// </summary>
        const byte key = 0x10;
        const byte space = 0x20;
        /// <summary>
        /// Returns a fresh array on each access because the array overload of crypt masks its
        /// argument in place.
        /// </summary>
        static byte[] header { get { return new[] { (byte)0x73, (byte)0x75 }; } } //su
        static byte[] footer { get { return new[] { (byte)0x45, (byte)0x4E, (byte)0x44 }; } } //END

        /// <summary>
        /// The column count sits at 6 and the row count at 10. Names start at 14 in 64-byte slots,
        /// so (0x200E - 14) / 64 = 128 names fit before the type block. (0x220E - 0x200E) / 4 = 128
        /// int32 types fit before the rows.
        /// </summary>
        static class offset
        {
            public static int columnCount { get { return 0x06; } }
            public static int rowCount { get { return 0x0a; } }
            public static int columnName { get { return 0x0e; } }
            public static int columnDistance { get { return 0x40; } }
            public static int columnType { get { return 0x200E; } }
            public static int RowsOffset { get { return 0x220E; } }
        }

#region Helpers
        static byte[] crypt(this byte[] val) {
            for (int i = 0; i < val.Length; i++) {
                val[i] = crypt(val[i]);
            }
            return val;
        }
        /// <summary>
        /// The parameter is a copy, so only the returned value is masked.
        /// </summary>
        static byte crypt(this byte val) { return val ^= key; }

        /// <summary>
        /// Seeks to the start itself, so the reader's position does not matter; a stream shorter
        /// than two bytes fails the length test instead of throwing.
        /// </summary>
        static bool flag(this BinaryReader reader) {
            reader.BaseStream.Seek(0, SeekOrigin.Begin); byte[] x = reader.ReadBytes(2); //'su'
            return x.Length >= 2 && x[0] == header[0].crypt() && x[1] == header[1].crypt();
        }
#endregion
#region Csv2CFT
        /// <summary>
        /// Never returns false, because malformed input throws instead. Non-numeric text in an int
        /// or float cell fails in Convert, and a data row with more cells than the types line fails
        /// on the columns index.
        /// </summary>
        public static bool csv2cft(this Stream sin, Stream sout, char delimiter = ',') {
            StreamReader reader = new StreamReader(sin, Encoding.UTF8);
            // Nothing has been read through the StreamReader yet, so rewinding its base stream
            // makes parsing start at byte zero.
            reader.BaseStream.Seek(0, SeekOrigin.Begin); //skip to first character
            List<string> row; List<int> columns = new List<int>();
            int cRow = 0, cCol;

            BinaryWriter writer = new BinaryWriter(sout);
            writer.Write(crypt(header));
            writer.Write(crypt(BitConverter.GetBytes(0)));
            // These plain zeros only reserve the count fields at 6 and 10; masked counts overwrite
            // them once all records are read.
            writer.Write(BitConverter.GetBytes(0));
            writer.Write(BitConverter.GetBytes(0));

            while ((row = reader.csv(delimiter)) != null && ++cRow > 0) {
                cCol = 0; // rows starts with index
                // Runs once, before the first cell of line two or line three. It pads unused name
                // slots or type entries with masked zeros so each block starts at its fixed
                // offset: three names end at 14 + 3 * 64 = 206, and the zeros fill up to 0x200E.
                // With no data lines the type block is not padded and the footer follows it
                // directly.
                if (cRow == 2) {
                    while (writer.BaseStream.Position < offset.columnType) { writer.Write(crypt((byte)0)); }
                } else if (cRow == 3) {
                    while (writer.BaseStream.Position < offset.RowsOffset) { writer.Write(crypt((byte)0)); }
                }
                foreach (string cell in row) {
                    if (cRow == 1) { // columns
                        // The first cell is skipped; cft2csv writes the row count in that place.
                        if (cCol++ > 0) {
                            writer.Write(crypt(Encoding.ASCII.GetBytes(cell)));
                            writer.Write(crypt((byte)0));
                            // A name such as "Name" fills its slot with 4 bytes, a terminator and
                            // 59 spaces.
                            for (int i = 0; i < offset.columnDistance - (cell.Length + 1); i++) {
                                writer.Write(crypt(space));
                            }
                        }
                    } else if (cRow == 2) { //column type
                        // The first type cell is not written, but type 0 is recorded so that
                        // columns[0] matches the id cell, which is then written as int32. As a
                        // result columns.Count is one more than the number of names.
                        if (cCol++ > 0) {
                            columns.Add(Convert.ToInt32(cell));
                            writer.Write(crypt(BitConverter.GetBytes(columns.Last())));
                        } else { columns.Add(0); }
                    } else { // rows
                        int ct;
                        if ((ct = columns[cCol++]) == 0) { // int32
                            writer.Write(crypt(BitConverter.GetBytes(Convert.ToInt32(cell))));
                        } else if (ct == 1) { // string
                            // "Hi" is stored as the int16 count 4 followed by four UTF-16 bytes,
                            // and an empty cell stores only a zero count. Convert.ToInt16 throws
                            // when a string exceeds 32767 bytes.
                            if (cell.Length > 0) {
                                byte[] b = Encoding.Unicode.GetBytes(cell);
                                writer.Write(crypt(BitConverter.GetBytes(Convert.ToInt16(b.Length))));
                                writer.Write(crypt(b));
                            } else {
                                writer.Write(crypt(BitConverter.GetBytes((Int16)0)));
                            }
                        } else if (ct == 2 || ct == 3) { //int,bool32
                            writer.Write(crypt(BitConverter.GetBytes(Convert.ToInt32(cell))));
                        } else if (ct == 4 || ct == 5) { //float
                            // Invariant culture parses "1.5" the same way under every locale,
                            // matching the invariant formatting in cft2csv.
                            writer.Write(crypt(BitConverter.GetBytes(Convert.ToSingle(cell, CultureInfo.InvariantCulture))));
                        }
                    }
                }
            }
            // The footer is "END", 61 spaces and a zero byte, all masked.
            writer.Write(crypt(footer)); //end of CFT
            for (int i = 0; i < offset.columnDistance - footer.Length; i++) {
                writer.Write(crypt(space));
            }
            writer.Write(crypt((byte)0));
            // The subtractions drop the id column and the names and types lines: five data lines
            // give cRow 7, which is stored as 5.
            writer.BaseStream.Seek(offset.columnCount, SeekOrigin.Begin);
            writer.Write(crypt(BitConverter.GetBytes(columns.Count-1)));
            writer.BaseStream.Seek(offset.rowCount, SeekOrigin.Begin);
            writer.Write(crypt(BitConverter.GetBytes(cRow - 2)));
            // Leaves sout open and rewound for the caller.
            writer.BaseStream.Seek(0, SeekOrigin.Begin);
            return true;
        }

        /// <summary>
        /// Returns one record's fields, or null when the stream is already at its end. Delimiters
        /// and line breaks inside qualifiers stay as text, and a doubled qualifier there yields one
        /// quote: a,"b,c","""" gives a, then b,c, then ".
        /// </summary>
        static List<string> csv(this StreamReader reader, char delimiter = ',', char qualifier = '"') {
            List<string> fields = new List<string>();
            List<char> line = new List<char>();
            bool q = false;

            while (reader.Peek() != -1) {
                char c = (char)reader.Read();
                if (c == delimiter) {
                    if (q) { line.Add(c); } else { fields.Add(String.Concat(line)); line = new List<char>(); }
                } else if (c == '\n' || c == '\r') {
                    if (q) {
                        line.Add(c);
                    } else {
                        // A CR LF pair ends one record, not two. Peek's -1 cast to char never
                        // equals '\n'.
                        if (c == '\r' && (char)reader.Peek() == '\n') { reader.Read(); }
                        fields.Add(String.Concat(line)); line = new List<char>(); return fields;
                    }
                } else if (c == qualifier) {
                    if (q) {
                        if ((char)reader.Peek() == qualifier) {
                            reader.Read();
                            line.Add(c);
                        } else { q = false; }
                    } else {
                        q = true;
                    }
                } else { line.Add(c); }
                // A final record without a trailing line break is still returned.
                if (reader.Peek() == -1) { fields.Add(String.Concat(line)); line = null; return fields; } //eof
            }
            return null;
        }
#endregion

#region CFT2Csv
        /// <summary>
        /// Writes the row count as the first cell of the names line, an empty first cell on the
        /// types line, and each row's id first. Returns false on a header mismatch or when there
        /// are more than 128 columns.
        /// </summary>
        public static bool cft2csv(this Stream sin, Stream sout, char delimiter = ',') {
            bool r = false;
            BinaryReader reader = new BinaryReader(sin);
            if (reader.flag()) {
                reader.BaseStream.Seek(offset.columnCount, SeekOrigin.Begin);
                // The count is read as unsigned, so a negative stored value exceeds the limit
                // check instead of giving a negative loop bound.
                uint cCol = BitConverter.ToUInt32(reader.ReadBytes(4).crypt(), 0);
                uint cRow = BitConverter.ToUInt32(reader.ReadBytes(4).crypt(), 0);
                if (cCol > (offset.columnType - offset.columnName) / offset.columnDistance || cCol > (offset.RowsOffset - offset.columnType) / 4) {
                    return r;
                }
                StreamWriter writer = new StreamWriter(sout, Encoding.UTF8);
                writer.Write(cRow);

                for (long i = 0; i < cCol; i++) {
                    reader.BaseStream.Seek(offset.columnName + (i * offset.columnDistance), SeekOrigin.Begin);
                    writer.Write(delimiter);
                    byte sByte;
                    while ((sByte = reader.ReadByte().crypt()) != 0) { writer.Write((char)sByte); }
                }
                writer.Write(Environment.NewLine);

                reader.BaseStream.Seek(offset.columnType, SeekOrigin.Begin);
                List<int> types = new List<int>();
                for (int i = 0; i < cCol; i++) {
                    writer.Write(delimiter);
                    int t = BitConverter.ToInt32(reader.ReadBytes(4).crypt(), 0);
                    types.Add(t);
                    writer.Write(t);
                }

                reader.BaseStream.Seek(offset.RowsOffset, SeekOrigin.Begin);
                int id, type;
                // Stops after cRow rows, or earlier when an id of -1 is read.
                for (int i = 0; i++ < cRow && (id = BitConverter.ToInt32(reader.ReadBytes(4).crypt(), 0)) != -1;) {
                    writer.Write(Environment.NewLine);
                    writer.Write(id);
                    for (int ii = 0; ii < cCol; ii++) {
                        writer.Write(delimiter);
                        if ((type = types[ii]) == 1) {
                            int length = BitConverter.ToInt16(reader.ReadBytes(2).crypt(), 0);
                            if (length != 0) {
                                string s = Encoding.Unicode.GetString(reader.ReadBytes(length).crypt());
                                // Quotes any value that csv would otherwise split and doubles
                                // inner quotes, so a"b becomes "a""b".
                                if (s.Contains(delimiter) || s.Contains('"') || s.Contains('\r') || s.Contains('\n')) {
                                    s = String.Format("\"{0}\"", Regex.Replace(s, "\"", "\"\""));
                                }
                                writer.Write(s);
                            }
                        } else if (type == 2 || type == 3) {
                            writer.Write(BitConverter.ToInt32(reader.ReadBytes(4).crypt(), 0));
                        } else if (type == 4 || type == 5) {
                            writer.Write(BitConverter.ToSingle(reader.ReadBytes(4).crypt(), 0).ToString(CultureInfo.InvariantCulture));
                        }
                    }
                }
                // StreamWriter buffers its output, so Flush is needed; disposing the writer would
                // also close sout.
                writer.Flush();
                writer.BaseStream.Seek(0, SeekOrigin.Begin);
                r = true;
            }
            return r;
        }
#endregion
    }
}
