// Replaces the detection result types of the NuGet package YoloV8 (Compunet.YoloV8.Data), which
// no registry here serves: only the members the analyzer calls.
using SixLabors.ImageSharp;

namespace Compunet.YoloV8.Data
{
    /// <summary>
    /// The boxes one Detect call found, best confidence first.
    /// </summary>
    public class DetectionResult
    {
        public BoundingBox[] Boxes { get; init; }
    }

    /// <summary>
    /// One detected object: its class, its bounds in the pixels of the detected image and the
    /// class score.
    /// </summary>
    public class BoundingBox
    {
        public YoloV8Class Class { get; init; }
        public Rectangle Bounds { get; init; }
        public float Confidence { get; init; }
    }

    /// <summary>
    /// A class of the model, as its "names" metadata gives it.
    /// </summary>
    public class YoloV8Class
    {
        public int Id { get; init; }
        public string Name { get; init; }
    }
}
