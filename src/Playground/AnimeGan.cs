/*
 * Runs an AnimeGAN v2 or v3 style-transfer model on single images through ONNX Runtime. The
 * constructor opens one inference session, on CUDA device 0 if possible, and finds the model's
 * input name; every Convert call reuses both. Convert loads the image and fits its size to the
 * configured normalization mode. It then turns the pixels into a [-1, 1] NHWC tensor, runs the
 * session, maps the output back to RGB bytes and may resize the result to the source size. Dispose
 * releases the session, and a static helper scans a folder for matching models.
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

namespace Playground
{
    public class AnimeGan : IDisposable
    {
        /// <summary>
        /// The default mode is Crop. The ReturnOriginalSize variants fit the image to the model
        /// size, then resize the stylized result back to the source dimensions.
        /// </summary>
        public class Options
        {
            public enum SizeNormalizationMethods
            {
                Resize = 0,
                ResizeAndReturnOriginalSize = 1,
                Crop = 2,
                CropAndReturnOriginalSize = 3,
                Exception = 4
            }
            public bool ForceUseCPU { get; set; }

            public SizeNormalizationMethods ImageNormalization { get; set; } = SizeNormalizationMethods.Crop;
        }
        /// <summary>
        /// Static and shared by all instances, so every entry is tagged with the AnimeGan type as
        /// its context.
        /// </summary>
        static readonly Serilog.ILogger _logger = Log.ForContext<AnimeGan>();

        private bool disposedValue;
        /// <summary>
        /// Created once in the constructor and used by every Convert call; only Dispose releases
        /// it.
        /// </summary>
        private InferenceSession session;

        public string ModelFullPath { get; }
        public Options ModelOptions { get; }

        public AnimeGan(string modelFullPath, bool forceUseCPU = false) : this(modelFullPath, new Options() { ForceUseCPU = forceUseCPU })
        {

        }
        /// <summary>
        /// Set by the constructor to the model's input name and used as the tensor name for every
        /// Run call.
        /// </summary>
        string inputTensorName = null;
        public AnimeGan(string modelFullPath, Options options)
        {
            if (!File.Exists(modelFullPath))
                throw new FileNotFoundException(modelFullPath);

            ModelFullPath = modelFullPath;
            ModelOptions = options;

            var sessionOptions = new SessionOptions();
            // CUDA is added only when the caller did not force the CPU and the runtime lists the
            // CUDA provider; otherwise the session options keep their default provider.
            if (!ModelOptions.ForceUseCPU && IsGpuAvailable())
            {
                sessionOptions.AppendExecutionProvider_CUDA(0);
                _logger.Information("CUDA GPU is available. Using GPU for inference.");
            }
            else
            {
                if (ModelOptions.ForceUseCPU)
                    _logger.Information("Forced using CPU for inference.");
                else
                    _logger.Information("GPU not available. Using CPU for inference.");
            }
            session = new InferenceSession(ModelFullPath, sessionOptions);
            // The match ignores case and takes the first input name that begins with either
            // prefix, so a model with no such input is rejected before any image is processed.
            inputTensorName = session.InputNames.FirstOrDefault(m => m.ToLower().StartsWith("animeganv3_input") || m.ToLower().StartsWith("animeganv2_input"));
            if (inputTensorName == null)
            {
                session.Dispose();
                throw new ArgumentException("Model isn't AnimeGanV2 or AnimeGanV3 model");
            }
        }

        /// <summary>
        /// Loads image on path imageFullPath and convert it to another selected cartoon style.
        /// </summary>
        /// <param name="imageFullPath">Path to source image</param>
        /// <returns>Stylized image</returns>
        /// <exception cref="ArgumentException">Throwed when image size isn't divisible by 8 and normalization method is Exception.</exception>
        public Image<Rgb24> Convert(string imageFullPath)
        {

            try
            {
                using var image = Image.Load<Rgb24>(imageFullPath);
                Size origSize = image.Size();
                // Each side is rounded down to a multiple of 8 and then raised to at least 256,
                // for example 1023x700 becomes 1016x696.
                Size newSize = new Size(ToMultiple(image.Size().Width), ToMultiple(image.Size().Height));
                // In Exception mode the image must already be the target size; any side that
                // ToMultiple would change makes the call fail before inference.
                if (this.ModelOptions.ImageNormalization == Options.SizeNormalizationMethods.Exception && origSize != newSize)
                {
                    _logger.Error($"The image {imageFullPath} has no height or width in pixels divisible by 8. Image size is {origSize.Width}px : {origSize.Height}px.");
                    throw new ArgumentException($"The image {imageFullPath} has no height or width in pixels divisible by 8. Image size is {origSize.Width}px : {origSize.Height}px.");
                }
                // A resize scales the whole picture, while a crop keeps the region that starts at
                // the top-left corner and drops the rest; a side below 256 is stretched to 256 first.
                if (this.ModelOptions.ImageNormalization == Options.SizeNormalizationMethods.Resize || this.ModelOptions.ImageNormalization == Options.SizeNormalizationMethods.ResizeAndReturnOriginalSize)
                    image.Mutate(x => x.Resize(newSize.Width, newSize.Height));
                else if (this.ModelOptions.ImageNormalization == Options.SizeNormalizationMethods.Crop || this.ModelOptions.ImageNormalization == Options.SizeNormalizationMethods.CropAndReturnOriginalSize)
                    image.Mutate(x => x.Resize(Math.Max(origSize.Width, newSize.Width), Math.Max(origSize.Height, newSize.Height)).Crop(newSize.Width, newSize.Height));

                // In every mode that reaches this step, the image dimensions equal newSize, so the
                // tensor shape follows the normalized size.
                Tensor<float> input = this.PreprocessImage(image);
                // Vytvoření seznamu s tenzorem jako vstupem pro model
                var inputs = new List<NamedOnnxValue>
                {
                    NamedOnnxValue.CreateFromTensor(this.inputTensorName, input)
                };

                // Spuštění inference
                using var results = session.Run(inputs);

                // Extrakce výstupního tenzoru
                Tensor<float> output = results.First().AsTensor<float>();

                // Post-processing výstupu (konverze na obrázek)
                var outputImage = this.PostprocessOutput(output);

                // Resize zpět na původní velikost
                if (origSize != newSize && (ModelOptions.ImageNormalization == Options.SizeNormalizationMethods.ResizeAndReturnOriginalSize || ModelOptions.ImageNormalization == Options.SizeNormalizationMethods.CropAndReturnOriginalSize))
                    outputImage.Mutate(x => x.Resize(origSize.Width, origSize.Height));
                // The caller receives a new image and is responsible for disposing it; the loaded
                // source image is disposed by its using declaration.
                return outputImage;
            }
            catch (Exception x)
            {
                // The exception is logged with the path and rethrown unchanged, so callers still
                // see the original type and stack trace.
                _logger.Error(x, "Error during image " + imageFullPath + " processing");
                throw;
            }
        }

        /// <summary>
        /// Check if any GPU with CUDA is available.
        /// </summary>
        /// <returns>True if there is any.</returns>
        public static bool IsGpuAvailable() => OrtEnv.Instance().GetAvailableProviders().Contains("CUDAExecutionProvider");

        /// <summary>
        /// Examples: 1023 gives 1016, an exact multiple such as 512 stays 512, and 100 gives 96,
        /// which the floor lifts to 256.
        /// </summary>
        static int ToMultiple(int x) => Math.Max(256, x - x % 8);


        /// <summary>
        /// Fills a tensor shaped [1, height, width, 3] with channels last, in R, G, B order, row by
        /// row.
        /// </summary>
        private Tensor<float> PreprocessImage(Image<Rgb24> image)
        {
            var width = image.Width;
            var height = image.Height;
            var input = new DenseTensor<float>(new[] { 1, height, width, 3 });

            image.ProcessPixelRows(accessor =>
            {
                for (var y = 0; y < height; y++)
                {
                    var pixelSpan = accessor.GetRowSpan(y);
                    for (var x = 0; x < width; x++)
                    {
                        var pixel = pixelSpan[x];
                        // Dividing by 127.5 and subtracting 1 maps 0 to -1 and 255 to 1; a value
                        // of 51 becomes 0.4 - 1 = -0.6.
                        input[0, y, x, 0] = (pixel.R / 127.5f) - 1; // Normalizace do intervalu [-1, 1]
                        input[0, y, x, 1] = (pixel.G / 127.5f) - 1;
                        input[0, y, x, 2] = (pixel.B / 127.5f) - 1;
                    }
                }
            });
            return input;
        }

        /// <summary>
        /// Builds the image from the tensor's own height and width, so the output size follows
        /// whatever shape the model returns.
        /// </summary>
        private Image<Rgb24> PostprocessOutput(Tensor<float> outputTensor)
        {
            var outputHeight = outputTensor.Dimensions[1];
            var outputWidth = outputTensor.Dimensions[2];

            var outputImage = new Image<Rgb24>(outputWidth, outputHeight);
            outputImage.ProcessPixelRows(accessor =>
            {
                for (var y = 0; y < outputHeight; y++)
                {
                    var pixelSpan = accessor.GetRowSpan(y);
                    for (var x = 0; x < outputWidth; x++)
                    {
                        // This is the inverse of the preprocessing scale: -0.6 gives (0.4 * 127.5)
                        // = 51. The cast truncates toward zero, so 0.5 gives 191.25, which becomes
                        // 191.
                        var r = (int)((outputTensor[0, y, x, 0] + 1) * 127.5f);
                        var g = (int)((outputTensor[0, y, x, 1] + 1) * 127.5f);
                        var b = (int)((outputTensor[0, y, x, 2] + 1) * 127.5f);

                        // Clamping keeps values outside [-1, 1] in byte range. For example, 1.2
                        // gives 280.5, which truncates to 280 and is clamped to 255.
                        r = Math.Clamp(r, 0, 255);
                        g = Math.Clamp(g, 0, 255);
                        b = Math.Clamp(b, 0, 255);

                        pixelSpan[x] = new Rgb24((byte)r, (byte)g, (byte)b);
                    }
                }
            });

            return outputImage;
        }

        /// <summary>
        /// Scan path for all ONNX files containing AnimeGanV2 or AnimeGanV3 models.
        /// </summary>
        /// <param name="path">Path to folder with ONNX models</param>
        /// <returns>List of paths to ONNF models.</returns>
        public static string[] ListModelsInFolder(string path)
        {
            List<string> result = new List<string>();
            // Only files with the .onnx extension directly in the folder are checked, without
            // subfolders.
            foreach (var fileName in Directory.EnumerateFiles(path, "*.onnx"))
            {
                try
                {
                    // Each candidate is opened with default session options just to read its input
                    // names, and it is disposed right after the check.
                    using var session = new InferenceSession(fileName);
                    if (session.InputNames.Any(m => m.ToLower().StartsWith("animeganv3_input") || m.ToLower().StartsWith("animeganv2_input")))
                        result.Add(fileName);
                    else
                        _logger.Information("Model " + fileName + " is not AnimeGan model");
                }
                catch (Exception x)
                {
                    _logger.Error(x, "Model " + fileName + " throws exception");
                    // Rethrowing stops the whole scan, so one file that cannot be loaded means no
                    // list is returned for the folder.
                    throw;
                }
            }
            return result.ToArray();
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing after the first one.
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (this.session != null)
                        this.session.Dispose();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Tento kód neměňte. Vložte kód pro vyčištění do metody Dispose(bool disposing) výše.
            Dispose(disposing: true);
            // Tells the garbage collector that no finalizer needs to run for this object, because
            // its resources are already released.
            GC.SuppressFinalize(this);
        }
    }
}
