// Stand-in for UnityEngine.ScreenCapture, written for this project: nothing is rendered, so a
// screenshot is a blank (black) PNG of the screen's size, written at once.
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename)
        {
            int width = Screen.width, height = Screen.height;
            using var file = File.Create(filename);
            file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            BigEndian(header, 0, width);
            BigEndian(header, 4, height);
            header[8] = 8;   // bits per sample
            header[9] = 2;   // colour type: RGB
            Chunk(file, "IHDR", header);
            var pixels = new MemoryStream();
            using (var z = new ZLibStream(pixels, CompressionLevel.Optimal, true))
            {
                var row = new byte[1 + width * 3];   // filter byte 0, then black pixels
                for (int y = 0; y < height; y++) z.Write(row);
            }
            Chunk(file, "IDAT", pixels.ToArray());
            Chunk(file, "IEND", new byte[0]);
        }

        static void Chunk(Stream output, string type, byte[] data)
        {
            var length = new byte[4];
            BigEndian(length, 0, data.Length);
            output.Write(length);
            var body = new byte[4 + data.Length];
            Encoding.ASCII.GetBytes(type).CopyTo(body, 0);
            data.CopyTo(body, 4);
            output.Write(body);
            var crc = new byte[4];
            BigEndian(crc, 0, (int)Crc32(body));
            output.Write(crc);
        }

        static uint Crc32(byte[] bytes)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }

        static void BigEndian(byte[] buffer, int at, int value)
        {
            buffer[at] = (byte)(value >> 24); buffer[at + 1] = (byte)(value >> 16);
            buffer[at + 2] = (byte)(value >> 8); buffer[at + 3] = (byte)value;
        }
    }
}
