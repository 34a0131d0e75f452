/*
 * Implements XSalsa20-Poly1305 secretbox sealing and opening by hand, then wraps it in the
 * stored-settings formats. Seal and Open derive a subkey with HSalsa from the first 16 nonce bytes
 * and build a Salsa20 keystream from the last 8. The first 32 keystream bytes key Poly1305, and
 * the rest are XORed with the data. SymEncrypt adds a version byte and a random nonce, SymDecrypt
 * also accepts a bare box, and the string helpers add a two-character prefix and Base64.
 * MachineKey derives the key from this PC's MachineGuid.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace QuareVik {
    // RustDesk/libsodium 호환 암호화 (secretbox = XSalsa20-Poly1305).
    //   - 대칭키 암호(00): crypto_secretbox, 키 = MachineGuid의 앞 32바이트
    //   - 보존형 새 ID(01): 그 안을 한 겹 더 암호화, 키 = MachineGuid의 GUID 글자 32글자
    internal static class RdCrypt {
        static uint Rot(uint a, int b) { return (a << b) | (a >> (32 - b)); }
        static uint Le(byte[] b, int i) { return (uint)(b[i] | (b[i + 1] << 8) | (b[i + 2] << 16) | (b[i + 3] << 24)); }
        static void Put(uint v, byte[] o, int i) { o[i] = (byte)v; o[i + 1] = (byte)(v >> 8); o[i + 2] = (byte)(v >> 16); o[i + 3] = (byte)(v >> 24); }

        /// <summary>
        /// Runs ten double rounds. The first four lines mix columns and the last four mix rows, and
        /// every addition wraps modulo 2^32.
        /// </summary>
        static void Rounds(uint[] x) {
            for (int i = 0; i < 20; i += 2) {
                x[4] ^= Rot(x[0] + x[12], 7); x[8] ^= Rot(x[4] + x[0], 9); x[12] ^= Rot(x[8] + x[4], 13); x[0] ^= Rot(x[12] + x[8], 18);
                x[9] ^= Rot(x[5] + x[1], 7); x[13] ^= Rot(x[9] + x[5], 9); x[1] ^= Rot(x[13] + x[9], 13); x[5] ^= Rot(x[1] + x[13], 18);
                x[14] ^= Rot(x[10] + x[6], 7); x[2] ^= Rot(x[14] + x[10], 9); x[6] ^= Rot(x[2] + x[14], 13); x[10] ^= Rot(x[6] + x[2], 18);
                x[3] ^= Rot(x[15] + x[11], 7); x[7] ^= Rot(x[3] + x[15], 9); x[11] ^= Rot(x[7] + x[3], 13); x[15] ^= Rot(x[11] + x[7], 18);
                x[1] ^= Rot(x[0] + x[3], 7); x[2] ^= Rot(x[1] + x[0], 9); x[3] ^= Rot(x[2] + x[1], 13); x[0] ^= Rot(x[3] + x[2], 18);
                x[6] ^= Rot(x[5] + x[4], 7); x[7] ^= Rot(x[6] + x[5], 9); x[4] ^= Rot(x[7] + x[6], 13); x[5] ^= Rot(x[4] + x[7], 18);
                x[11] ^= Rot(x[10] + x[9], 7); x[8] ^= Rot(x[11] + x[10], 9); x[9] ^= Rot(x[8] + x[11], 13); x[10] ^= Rot(x[9] + x[8], 18);
                x[12] ^= Rot(x[15] + x[14], 7); x[13] ^= Rot(x[12] + x[15], 9); x[14] ^= Rot(x[13] + x[12], 13); x[15] ^= Rot(x[14] + x[13], 18);
            }
        }

        /// <summary>
        /// The fixed constant words sit on the diagonal (0, 5, 10, 15). The key fills words 1–4 and
        /// 11–14, and in16 fills words 6–9. Le throws if the key is shorter than 32 bytes or in16
        /// shorter than 16.
        /// </summary>
        static uint[] State(byte[] key, byte[] in16) {
            uint[] k = new uint[16];
            k[0] = 0x61707865; k[5] = 0x3320646e; k[10] = 0x79622d32; k[15] = 0x6b206574;
            for (int i = 0; i < 4; i++) {
                k[1 + i] = Le(key, i * 4); k[11 + i] = Le(key, 16 + i * 4); k[6 + i] = Le(in16, i * 4);
            }
            return k;
        }

        /// <summary>
        /// Unlike Stream, HSalsa does not add the input back after the rounds. It keeps the
        /// diagonal words and words 6–9, the positions that held the constants and the input.
        /// </summary>
        static byte[] HSalsa(byte[] key, byte[] in16) {
            uint[] x = State(key, in16);
            Rounds(x);
            byte[] o = new byte[32];
            int[] idx = { 0, 5, 10, 15, 6, 7, 8, 9 };
            for (int i = 0; i < 8; i++) Put(x[idx[i]], o, i * 4);
            return o;
        }

        /// <summary>
        /// Each 16-byte input is the 8-byte nonce followed by a little-endian block counter
        /// starting at 0. Each 64-byte output is the input state added to the permuted state. For
        /// len 37 one block is made and 37 bytes are kept; for len 100 the second block supplies
        /// 36.
        /// </summary>
        static byte[] Stream(byte[] key, byte[] nonce8, int len) {
            byte[] o = new byte[len];
            byte[] block = new byte[16];
            Array.Copy(nonce8, block, 8);
            ulong counter = 0;
            for (int pos = 0; pos < len; ) {
                for (int i = 0; i < 8; i++) block[8 + i] = (byte)(counter >> (8 * i));
                uint[] init = State(key, block);
                uint[] x = (uint[])init.Clone();
                Rounds(x);
                byte[] kb = new byte[64];
                for (int i = 0; i < 16; i++) Put(init[i] + x[i], kb, i * 4);
                Array.Copy(kb, 0, o, pos, Math.Min(64, len - pos));
                pos += 64; counter++;
            }
            return o;
        }

        /// <summary>
        /// The two spare bytes keep the top byte zero, so BigInteger never reads the value as
        /// negative. hibit sets the byte just past the data, which adds 2^(8·len).
        /// </summary>
        static BigInteger LeNum(byte[] b, int off, int len, bool hibit) {
            byte[] t = new byte[len + 2];
            Array.Copy(b, off, t, 0, len);
            if (hibit) t[len] = 1;
            return new BigInteger(t);
        }

        static byte[] Poly(byte[] k32, byte[] m) {
            byte[] rb = new byte[16];
            Array.Copy(k32, rb, 16);
            // Clamps r by clearing the top four bits of bytes 3, 7, 11 and 15 and the low two bits
            // of bytes 4, 8 and 12.
            rb[3] &= 15; rb[7] &= 15; rb[11] &= 15; rb[15] &= 15;
            rb[4] &= 252; rb[8] &= 252; rb[12] &= 252;
            BigInteger r = LeNum(rb, 0, 16, false);
            BigInteger s = LeNum(k32, 16, 16, false);
            BigInteger p = BigInteger.Pow(2, 130) - 5;
            BigInteger acc = 0;
            // A shorter final chunk also gets its 1 just above its last byte. An empty message
            // leaves acc at 0, so the tag is s.
            for (int i = 0; i < m.Length; i += 16) {
                int len = Math.Min(16, m.Length - i);
                acc = ((acc + LeNum(m, i, len, true)) * r) % p;
            }
            // The result may serialize to fewer than 16 bytes or carry a 17th sign byte, so at
            // most 16 bytes are copied into a zeroed array.
            acc = (acc + s) % BigInteger.Pow(2, 128);
            byte[] t = acc.ToByteArray();
            byte[] o = new byte[16];
            Array.Copy(t, o, Math.Min(16, t.Length));
            return o;
        }

        /// <summary>
        /// The output is the 16-byte tag followed by the ciphertext, 16 bytes longer than m. The
        /// tag covers only the ciphertext.
        /// </summary>
        public static byte[] Seal(byte[] m, byte[] nonce24, byte[] key) {
            byte[] subkey = HSalsa(key, Sub(nonce24, 0, 16));
            byte[] block = Stream(subkey, Sub(nonce24, 16, 8), 32 + m.Length);
            byte[] c = new byte[m.Length];
            for (int i = 0; i < m.Length; i++) c[i] = (byte)(m[i] ^ block[32 + i]);
            byte[] tag = Poly(Sub(block, 0, 32), c);
            byte[] o = new byte[16 + c.Length];
            Array.Copy(tag, o, 16); Array.Copy(c, 0, o, 16, c.Length);
            return o;
        }

        /// <summary>
        /// Returns null for a box shorter than a tag or for any tag mismatch. All 16 byte
        /// differences are ORed together before the single check, and decryption runs only after
        /// the tag matches.
        /// </summary>
        public static byte[] Open(byte[] box, byte[] nonce24, byte[] key) {
            if (box.Length < 16) return null;
            byte[] c = Sub(box, 16, box.Length - 16);
            byte[] subkey = HSalsa(key, Sub(nonce24, 0, 16));
            byte[] block = Stream(subkey, Sub(nonce24, 16, 8), 32 + c.Length);
            byte[] tag = Poly(Sub(block, 0, 32), c);
            int d = 0;
            for (int i = 0; i < 16; i++) d |= tag[i] ^ box[i];
            if (d != 0) return null;
            byte[] m = new byte[c.Length];
            for (int i = 0; i < c.Length; i++) m[i] = (byte)(c[i] ^ block[32 + i]);
            return m;
        }

        static byte[] Sub(byte[] b, int off, int len) {
            byte[] o = new byte[len];
            Array.Copy(b, off, o, 0, len);
            return o;
        }

        // MachineGuid 문자열 → 비밀키: crypto_secretbox_KEYBYTES(32) 길이로 자르거나 0으로 채운다
        public static byte[] KeyFromUuid(string uuid) {
            // A 36-character GUID string gives 36 UTF-8 bytes, so its last four characters are
            // dropped.
            byte[] u = Encoding.UTF8.GetBytes(uuid);
            byte[] k = new byte[32];
            Array.Copy(u, k, Math.Min(32, u.Length));
            return k;
        }

        public static byte[] SymEncrypt(byte[] data, byte[] key) {
            byte[] nonce = new byte[24];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(nonce);
            byte[] b = Seal(data, nonce, key);
            // The layout is byte 1, then the 24-byte nonce, then the box. A 5-byte input gives 25
            // + 16 + 5 = 46 bytes.
            byte[] o = new byte[25 + b.Length];
            o[0] = 1; Array.Copy(nonce, 0, o, 1, 24); Array.Copy(b, 0, o, 25, b.Length);
            return o;
        }

        public static byte[] SymDecrypt(byte[] data, byte[] key) {
            // 41 bytes is the smallest versioned form: a version byte, 24 nonce bytes and a
            // 16-byte tag. If that form fails to open, the whole input is retried as a bare box
            // with a zero nonce.
            if (data.Length >= 41 && data[0] == 1) {
                byte[] m = Open(Sub(data, 25, data.Length - 25), Sub(data, 1, 24), key);
                if (m != null) return m;
            }
            return Open(data, new byte[24], key);
        }

        public static string EncStr00(byte[] plain, byte[] key) {
            return "00" + Convert.ToBase64String(SymEncrypt(plain, key));
        }

        // 보존형 새 ID 글자: 00<ID>를 비밀키로 한 번 더 암호화한다.
        public static string PermanentH1Storage(byte[] h1, byte[] key) {
            // The inner "00" value is only Base64 of h1, and only the outer layer is sealed. The
            // "01" prefix makes DecStr00 reject the result.
            string id00 = "00" + Convert.ToBase64String(h1);
            return "01" + Convert.ToBase64String(SymEncrypt(Encoding.UTF8.GetBytes(id00), key));
        }

        public static byte[] DecStr00(string s, byte[] key) {
            if (s == null || !s.StartsWith("00")) return null;
            // Bad Base64 and a failed open both give null.
            try { return SymDecrypt(Convert.FromBase64String(s.Substring(2)), key); } catch { return null; }
        }

        public static byte[] MachineKey() {
            // The 64-bit view is opened explicitly so a 32-bit process reads the same MachineGuid
            // and not a redirected one.
            using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey k = b.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) {
                string v = k == null ? null : k.GetValue("MachineGuid") as string;
                if (string.IsNullOrEmpty(v)) throw new InvalidOperationException("이 PC의 엔진 암호화 키를 읽지 못했습니다");
                return KeyFromUuid(v);
            }
        }
    }
}
