/*
 * The part of AnimeGan that turns the model's output back into a picture. PostprocessOutput reads
 * the [1,H,W,3] float tensor in the range -1..1 and builds a new image of the tensor's own height
 * and width, mapping each channel value v to (v + 1) * 127.5, truncated and clamped to 0..255.
 */
using System;
using Microsoft.ML.OnnxRuntime.Tensors;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Mirinex.AI.Images;

public partial class AnimeGan
{
    private Image<Rgb24> PostprocessOutput(Tensor<float> outputTensor)
    {
        int height = outputTensor.Dimensions[1];
        int width = outputTensor.Dimensions[2];
        Image<Rgb24> image = new Image<Rgb24>(width, height);

        image.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < height; y++)
            {
                Span<Rgb24> pixelSpan = accessor.GetRowSpan(y);
                for (int x = 0; x < width; x++)
                {
                    // The inverse of PreprocessImage: -1 becomes 0 and 1 becomes 255.
                    int r = Math.Clamp((int)((outputTensor[0, y, x, 0] + 1) * 127.5f), 0, 255); // Red
                    int g = Math.Clamp((int)((outputTensor[0, y, x, 1] + 1) * 127.5f), 0, 255); // Green
                    int b = Math.Clamp((int)((outputTensor[0, y, x, 2] + 1) * 127.5f), 0, 255); // Blue
                    pixelSpan[x] = new Rgb24((byte)r, (byte)g, (byte)b);
                }
            }
        });

        return image;
    }
}
