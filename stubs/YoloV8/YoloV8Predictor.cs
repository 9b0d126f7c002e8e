// Replaces the predictor of the NuGet package YoloV8 (Compunet.YoloV8), which no registry here
// serves: only the members the analyzer calls, running a YOLOv8 ONNX export on ONNX Runtime.
using System.Text.RegularExpressions;
using Compunet.YoloV8.Data;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Compunet.YoloV8
{
    /// <summary>
    /// Detects objects with a YOLOv8 detection model: one image input [1, 3, H, W] of RGB values
    /// from 0 to 1, one output [1, 4 + classes, anchors] holding each anchor's centre x, centre y,
    /// width and height in input pixels and then one score per class. The class names come from
    /// the model's "names" metadata.
    /// </summary>
    public class YoloV8Predictor : IDisposable
    {
        private const float m_Confidence = 0.25f;
        private const float m_IoU = 0.45f;

        private readonly InferenceSession m_Session;
        private readonly string m_InputName;
        private readonly int m_InputWidth;
        private readonly int m_InputHeight;
        private readonly YoloV8Class[] m_Classes;

        private YoloV8Predictor(string p_ModelPath)
        {
            m_Session = new InferenceSession(p_ModelPath);
            var input = m_Session.InputMetadata.First();
            m_InputName = input.Key;
            m_InputHeight = input.Value.Dimensions[2];
            m_InputWidth = input.Value.Dimensions[3];
            // The export writes the names as a Python dict: {0: 'person', 1: 'bicycle', ...}.
            m_Session.ModelMetadata.CustomMetadataMap.TryGetValue("names", out var names);
            m_Classes = Regex.Matches(names ?? "", @"(\d+)\s*:\s*(['""])(.*?)\2")
                .Select(m => new YoloV8Class { Id = int.Parse(m.Groups[1].Value), Name = m.Groups[3].Value })
                .OrderBy(c => c.Id).ToArray();
        }

        public static YoloV8Predictor Create(string p_ModelPath)
        {
            return new YoloV8Predictor(p_ModelPath);
        }

        /// <summary>
        /// Stretches the image to the model's input, runs it, keeps each anchor's best class above
        /// the confidence threshold, suppresses the boxes of one class that overlap a better one,
        /// and gives the boxes in the pixels of p_Image.
        /// </summary>
        public DetectionResult Detect(Image p_Image)
        {
            var tensor = new DenseTensor<float>(new[] { 1, 3, m_InputHeight, m_InputWidth });
            using (var rgb = p_Image.CloneAs<Rgb24>())
            {
                if (rgb.Width != m_InputWidth || rgb.Height != m_InputHeight)
                {
                    rgb.Mutate(x => x.Resize(m_InputWidth, m_InputHeight));
                }
                for (int y = 0; y < m_InputHeight; y++)
                {
                    for (int x = 0; x < m_InputWidth; x++)
                    {
                        var pixel = rgb[x, y];
                        tensor[0, 0, y, x] = pixel.R / 255f;
                        tensor[0, 1, y, x] = pixel.G / 255f;
                        tensor[0, 2, y, x] = pixel.B / 255f;
                    }
                }
            }

            var inputs = new[] { NamedOnnxValue.CreateFromTensor(m_InputName, tensor) };
            using (var outputs = m_Session.Run(inputs))
            {
                var output = outputs.First().AsTensor<float>();
                var scaleX = (float)p_Image.Width / m_InputWidth;
                var scaleY = (float)p_Image.Height / m_InputHeight;
                var classCount = output.Dimensions[1] - 4;
                var candidates = new List<BoundingBox>();
                for (int a = 0; a < output.Dimensions[2]; a++)
                {
                    var best = 0;
                    for (int c = 1; c < classCount; c++)
                    {
                        if (output[0, 4 + c, a] > output[0, 4 + best, a])
                        {
                            best = c;
                        }
                    }
                    var score = output[0, 4 + best, a];
                    if (score < m_Confidence)
                    {
                        continue;
                    }

                    float cx = output[0, 0, a], cy = output[0, 1, a], w = output[0, 2, a], h = output[0, 3, a];
                    var bounds = Rectangle.FromLTRB(
                        (int)Math.Round((cx - w / 2) * scaleX), (int)Math.Round((cy - h / 2) * scaleY),
                        (int)Math.Round((cx + w / 2) * scaleX), (int)Math.Round((cy + h / 2) * scaleY));
                    var yoloClass = best < m_Classes.Length ? m_Classes[best] : new YoloV8Class { Id = best, Name = best.ToString() };
                    candidates.Add(new BoundingBox { Class = yoloClass, Bounds = bounds, Confidence = score });
                }

                var kept = new List<BoundingBox>();
                foreach (var box in candidates.OrderByDescending(b => b.Confidence))
                {
                    if (!kept.Any(k => k.Class.Id == box.Class.Id && IoU(k.Bounds, box.Bounds) > m_IoU))
                    {
                        kept.Add(box);
                    }
                }
                return new DetectionResult { Boxes = kept.ToArray() };
            }
        }

        private static float IoU(Rectangle p_A, Rectangle p_B)
        {
            var intersection = Rectangle.Intersect(p_A, p_B);
            float overlap = intersection.Width * intersection.Height;
            float union = p_A.Width * p_A.Height + p_B.Width * p_B.Height - overlap;
            return union > 0 ? overlap / union : 0;
        }

        public void Dispose()
        {
            m_Session.Dispose();
        }
    }
}
