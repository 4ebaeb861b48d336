// Stand-in for the native engine's GIF encoder: a GIF89a file that loops, one image per frame,
// coloured through a fixed 256-colour palette (3 bits red, 3 green, 2 blue) and LZW-compressed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FBEngine
{
    public class GifWriter : IDisposable
    {
        private FileStream fs;
        private BinaryWriter bw;
        private int i32Width;
        private int i32Height;

        public GifWriter(string sPath, int i32Width, int i32Height)
        {
            this.i32Width = i32Width;
            this.i32Height = i32Height;
            fs = new FileStream(sPath, FileMode.Create, FileAccess.Write);
            bw = new BinaryWriter(fs);

            bw.Write(Encoding.ASCII.GetBytes("GIF89a"));
            bw.Write((short)i32Width);
            bw.Write((short)i32Height);
            // global colour table of 256 entries
            bw.Write((byte)0xF7); bw.Write((byte)0); bw.Write((byte)0);
            for (int i = 0; i < 256; i++)
            {
                bw.Write((byte)(((i >> 5) & 7) * 255 / 7));
                bw.Write((byte)(((i >> 2) & 7) * 255 / 7));
                bw.Write((byte)((i & 3) * 255 / 3));
            }
            // loop for ever
            bw.Write((byte)0x21); bw.Write((byte)0xFF); bw.Write((byte)11);
            bw.Write(Encoding.ASCII.GetBytes("NETSCAPE2.0"));
            bw.Write((byte)3); bw.Write((byte)1); bw.Write((short)0); bw.Write((byte)0);
        }

        /// <summary>
        /// Takes a top-down BGRA frame of the file's size, shown for i32Delay hundredths of a
        /// second.
        /// </summary>
        public void WriteFrame(byte[] arrBGRA, int i32Delay)
        {
            bw.Write((byte)0x21); bw.Write((byte)0xF9); bw.Write((byte)4);
            bw.Write((byte)0); bw.Write((short)i32Delay); bw.Write((byte)0); bw.Write((byte)0);

            bw.Write((byte)0x2C);
            bw.Write((short)0); bw.Write((short)0);
            bw.Write((short)i32Width); bw.Write((short)i32Height);
            bw.Write((byte)0);

            byte[] arrIndices = new byte[i32Width * i32Height];
            for (int i = 0; i < arrIndices.Length; i++)
                arrIndices[i] = (byte)((arrBGRA[i * 4 + 2] & 0xE0) | ((arrBGRA[i * 4 + 1] >> 3) & 0x1C) | (arrBGRA[i * 4] >> 6));
            WriteLzw(arrIndices);
        }

        private void WriteLzw(byte[] arrIndices)
        {
            const int i32ClearCode = 256;
            const int i32EndCode = 257;
            bw.Write((byte)8);
            List<byte> listData = new List<byte>();
            int i32Bits = 0, i32BitCount = 0;
            int i32CodeSize = 9;
            int i32MaxCode = i32EndCode;
            Dictionary<int, int> dictCodes = new Dictionary<int, int>();

            Action<int> emit = (i32Code) =>
            {
                i32Bits |= i32Code << i32BitCount;
                i32BitCount += i32CodeSize;
                while (i32BitCount >= 8)
                {
                    listData.Add((byte)i32Bits);
                    i32Bits >>= 8;
                    i32BitCount -= 8;
                }
            };

            emit(i32ClearCode);
            int i32Prefix = arrIndices[0];
            for (int i = 1; i < arrIndices.Length; i++)
            {
                int i32Key = (i32Prefix << 8) | arrIndices[i];
                int i32Code;
                if (dictCodes.TryGetValue(i32Key, out i32Code))
                {
                    i32Prefix = i32Code;
                    continue;
                }
                emit(i32Prefix);
                dictCodes[i32Key] = ++i32MaxCode;
                if (i32MaxCode >= (1 << i32CodeSize))
                    i32CodeSize++;
                if (i32MaxCode == 4095)
                {
                    emit(i32ClearCode);
                    dictCodes.Clear();
                    i32CodeSize = 9;
                    i32MaxCode = i32EndCode;
                }
                i32Prefix = arrIndices[i];
            }
            emit(i32Prefix);
            // the reader adds one more code after the last one, which may widen the codes
            if (i32MaxCode + 1 >= (1 << i32CodeSize) && i32CodeSize < 12)
                i32CodeSize++;
            emit(i32EndCode);
            if (i32BitCount > 0)
                listData.Add((byte)i32Bits);

            for (int i = 0; i < listData.Count; i += 255)
            {
                int i32Count = Math.Min(255, listData.Count - i);
                bw.Write((byte)i32Count);
                for (int j = 0; j < i32Count; j++)
                    bw.Write(listData[i + j]);
            }
            bw.Write((byte)0);
        }

        public void Close()
        {
            if (fs == null)
                return;
            bw.Write((byte)0x3B);
            bw.Flush();
            fs.Dispose();
            fs = null;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
