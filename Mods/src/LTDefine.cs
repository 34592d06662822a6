using System;
using System.IO;

namespace Mods {
    /// <summary>
    /// 圧縮ファイルの定数
    /// </summary>
    static class LTDefine {
        // ウィンドウ位置のビット数
        public const int NUM_OFFSET_BITS = 12;

        // リピート文字列長のビット数
        public const int NUM_LENGTH_BITS = 4;

        // ウィンドウサイズ
        public const int WINDOW_SIZE = 1 << NUM_OFFSET_BITS;

        // これより長い一致だけを圧縮する (1 + 12 + 4) / 9
        public const int BREAK_EVEN_POINT = (1 + NUM_OFFSET_BITS + NUM_LENGTH_BITS) / 9;

        // 先読みバッファのサイズ (一致の最大長)
        public const int LOOK_AHEAD_SIZE = (1 << NUM_LENGTH_BITS) + BREAK_EVEN_POINT;

        // ファイルバージョン
        public const int CURR_FILE_VERSION = 1;

        // 暗号化キー
        public const byte CRYPT_KEY = 0x5A;

        /// <summary>
        /// Wraps into 0..4095, which works only while WINDOW_SIZE is a power of two: 4097 gives 1.
        /// </summary>
        public static int WINDOW_POS(int pos) { return pos & (WINDOW_SIZE - 1); }
    }

    /// <summary>
    /// 読み込みか書き込みか
    /// </summary>
    enum LTMode { Read, Write }

    /// <summary>
    /// ビット単位の読み書き (上位ビットから)
    /// </summary>
    class LTBit {
        Stream stream;
        bool isCrypt;
        byte buff;
        int mask = 0x80;

        public LTBit(Stream stream, LTMode mode, bool isCrypt) {
            this.stream = stream;
            this.isCrypt = isCrypt;
            // Read mode starts with mask 0 so the first GetBit loads a byte.
            if (mode == LTMode.Read) { this.mask = 0; }
        }

        public void SetBit(byte bit) {
            if (bit != 0) { this.buff |= (byte)this.mask; }
            if ((this.mask >>= 1) == 0) { Flush(); }
        }

        public bool GetBit(ref byte bit) {
            if (this.mask == 0) {
                int v = this.stream.ReadByte();
                if (v < 0) { return false; } // データ終端
                this.buff = this.isCrypt ? (byte)(v ^ LTDefine.CRYPT_KEY) : (byte)v;
                this.mask = 0x80;
            }
            bit = (this.buff & this.mask) != 0 ? (byte)1 : (byte)0;
            this.mask >>= 1;
            return true;
        }

        /// <summary>
        /// 書きかけのバイトを出力する
        /// </summary>
        public void Flush() {
            // A partial byte is padded with zero bits; nothing is written when no bits are
            // pending.
            if (this.mask != 0x80) {
                this.stream.WriteByte(this.isCrypt ? (byte)(this.buff ^ LTDefine.CRYPT_KEY) : this.buff);
                this.buff = 0;
                this.mask = 0x80;
            }
        }
    }

    /// <summary>
    /// LZSS 圧縮。LTCompressed.ReadByte が読む形でトークンを書き込む
    /// </summary>
    class LZSS {
        /// <summary>
        /// Twice the window, so up to 4096 bytes of history and the look-ahead never overwrite each
        /// other; positions are serial numbers and &amp; MASK picks the slot.
        /// </summary>
        const int MASK = LTDefine.WINDOW_SIZE * 2 - 1;

        // 履歴と先読みのデータ (通し番号 & MASK)
        byte[] data = new byte[LTDefine.WINDOW_SIZE * 2];

        // 2バイトごとの最新の通し番号と、同じ2バイトの一つ前の通し番号
        int[] head = new int[1 << 16];
        /// <summary>
        /// head is keyed by the exact pair of bytes, and prev links each window slot to the
        /// previous position with the same pair.
        /// </summary>
        int[] prev = new int[LTDefine.WINDOW_SIZE];

        // 次に書き込む位置、受け取った終わり、ハッシュ登録済みの位置
        int cur, end, inserted;

        public LZSS() {
            for (int i = 0; i < head.Length; i++) { head[i] = -1; }
        }

        public bool AddByte(LTBit bit, byte b) {
            this.data[this.end++ & MASK] = b;
            if (this.end - this.cur >= LTDefine.LOOK_AHEAD_SIZE) { Encode(bit); }
            return true;
        }

        public bool FlushLookAhead(LTBit bit) {
            while (this.cur < this.end) { Encode(bit); }
            // 終端マーカー
            bit.SetBit(0);
            // The end marker is flag 0 and a zero offset with no length bits; ReadByte stops right
            // after the offset.
            SetBits(bit, 0, LTDefine.NUM_OFFSET_BITS);
            bit.Flush();
            return true;
        }

        int Hash(int pos) { return this.data[pos & MASK] << 8 | this.data[(pos + 1) & MASK]; }

        void Encode(LTBit bit) {
            while (this.inserted < this.cur && this.inserted + 1 < this.end) {
                int h = Hash(this.inserted);
                this.prev[this.inserted & (LTDefine.WINDOW_SIZE - 1)] = this.head[h];
                this.head[h] = this.inserted++;
            }

            // ウィンドウ内の最長一致 (ウィンドウ位置 0 は終端マーカーなので使わない)
            int max = Math.Min(LTDefine.LOOK_AHEAD_SIZE, this.end - this.cur), bestLen = 0, bestPos = 0;
            // max > 1 also guarantees that the second byte Hash(cur) reads has arrived.
            if (max > LTDefine.BREAK_EVEN_POINT) {
                // The distance limit keeps matches inside the decoder's 4096-byte window and ends
                // the walk at stale links.
                for (int j = this.head[Hash(this.cur)]; j >= 0 && this.cur - j < LTDefine.WINDOW_SIZE; j = this.prev[j & (LTDefine.WINDOW_SIZE - 1)]) {
                    // Position j decodes at slot j + 1, and slot 0 would read as the end marker,
                    // so j = 4095, 8191 and so on are skipped.
                    if (LTDefine.WINDOW_POS(j + 1) == 0) { continue; }
                    int len = 0;
                    // A match may run past cur into the look-ahead; the decoder's byte-by-byte
                    // copy reproduces it.
                    while (len < max && this.data[(j + len) & MASK] == this.data[(this.cur + len) & MASK]) { len++; }
                    if (len > bestLen) {
                        bestLen = len; bestPos = LTDefine.WINDOW_POS(j + 1);
                        if (len == max) { break; }
                    }
                }
            }

            if (bestLen > LTDefine.BREAK_EVEN_POINT) {
                bit.SetBit(0);
                SetBits(bit, bestPos, LTDefine.NUM_OFFSET_BITS);
                // bestLen 17 is stored as 15, the largest 4-bit value.
                SetBits(bit, bestLen - LTDefine.BREAK_EVEN_POINT - 1, LTDefine.NUM_LENGTH_BITS);
                this.cur += bestLen;
            } else {
                bit.SetBit(1);
                SetBits(bit, this.data[this.cur & MASK], 8);
                this.cur++;
            }
        }

        static void SetBits(LTBit bit, int value, int count) {
            for (int i = count - 1; i >= 0; i--) { bit.SetBit((byte)((value >> i) & 1)); }
        }
    }
}
