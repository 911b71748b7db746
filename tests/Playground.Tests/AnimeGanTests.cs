/*
 * Tests the AnimeGan wrapper end to end against one-node Neg models and gradient pictures that
 * TinyModel writes into a temp folder. Each test builds its wrapper, converts pictures and checks
 * output size and inverted colours, so results depend only on the tiny model. Other tests cover
 * the model-name check, folder listing, GPU detection, repeated disposal and the console entry
 * point, which is run through reflection.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Mirinex.AI.Images;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;
using SizeNormalization = Mirinex.AI.Images.AnimeGan.Options.SizeNormalizationMethods;

namespace AnimeGanTests;

public class AnimeGanTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own folder and the
    /// files of one test never show up in another's listing.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("animegan").FullName;

    /// <summary>
    /// The ':' in an input name is replaced because it is not allowed in file names on every
    /// platform, e.g. "AnimeGANv3_input:0" becomes AnimeGANv3_input_0.onnx.
    /// </summary>
    string Model(string inputName = "AnimeGANv3_input:0") => TinyModel.Write(Path.Combine(dir, inputName.Replace(':', '_') + ".onnx"), inputName);
    string Picture(int width, int height) => TinyModel.Picture(Path.Combine(dir, $"{width}x{height}.png"), width, height);

    // The Neg model turns each channel value p of the picture's pixel (x, y) into 255 - p, give or take 1.
    internal static void AssertInverted(Image<Rgb24> result, int x, int y)
    {
        Rgb24 pixel = result[x, y];
        // Example: at x = 120 the red input is 120, so red must be 134 or 135; x % 256 matches the
        // byte wrap in TinyModel.Picture.
        Assert.InRange(pixel.R, 254 - x % 256, 255 - x % 256);
        Assert.InRange(pixel.G, 254 - y % 256, 255 - y % 256);
        // Blue is always 7 in the picture, so 255 - 7 gives 248, with 247 allowed for rounding.
        Assert.InRange(pixel.B, 247, 248);
    }

    [Fact]
    public void Convert_CropsTopLeftByDefaultAndInvertsColours()
    {
        using AnimeGan animeGan = new AnimeGan(Model(), forceUseCPU: true);
        using Image<Rgb24> result = animeGan.Convert(Picture(300, 260));

        // Each side is expected to drop to the next lower multiple of 8: 300 becomes 296 and 260
        // becomes 256.
        Assert.Equal(new Size(296, 256), result.Size());
        AssertInverted(result, 0, 0);
        AssertInverted(result, 120, 200);
        AssertInverted(result, 295, 255);

        // A side below 256 is stretched to 256 before the crop.
        using Image<Rgb24> small = animeGan.Convert(Picture(200, 300));
        // The 200 side is first stretched to 256, and 300 is then cut to 296.
        Assert.Equal(new Size(256, 296), small.Size());
    }

    [Fact]
    public void Convert_OtherVersionOfTheWrapperInvertsColours()
    {
        using Playground.AnimeGan animeGan = new Playground.AnimeGan(Model(), forceUseCPU: true);
        using Image<Rgb24> result = animeGan.Convert(Picture(256, 256));

        AssertInverted(result, 255, 128);
        using Image<Rgb24> small = animeGan.Convert(Picture(200, 300));
        Assert.Equal(new Size(256, 296), small.Size());
    }

    [Theory]
    [InlineData(SizeNormalization.Resize, 296, 256)]
    [InlineData(SizeNormalization.ResizeAndReturnOriginalSize, 300, 260)]
    [InlineData(SizeNormalization.CropAndReturnOriginalSize, 300, 260)]
    public void Convert_NormalizesTheSize(SizeNormalization mode, int width, int height)
    {
        using AnimeGan animeGan = new AnimeGan(Model(), new AnimeGan.Options { ImageNormalization = mode });
        using Image<Rgb24> result = animeGan.Convert(Picture(300, 260));

        Assert.Equal(new Size(width, height), result.Size());
    }

    [Fact]
    public void Convert_ExceptionModeRejectsOnlySizesTheRoundingChanges()
    {
        using AnimeGan animeGan = new AnimeGan(Model(), new AnimeGan.Options { ImageNormalization = SizeNormalization.Exception });

        // Neither 300 nor 260 is a multiple of 8, so the call throws; 264x256 needs no change and
        // passes through unchanged.
        Assert.Throws<ArgumentException>(() => animeGan.Convert(Picture(300, 260)));
        using Image<Rgb24> result = animeGan.Convert(Picture(264, 256));
        Assert.Equal(new Size(264, 256), result.Size());
    }

    [Fact]
    public void Constructor_ChecksTheModel()
    {
        Assert.Throws<FileNotFoundException>(() => new AnimeGan(Path.Combine(dir, "missing.onnx")));
        string other = Model("image");
        // An input named "image" fails the name check, but with CheckModelName off the same model
        // converts normally.
        Assert.Throws<ArgumentException>(() => new AnimeGan(other));

        using AnimeGan animeGan = new AnimeGan(other, new AnimeGan.Options { CheckModelName = false });
        using Image<Rgb24> result = animeGan.Convert(Picture(256, 256));
        AssertInverted(result, 10, 20);
    }

    [Fact]
    public void ListModelsInFolder_KeepsAnimeGanModels()
    {
        string v3 = Model(), v2 = Model("animeganv2_input"), other = Model("image");
        TinyModel.Write(Path.Combine(dir, "model.bin"));

        // Both lists are sorted before comparison, so the order ListModelsInFolder returns does
        // not matter; model.bin is left out even when the name check is off.
        Assert.Equal(new[] { v2, v3 }.Order(StringComparer.Ordinal), AnimeGan.ListModelsInFolder(dir).Order(StringComparer.Ordinal));
        Assert.Equal(new[] { v3, v2, other }.Order(StringComparer.Ordinal),
            AnimeGan.ListModelsInFolder(dir, new AnimeGan.Options { CheckModelName = false }).Order(StringComparer.Ordinal));

        File.WriteAllText(Path.Combine(dir, "broken.onnx"), "not a model");
        // A file with the .onnx extension that is not a valid model makes the whole listing throw.
        Assert.Throws<OnnxRuntimeException>(() => AnimeGan.ListModelsInFolder(dir));
    }

    [Fact]
    public void IsGpuAvailable_IsFalseWithoutCuda()
    {
        // This only holds on a machine without CUDA.
        Assert.False(AnimeGan.IsGpuAvailable());
    }

    [Fact]
    public void Dispose_ReleasesTheSessionAndCanBeRepeated()
    {
        AnimeGan animeGan = new AnimeGan(Model());
        animeGan.Dispose();
        animeGan.Dispose();

        // A released session can no longer run the model.
        Assert.ThrowsAny<Exception>(() => animeGan.Convert(Picture(256, 256)));
    }

    [Fact]
    public void Start_SavesTheConvertedImage()
    {
        string output = Path.Combine(dir, "out.png");
        // Runs Program's top-level statements through the assembly entry point and returns its
        // exit code.
        int Start(params string[] args) => (int)typeof(AnimeGan).Assembly.EntryPoint.Invoke(null, new object[] { args });

        Assert.Equal(0, Start(Model(), Picture(300, 260), output));
        using (Image<Rgb24> result = Image.Load<Rgb24>(output))
        {
            Assert.Equal(new Size(296, 256), result.Size());
            AssertInverted(result, 200, 100);
        }

        // With only two arguments the program prints its usage and returns 2; a missing model
        // returns 1.
        Assert.NotEqual(0, Start(Model(), Picture(300, 260)));
        Assert.NotEqual(0, Start(Path.Combine(dir, "missing.onnx"), Picture(300, 260), output));
    }
}
