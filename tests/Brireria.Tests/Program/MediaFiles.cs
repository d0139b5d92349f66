using System.IO;
using System.Text;

namespace Brireria.Tests.Program;

/// <summary>
/// Small media files for the over-spec engine stand-in: an MP4 skeleton whose track header
/// carries the picture size and whose sample description carries the codec.
/// </summary>
internal static class MediaFiles
{
    public static string Mp4(string folder, string name, int width, int height, string fourcc = "avc1")
    {
        var bytes = new List<byte>();
        bytes.AddRange(Encoding.ASCII.GetBytes("ftypisom"));
        bytes.AddRange(Encoding.ASCII.GetBytes("mvhd"));
        bytes.AddRange(new byte[12]);
        bytes.AddRange(BigEndian(1000));
        bytes.AddRange(BigEndian(10000));
        bytes.AddRange(Encoding.ASCII.GetBytes("tkhd"));
        bytes.AddRange(new byte[76]);
        bytes.AddRange(BigEndian(width << 16));
        bytes.AddRange(BigEndian(height << 16));
        bytes.AddRange(Encoding.ASCII.GetBytes("stsd"));
        bytes.AddRange(new byte[12]);
        bytes.AddRange(Encoding.ASCII.GetBytes(fourcc));
        string path = Path.Combine(folder, name);
        File.WriteAllBytes(path, bytes.ToArray());
        return path;
    }

    private static byte[] BigEndian(int value) => new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
}
