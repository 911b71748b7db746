// The start: converts one image with an AnimeGAN model and saves the result, its format following
// the output file's extension. The wrapper's own log lines go to the console.
using System;
using Mirinex.AI.Images;
using Serilog;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();

if (args.Length < 3)
{
    Console.Error.WriteLine("Usage: Playground MODEL.onnx INPUT_IMAGE OUTPUT_IMAGE");
    return 2;
}

try
{
    using (AnimeGan animeGan = new AnimeGan(args[0]))
    using (Image<Rgb24> result = animeGan.Convert(args[1]))
    {
        result.Save(args[2]);
    }
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
