// Writes the tiny ONNX models and pictures the tests need: ir_version 7, opset 13, one node from a
// float input shaped [1,h,w,3] through Neg to one output, encoded as protobuf by hand.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace AnimeGanTests;

static class TinyModel
{
    public static string Write(string path, string inputName = "AnimeGANv3_input:0")
    {
        byte[] shape = Join(Bytes(1, Int(1, 1)), Bytes(1, Str(2, "h")), Bytes(1, Str(2, "w")), Bytes(1, Int(1, 3)));
        byte[] type = Bytes(1, Join(Int(1, 1), Bytes(2, shape)));
        byte[] node = Join(Str(1, inputName), Str(2, "out"), Str(4, "Neg"));
        byte[] graph = Join(Bytes(1, node), Str(2, "g"), Bytes(11, Join(Str(1, inputName), Bytes(2, type))), Bytes(12, Join(Str(1, "out"), Bytes(2, type))));
        File.WriteAllBytes(path, Join(Int(1, 7), Bytes(7, graph), Bytes(8, Int(2, 13))));
        return path;
    }

    // A picture whose pixel (x, y) is (x % 256, y % 256, 7).
    public static string Picture(string path, int width, int height)
    {
        using (Image<Rgb24> image = new Image<Rgb24>(width, height))
        {
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    image[x, y] = new Rgb24((byte)x, (byte)y, 7);
            image.Save(path);
        }
        return path;
    }

    static byte[] Join(params byte[][] fields) => fields.SelectMany(f => f).ToArray();
    static byte[] Int(int field, long value) => Join(new[] { (byte)(field << 3) }, Varint(value));
    static byte[] Str(int field, string value) => Bytes(field, Encoding.UTF8.GetBytes(value));
    static byte[] Bytes(int field, byte[] value) => Join(new[] { (byte)(field << 3 | 2) }, Varint(value.Length), value);

    static byte[] Varint(long value)
    {
        List<byte> bytes = new List<byte>();
        for (; value > 0x7F; value >>= 7)
            bytes.Add((byte)(value | 0x80));
        bytes.Add((byte)value);
        return bytes.ToArray();
    }
}
