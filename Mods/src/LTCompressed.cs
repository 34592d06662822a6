/*
 * Wraps a stream as an LZSS-compressed byte stream, with all bit-level input and output going
 * through one LTBit built on that stream. The constructor writes or checks a 32-bit version
 * header, so it runs before any byte is read or written. Writing hands each byte to an LZSS
 * encoder, and Release passes the bytes it still holds to the stream. Reading decodes one byte per
 * call, keeping a sliding window and the state of an unfinished repeat span between calls.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Mods {
    /// <summary>
    /// 圧縮ストリーム操作クラス
    /// </summary>
    class LTCompressed : IDisposable {
        // 解凍用のウィンドウ
        byte[] decWnd = new byte[LTDefine.WINDOW_SIZE];

        // 解凍データの残りバイト数
        int decSpanLen;

        // 解凍ウィンドウ参照位置
        int decWndPos;

        // 現在解凍を行っている位置
        int decSpanPos;

        // 圧縮用データ
        LZSS lzss = new LZSS();

        LTBit bit;
        bool disposed = false;

        SafeHandle handle = new Microsoft.Win32.SafeHandles.SafeFileHandle(IntPtr.Zero, true);

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="stream">データストリーム</param>
        /// <param name="mode">読み込みか書き込みか</param>
        /// <param name="isCrypt">暗号化・複合化を行うか</param>
        public LTCompressed(Stream stream, LTMode mode, bool isCrypt = false) {
            // The header code, ReadByte and the LZSS encoder all use this one LTBit, so header
            // bits and data bits follow each other on the same stream.
            this.bit = new LTBit(stream, mode, isCrypt);

            if (mode == LTMode.Write) {
                // ※ 書き換えるときは解凍側も直すこと
                int len = sizeof(int) * 8;
                // Bits go out most significant first: for i = 1 the mask is 1 << 31, and for i =
                // 32 it is 1 << 0. The read loop below must use the same order.
                for (int i = 1; i <= len; i++) {
                    bit.SetBit((LTDefine.CURR_FILE_VERSION & (1 << (len - i))) == 0 ? (byte)0 : (byte)1);
                }
            } else {
                int file_ver_check = 0;
                // ※ 書き換えるときは解凍側も直すこと
                for (int i = 0; i < sizeof(int) * 8; i++) {
                    byte buff = 0;
                    bit.GetBit(ref buff);
                    // Shifting left before setting each bit rebuilds the value most significant
                    // bit first, matching the write loop.
                    file_ver_check <<= 1;
                    if (buff != 0) {
                        file_ver_check |= 1;
                    }
                }
                // A mismatch throws before any decoding state is set.
                if (file_ver_check != LTDefine.CURR_FILE_VERSION) {
                    // バージョンチェックエラー
                    throw new InvalidDataException("file version " + file_ver_check);
                }

                decSpanLen = 0;
                // The window is filled from position 1, and an offset of 0 is treated as the end
                // marker in ReadByte.
                decWndPos = 1;
            }
        }

        /// <summary>
        /// 圧縮ファイルから1Byteを取り出す
        /// </summary>
        /// <param name="ret">1byteの取得先</param>
        /// <returns>
        /// true : 成功
        /// false: ストリーム取得失敗
        /// </returns>
        public bool ReadByte(ref byte ret) {
            // リピートな文字列じゃない
            if (this.decSpanLen == 0) {
                // A flag of 0 starts a repeat span and any other value a literal byte. If the flag
                // cannot be read, the input has ended.
                byte flag = 0;

                // 圧縮かどうかのフラグ取得
                if (!bit.GetBit(ref flag)) {
                    // ファイル終端
                    return false;
                }

                if (flag == 0) {
                    // リピート文字列
                    // リピート文字列の始まる参照位置取得
                    byte buff = 0;
                    this.decSpanPos = 0;
                    // The offset is read most significant bit first, so the bits 1, 0, 1 give 5.
                    for (int i = 0; i < LTDefine.NUM_OFFSET_BITS; i++) {
                        this.decSpanPos <<= 1;
                        bit.GetBit(ref buff);
                        if (buff != 0)
                            this.decSpanPos |= 1;
                    }

                    // Offset 0 is never a span source, so it can mark the end of the data.
                    if (this.decSpanPos == 0) {
                        // 終端マーカー
                        return false;
                    }

                    // リピート文字列長取得
                    this.decSpanLen = 0;
                    // The stored length is then raised by BREAK_EVEN_POINT + 1. With a
                    // BREAK_EVEN_POINT of 2, a stored 0 gives a span of 3 bytes.
                    for (int i = 0; i < LTDefine.NUM_LENGTH_BITS; i++) {
                        this.decSpanLen <<= 1;
                        bit.GetBit(ref buff);
                        if (buff != 0)
                            this.decSpanLen |= 1;
                    }

                    // 最隣点の調整
                    this.decSpanLen += LTDefine.BREAK_EVEN_POINT + 1;
                }
                else {
                    // 非リピート文字列
                    // 1byte取得
                    ret = 0;
                    byte buff = 0;
                    // A literal is 8 bits, most significant first. It goes into the window so that
                    // later spans can copy it.
                    for (int i = 0; i < sizeof(byte) * 8; i++) {
                        ret = (byte)(ret << 1);
                        bit.GetBit(ref buff);

                        if (buff != 0)
                            ret |= 1;
                    }

                    // ウィンドウ書き込み
                    this.decWnd[this.decWndPos] = ret;
                    this.decWndPos = LTDefine.WINDOW_POS(this.decWndPos + 1);
                    return true;
                }
            }

            // 圧縮文字列
            ret = this.decWnd[this.decWndPos] = this.decWnd[this.decSpanPos];
            // The returned byte was also written at decWndPos, so a span whose source overlaps its
            // own output still reads the bytes it has just written.
            this.decSpanPos = LTDefine.WINDOW_POS(this.decSpanPos + 1);
            this.decWndPos = LTDefine.WINDOW_POS(this.decWndPos + 1);
            // A call that has just read a span header also ends here, so it already returns the
            // span's first byte. At 0 the next call reads a new flag.
            this.decSpanLen--;
            return true;
        }

        /// <summary>
        /// 圧縮を行い1Byteを格納する。
        /// 圧縮はLZSS法を用いて行う
        /// </summary>
        /// <param name="data">格納するbyte</param>
        /// <returns>
        /// true: 成功
        /// false: 失敗
        /// </returns>
        public bool WriteByte(byte data) {
            return this.lzss.AddByte(bit, data);
        }

        /// <summary>
        /// 残りのバイトを圧縮して格納する。
        /// </summary>
        public bool Release() {
            // Call this after the last WriteByte, or bytes still held by the encoder never reach
            // the stream.
            return this.lzss.FlushLookAhead(bit);
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the handle field is disposed, and only on the disposing path. The flag makes
        /// repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (this.disposed)
                return;

            if (disposing) {
                this.handle.Dispose();
            }

            this.disposed = true;
        }
    }
};
