// Stand-in for the native engine's media container: an uncompressed RIFF AVI (32-bit DIB video,
// 16-bit PCM audio) that the stand-in both writes and reads, used for recordings, media
// information, frames, merge and recovery.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FBEngine
{
    public class AviVideoFormat
    {
        public int Width;
        public int Height;
        public int FpsNum;
        public int FpsDen;

        public double FPS { get { return (double)FpsNum / FpsDen; } }
    }

    public class AviAudioFormat
    {
        public int SampleRate;
        public int Channels;
    }

    /// <summary>
    /// Writes the header at once (with zero lengths), so an unfinished file still holds its
    /// formats; Close patches the lengths and appends the index.
    /// </summary>
    public class AviWriter : IDisposable
    {
        private FileStream fs;
        private BinaryWriter bw;
        private List<AviVideoFormat> listVideo;
        private List<AviAudioFormat> listAudio;
        private long[] arrLengthPos;
        private long[] arrLengths;
        private long i64TotalFramesPos;
        private long i64MoviPos;
        private List<byte[]> listIndex = new List<byte[]>();

        public byte[] HeaderBytes;

        public AviWriter(string sPath, List<AviVideoFormat> listVideo, List<AviAudioFormat> listAudio)
        {
            this.listVideo = listVideo;
            this.listAudio = listAudio;
            int i32Streams = listVideo.Count + listAudio.Count;
            arrLengthPos = new long[i32Streams];
            arrLengths = new long[i32Streams];

            fs = new FileStream(sPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            bw = new BinaryWriter(fs);

            Fourcc("RIFF"); bw.Write(0); Fourcc("AVI ");
            long i64Hdrl = BeginList("hdrl");
            Fourcc("avih"); bw.Write(56);
            AviVideoFormat v0 = listVideo.Count > 0 ? listVideo[0] : null;
            bw.Write(v0 != null ? (int)(1000000L * v0.FpsDen / v0.FpsNum) : 0);
            bw.Write(0); bw.Write(0); bw.Write(0x10);
            i64TotalFramesPos = fs.Position;
            bw.Write(0); bw.Write(0); bw.Write(i32Streams); bw.Write(0);
            bw.Write(v0 != null ? v0.Width : 0); bw.Write(v0 != null ? v0.Height : 0);
            bw.Write(0); bw.Write(0); bw.Write(0); bw.Write(0);

            int i = 0;
            foreach (AviVideoFormat v in listVideo)
            {
                long i64Strl = BeginList("strl");
                Fourcc("strh"); bw.Write(56);
                Fourcc("vids"); Fourcc("DIB "); bw.Write(0); bw.Write((short)0); bw.Write((short)0); bw.Write(0);
                bw.Write(v.FpsDen); bw.Write(v.FpsNum); bw.Write(0);
                arrLengthPos[i++] = fs.Position;
                bw.Write(0); bw.Write(v.Width * v.Height * 4); bw.Write(-1); bw.Write(0);
                bw.Write((short)0); bw.Write((short)0); bw.Write((short)v.Width); bw.Write((short)v.Height);
                Fourcc("strf"); bw.Write(40);
                bw.Write(40); bw.Write(v.Width); bw.Write(v.Height); bw.Write((short)1); bw.Write((short)32);
                bw.Write(0); bw.Write(v.Width * v.Height * 4); bw.Write(0); bw.Write(0); bw.Write(0); bw.Write(0);
                EndList(i64Strl);
            }
            foreach (AviAudioFormat a in listAudio)
            {
                long i64Strl = BeginList("strl");
                Fourcc("strh"); bw.Write(56);
                Fourcc("auds"); bw.Write(0); bw.Write(0); bw.Write((short)0); bw.Write((short)0); bw.Write(0);
                bw.Write(1); bw.Write(a.SampleRate); bw.Write(0);
                arrLengthPos[i++] = fs.Position;
                bw.Write(0); bw.Write(a.SampleRate * 2 * a.Channels); bw.Write(-1); bw.Write(2 * a.Channels);
                bw.Write((short)0); bw.Write((short)0); bw.Write((short)0); bw.Write((short)0);
                Fourcc("strf"); bw.Write(18);
                bw.Write((short)1); bw.Write((short)a.Channels); bw.Write(a.SampleRate); bw.Write(a.SampleRate * 2 * a.Channels);
                bw.Write((short)(2 * a.Channels)); bw.Write((short)16); bw.Write((short)0);
                EndList(i64Strl);
            }
            EndList(i64Hdrl);

            i64MoviPos = BeginList("movi");
            bw.Flush();
            HeaderBytes = new byte[fs.Position];
            fs.Position = 0;
            fs.Read(HeaderBytes, 0, HeaderBytes.Length);
        }

        /// <summary>
        /// Takes a top-down BGRA frame of the stream's size and stores it bottom-up, as a DIB is.
        /// </summary>
        public void WriteVideoFrame(int i32Stream, byte[] arrBGRA)
        {
            AviVideoFormat v = listVideo[i32Stream];
            int i32Stride = v.Width * 4;
            byte[] arrData = new byte[arrBGRA.Length];
            for (int y = 0; y < v.Height; y++)
                Buffer.BlockCopy(arrBGRA, y * i32Stride, arrData, (v.Height - 1 - y) * i32Stride, i32Stride);
            WriteChunk(i32Stream.ToString("00") + "db", arrData);
            arrLengths[i32Stream]++;
        }

        public void WriteAudio(int i32AudioStream, short[] arrSamples)
        {
            if (arrSamples.Length == 0)
                return;
            byte[] arrData = new byte[arrSamples.Length * 2];
            Buffer.BlockCopy(arrSamples, 0, arrData, 0, arrData.Length);
            int i32Stream = listVideo.Count + i32AudioStream;
            WriteChunk(i32Stream.ToString("00") + "wb", arrData);
            arrLengths[i32Stream] += arrSamples.Length / listAudio[i32AudioStream].Channels;
        }

        private void WriteChunk(string sId, byte[] arrData)
        {
            byte[] arrEntry = new byte[16];
            Encoding.ASCII.GetBytes(sId, 0, 4, arrEntry, 0);
            BitConverter.GetBytes(0x10).CopyTo(arrEntry, 4);
            BitConverter.GetBytes((int)(fs.Position - i64MoviPos)).CopyTo(arrEntry, 8);
            BitConverter.GetBytes(arrData.Length).CopyTo(arrEntry, 12);
            listIndex.Add(arrEntry);

            Fourcc(sId); bw.Write(arrData.Length); bw.Write(arrData);
            if (arrData.Length % 2 != 0)
                bw.Write((byte)0);
        }

        public void Close()
        {
            if (fs == null)
                return;
            EndList(i64MoviPos);
            Fourcc("idx1"); bw.Write(listIndex.Count * 16);
            foreach (byte[] arrEntry in listIndex)
                bw.Write(arrEntry);
            long i64End = fs.Position;
            fs.Position = 4; bw.Write((int)(i64End - 8));
            fs.Position = i64TotalFramesPos; bw.Write(listVideo.Count > 0 ? (int)arrLengths[0] : 0);
            for (int i = 0; i < arrLengthPos.Length; i++)
            {
                fs.Position = arrLengthPos[i];
                bw.Write((int)arrLengths[i]);
            }
            bw.Flush();
            fs.Dispose();
            fs = null;
        }

        public void Dispose()
        {
            Close();
        }

        private void Fourcc(string s)
        {
            bw.Write(Encoding.ASCII.GetBytes(s));
        }

        private long BeginList(string sType)
        {
            Fourcc("LIST");
            long i64Pos = fs.Position;
            bw.Write(0);
            Fourcc(sType);
            return i64Pos;
        }

        private void EndList(long i64SizePos)
        {
            long i64End = fs.Position;
            fs.Position = i64SizePos;
            bw.Write((int)(i64End - i64SizePos - 4));
            fs.Position = i64End;
        }
    }

    /// <summary>
    /// Reads the formats from the header (or from a separate copy of it) and finds the data chunks
    /// by scanning the movi list, so a file whose lengths were never patched still reads.
    /// </summary>
    public class AviReader
    {
        public List<AviVideoFormat> listVideo = new List<AviVideoFormat>();
        public List<AviAudioFormat> listAudio = new List<AviAudioFormat>();
        public List<List<long>> listVideoChunks = new List<List<long>>();
        public List<List<long>> listAudioChunks = new List<List<long>>();
        public string sPath;
        private int[] pendingVideoRate;

        /// <summary>
        /// Returns null for a file it cannot parse.
        /// </summary>
        public static AviReader Open(string sPath, string sHeaderPath = null)
        {
            try
            {
                AviReader r = new AviReader();
                r.sPath = sPath;
                using (FileStream fs = new FileStream(sPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    long i64MoviData;
                    if (sHeaderPath != null)
                    {
                        using (FileStream hs = new FileStream(sHeaderPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            i64MoviData = r.ReadHeader(new BinaryReader(hs));
                    }
                    else
                        i64MoviData = r.ReadHeader(new BinaryReader(fs));
                    if (i64MoviData < 0)
                        return null;
                    r.ScanMovi(new BinaryReader(fs), i64MoviData);
                }
                return r;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private long ReadHeader(BinaryReader br)
        {
            if (Fourcc(br) != "RIFF")
                return -1;
            br.ReadInt32();
            if (Fourcc(br) != "AVI ")
                return -1;
            string sLastType = null;
            while (br.BaseStream.Position + 8 <= br.BaseStream.Length)
            {
                string sId = Fourcc(br);
                int i32Size = br.ReadInt32();
                if (sId == "LIST")
                {
                    string sType = Fourcc(br);
                    if (sType == "movi")
                        return br.BaseStream.Position;
                    // hdrl and strl are walked into; other lists are skipped.
                    if (sType != "hdrl" && sType != "strl")
                        br.BaseStream.Position += i32Size - 4 + (i32Size & 1);
                    continue;
                }
                long i64Next = br.BaseStream.Position + i32Size + (i32Size & 1);
                if (sId == "strh")
                    sLastType = Fourcc(br);
                else if (sId == "strf" && sLastType == "vids")
                {
                    br.ReadInt32();
                    AviVideoFormat v = new AviVideoFormat();
                    v.Width = br.ReadInt32();
                    v.Height = br.ReadInt32();
                    listVideo.Add(v);
                    listVideoChunks.Add(new List<long>());
                }
                else if (sId == "strf" && sLastType == "auds")
                {
                    br.ReadInt16();
                    AviAudioFormat a = new AviAudioFormat();
                    a.Channels = br.ReadInt16();
                    a.SampleRate = br.ReadInt32();
                    listAudio.Add(a);
                    listAudioChunks.Add(new List<long>());
                }
                if (sId == "strh" && sLastType == "vids")
                {
                    br.BaseStream.Position += 16;
                    int i32Scale = br.ReadInt32();
                    int i32Rate = br.ReadInt32();
                    pendingVideoRate = new int[] { i32Rate, i32Scale };
                }
                if (sId == "strf" && sLastType == "vids")
                {
                    listVideo[listVideo.Count - 1].FpsNum = pendingVideoRate[0];
                    listVideo[listVideo.Count - 1].FpsDen = pendingVideoRate[1];
                }
                br.BaseStream.Position = i64Next;
            }
            return -1;
        }

        private void ScanMovi(BinaryReader br, long i64Start)
        {
            br.BaseStream.Position = i64Start;
            while (br.BaseStream.Position + 8 <= br.BaseStream.Length)
            {
                long i64Chunk = br.BaseStream.Position;
                string sId = Fourcc(br);
                int i32Size = br.ReadInt32();
                if (sId == "idx1" || i64Chunk + 8 + i32Size > br.BaseStream.Length)
                    break;
                int i32Stream;
                if (int.TryParse(sId.Substring(0, 2), out i32Stream))
                {
                    if (sId.EndsWith("db") && i32Stream < listVideo.Count)
                        listVideoChunks[i32Stream].Add(i64Chunk);
                    else if (sId.EndsWith("wb") && i32Stream - listVideo.Count < listAudio.Count)
                        listAudioChunks[i32Stream - listVideo.Count].Add(i64Chunk);
                }
                br.BaseStream.Position = i64Chunk + 8 + i32Size + (i32Size & 1);
            }
        }

        public long FramesCount(int i32Video)
        {
            return listVideoChunks[i32Video].Count;
        }

        public double VideoDuration(int i32Video)
        {
            return listVideoChunks[i32Video].Count / listVideo[i32Video].FPS;
        }

        public byte[] ReadChunk(long i64Chunk)
        {
            using (FileStream fs = new FileStream(sPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                BinaryReader br = new BinaryReader(fs);
                fs.Position = i64Chunk + 4;
                int i32Size = br.ReadInt32();
                return br.ReadBytes(i32Size);
            }
        }

        /// <summary>
        /// Returns the frame as top-down BGRA.
        /// </summary>
        public byte[] ReadVideoFrame(int i32Video, int i32Frame)
        {
            AviVideoFormat v = listVideo[i32Video];
            byte[] arrData = ReadChunk(listVideoChunks[i32Video][i32Frame]);
            int i32Stride = v.Width * 4;
            byte[] arrBGRA = new byte[arrData.Length];
            for (int y = 0; y < v.Height; y++)
                Buffer.BlockCopy(arrData, (v.Height - 1 - y) * i32Stride, arrBGRA, y * i32Stride, i32Stride);
            return arrBGRA;
        }

        public short[] ReadAudio(int i32Audio, int i32Chunk)
        {
            byte[] arrData = ReadChunk(listAudioChunks[i32Audio][i32Chunk]);
            short[] arrSamples = new short[arrData.Length / 2];
            Buffer.BlockCopy(arrData, 0, arrSamples, 0, arrSamples.Length * 2);
            return arrSamples;
        }

        private static string Fourcc(BinaryReader br)
        {
            return Encoding.ASCII.GetString(br.ReadBytes(4));
        }
    }
}
