/*
 * Wraps an ONNX Runtime session that restyles photos with an AnimeGAN model; this class may be
 * declared in other files too. The constructor opens the session on CUDA or the CPU and picks the
 * input tensor name once. Convert loads an image and brings its size to a multiple of 8 (at least
 * 256) by resizing, cropping or rejecting it. It fills a [1,H,W,3] float tensor in the range
 * -1..1, runs the session, and passes the first output to PostprocessOutput, optionally scaling
 * the result back. ListModelsInFolder tests each .onnx file with the same input-name rule, and
 * Dispose releases the session, so Convert needs an undisposed instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Serilog;

namespace Mirinex.AI.Images;

public partial class AnimeGan : IDisposable
{
    private static readonly ILogger _logger = Log.ForContext<AnimeGan>();

    private bool disposedValue;

    /// <summary>
    /// Assigned once in the constructor and used as the input name for every session.Run call in
    /// Convert.
    /// </summary>
    private string inputTensorName;
    public string ModelFullPath { get; }
    public Options ModelOptions { get; }


    /// <summary>
    /// Owned by this instance and disposed in Dispose(bool).
    /// </summary>
    public InferenceSession session { get; private set; }


    public AnimeGan(string modelFullPath, bool forceUseCPU = false) : this(modelFullPath, new Options { ForceUseCPU = forceUseCPU })
    {
    }
    public AnimeGan(string modelFullPath, Options options)
    {
        if (!File.Exists(modelFullPath))
        {
            throw new FileNotFoundException(modelFullPath);
        }

        ModelFullPath = modelFullPath;
        ModelOptions = options;

        SessionOptions sessionOptions = new SessionOptions();

        // CUDA is used only when the CPU is not forced and the runtime lists the CUDA provider;
        // otherwise the session keeps the default CPU provider.
        if (!ModelOptions.ForceUseCPU && IsGpuAvailable())
        {
            sessionOptions.AppendExecutionProvider_CUDA();
            _logger.Information("CUDA GPU is available. Using GPU for inference.");
        }
        else
        {
            if (ModelOptions.ForceUseCPU)
            {
                _logger.Information("Forced using CPU for inference.");
            }
            else
            {
                _logger.Information("GPU not available. Using CPU for inference.");
            }
        }

        session = new InferenceSession(ModelFullPath, sessionOptions);
        // Names are lowercased first, so "AnimeGANv3_input" also matches. With CheckModelName off,
        // the model's first input is taken whatever its name.
        inputTensorName = session.InputNames.FirstOrDefault(m => !options.CheckModelName || m.ToLower().StartsWith("animeganv3_input") || m.ToLower().StartsWith("animeganv2_input"));


        // Null means no input name passed the filter, or the model declares no inputs.
        if (inputTensorName == null)
        {
            session.Dispose();
            throw new ArgumentException("Model isn't AnimeGanV2 or AnimeGanV3 model");
        }
    }


    public class Options
    {
        public bool ForceUseCPU { get; set; } = false;

        /// <summary>
        /// Crop is the default, so by default the output keeps the rounded-down size rather than
        /// the original one.
        /// </summary>
        public SizeNormalizationMethods ImageNormalization { get; set; } = SizeNormalizationMethods.Crop;

        public bool CheckModelName { get; set; } = true;

        public enum SizeNormalizationMethods
        {
            Resize,
            ResizeAndReturnOriginalSize,
            Crop,
            CropAndReturnOriginalSize,
            Exception
        }
    }


    public Image<Rgb24> Convert(string imageFullPath)
    {
        try
        {
            Size newSize, origSize;

            using (Image<Rgb24> image = Image.Load<Rgb24>(imageFullPath))
            {
                origSize = image.Size();
                // Each side is rounded down to a multiple of 8 but raised to at least 256. For
                // example, 1023x700 becomes 1016x696 and 200x300 becomes 256x296.
                newSize = new Size(ToMultiple(image.Size().Width), ToMultiple(image.Size().Height));

                // Rejects any image whose size the rounding changes, including a side that is a
                // multiple of 8 but below 256.
                if (ModelOptions.ImageNormalization == Options.SizeNormalizationMethods.Exception)
                {
                    if (origSize != newSize)
                    {
                        _logger.Error($"The image {imageFullPath} has no height or width in pixels divisible by 8. Image size is {origSize.Width}px : {origSize.Height}px.");
                        throw new ArgumentException($"The image {imageFullPath} has no height or width in pixels divisible by 8. Image size is {origSize.Width}px : {origSize.Height}px.");
                    }
                }

                if (ModelOptions.ImageNormalization == Options.SizeNormalizationMethods.Resize ||
                    ModelOptions.ImageNormalization == Options.SizeNormalizationMethods.ResizeAndReturnOriginalSize)
                {
                    image.Mutate(x => x.Resize(newSize.Width, newSize.Height));
                }
                else
                if (ModelOptions.ImageNormalization == Options.SizeNormalizationMethods.Crop ||
                    ModelOptions.ImageNormalization == Options.SizeNormalizationMethods.CropAndReturnOriginalSize)
                {
                    // Crop(width, height) keeps the region anchored at the top-left corner, so the
                    // right and bottom edges are cut off. A side below 256 is first stretched to
                    // 256, since a crop cannot enlarge it.
                    image.Mutate(x => x.Resize(Math.Max(origSize.Width, newSize.Width), Math.Max(origSize.Height, newSize.Height)).Crop(newSize.Width, newSize.Height));
                }

                var inputTensor = PreprocessImage(image);

                var input = new List<NamedOnnxValue>
                {
                    NamedOnnxValue.CreateFromTensor(inputTensorName, inputTensor)
                };

                using (var results = session.Run(input))
                {
                    Tensor<float> outputTensor = results.First().AsTensor<float>();
                    var retVal = PostprocessOutput(outputTensor);

                    // Only the two *AndReturnOriginalSize modes scale the output back. Plain
                    // Resize and Crop return the normalized size, for example 1016x696 for a
                    // 1023x700 input.
                    if (origSize != newSize)
                    {
                        if (ModelOptions.ImageNormalization == Options.SizeNormalizationMethods.ResizeAndReturnOriginalSize ||
                            ModelOptions.ImageNormalization == Options.SizeNormalizationMethods.CropAndReturnOriginalSize)
                        {
                            retVal.Mutate(x => x.Resize(origSize.Width, origSize.Height));
                        }
                    }

                    return retVal;
                }
            }
        }
        catch (Exception ex)
        {
            // The bare throw rethrows the original exception with its stack trace after logging
            // the path.
            _logger.Error(ex, "Error during image " + imageFullPath + " processing");
            throw;
        }
    }


    public static bool IsGpuAvailable()
    {
        return OrtEnv.Instance().GetAvailableProviders().Contains("CUDAExecutionProvider");
    }

    #region Private methods

    private static int ToMultiple(int x)
    {
        // Subtracting x % 8 rounds down: 1023 gives 1016. Math.Max lifts small sides such as 100
        // up to 256.
        return Math.Max(256, x - x % 8);
    }

    private Tensor<float> PreprocessImage(Image<Rgb24> image)
    {
        int width = image.Width;
        int height = image.Height;
        // The layout is NHWC, with batch 1, then rows, columns and three color channels, matching
        // the indexing below.
        var input = new DenseTensor<float>(new[] { 1, height, width, 3 });

        image.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < height; y++)
            {
                Span<Rgb24> pixelSpan = accessor.GetRowSpan(y);
                for (int x = 0; x < width; x++)
                {
                    var pixel = pixelSpan[x];
                    // Dividing by 127.5 and subtracting 1 maps 0..255 onto -1..1, so 0 becomes -1,
                    // 255 becomes 1 and 128 becomes about 0.004.
                    input[0, y, x, 0] = (pixel.R / 127.5f) - 1f; // Red
                    input[0, y, x, 1] = (pixel.G / 127.5f) - 1f; // Green
                    input[0, y, x, 2] = (pixel.B / 127.5f) - 1f; // Blue
                }
            }
        });

        return input;
    }

    public static string[] ListModelsInFolder(string path, Options options = null)
    {
        // A null options argument gets defaults, so name checking is on.
        options = options ?? new Options();
        List<string> retVal = new List<string>();

        // Only the top level of the folder is searched, and only for files ending in .onnx.
        foreach (var f in Directory.EnumerateFiles(path, "*.onnx"))
        {
            try
            {
                // The session is opened with default options just to read its input names, and it
                // is disposed before the next file.
                using (InferenceSession session = new InferenceSession(f))
                {
                    if (session.InputNames.Any(m => !options.CheckModelName || m.ToLower().StartsWith("animeganv3_input") || m.ToLower().StartsWith("animeganv2_input")))
                    {
                        retVal.Add(f);
                    }
                    else
                    {
                        _logger.Information("Model " + f + " is not AnimeGan model");
                    }
                }
            }
            catch(Exception ex)
            {
                _logger.Error(ex, "Model " + f + " throws exception");
                // Rethrowing means one unreadable model aborts the whole listing, and no partial
                // list is returned.
                throw;
            }
        }

        return retVal.ToArray();
    }

    #endregion

    #region IDisposable

    protected virtual void Dispose(bool disposing)
    {
        // The flag makes repeated Dispose calls do nothing after the first one.
        if (!disposedValue)
        {
            if (disposing)
            {
                // The session is released only on the explicit disposing path, not when called
                // with disposing false.
                if (session != null)
                {
                    session.Dispose();
                }
            }

            disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        // Called after disposing so the garbage collector skips finalization for this instance.
        GC.SuppressFinalize(this);
    }

    #endregion
}
