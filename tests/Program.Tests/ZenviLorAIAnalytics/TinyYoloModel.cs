/*
 * Builds a small ONNX detection model by hand and writes it with protobuf-net, so the detector's
 * output for a painted picture can be worked out by hand. Write lays a grid of cells over the
 * input and spreads each class's red, green and blue weights evenly over a cell-sized Conv kernel.
 * It reshapes the per-cell scores to [1, classes, anchors] and concatenates them after a constant
 * box tensor, in YOLOv8's output layout. EnsureInAIModels writes the default four-class model once
 * into AIModels beside the assemblies. The nested classes mirror only the onnx.proto messages and
 * field numbers this writer fills.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProtoBuf;

namespace Program.Tests.ZenviLorAIAnalytics
{
    /// <summary>
    /// Writes a tiny ONNX model shaped like a YOLOv8 detection export: input "images" [1, 3, S, S],
    /// output "output0" [1, 4 + classes, anchors] and the class names in the "names" metadata.
    /// Each anchor is one cell of a grid over the input; its box is the cell and each class score
    /// is a weighted sum of the cell's mean red, green and blue plus a bias (one strided Conv), so
    /// a cell filled with one colour scores 1 for the class that colour is given to.
    /// </summary>
    public static class TinyYoloModel
    {
        /// <summary>Red: person, green: car, blue: handbag, white: dog.</summary>
        public static readonly (string Name, float R, float G, float B, float Bias)[] Classes =
        {
            ("person", 1, -1, -1, 0), ("car", -1, 1, -1, 0), ("handbag", -1, -1, 1, 0), ("dog", 1, 1, 1, -2)
        };

        /// <summary>
        /// Serialises EnsureInAIModels across threads of one process, so parallel tests never write
        /// or move the file at the same time.
        /// </summary>
        private static readonly object m_Lock = new object();

        /// <summary>
        /// Puts the 64x64 model with 16-pixel cells and the four classes above into AIModels/
        /// beside the assemblies, where DetectorYoloAI looks for it.
        /// </summary>
        public static void EnsureInAIModels()
        {
            lock (m_Lock)
            {
                var path = Path.Combine(AppContext.BaseDirectory, "AIModels", "tiny-yolov8.onnx");
                // An existing file is kept as it is, so a change to Classes has no effect until
                // that file is deleted.
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Writes under a .tmp name and then moves it, so the model path never shows a
                    // half-written file.
                    Write(Path.ChangeExtension(path, ".tmp"), 64, 16, Classes);
                    File.Move(Path.ChangeExtension(path, ".tmp"), path);
                }
            }
        }

        public static void Write(string p_Path, int p_Size, int p_Cell, (string Name, float R, float G, float B, float Bias)[] p_Classes)
        {
            // grid uses integer division, so a remainder of p_Size beyond whole cells belongs to
            // no cell. With 64 and 16: grid 4, anchors 16, area 256.
            int classes = p_Classes.Length, grid = p_Size / p_Cell, anchors = grid * grid, area = p_Cell * p_Cell;
            // Orders kernel weights as [classes, 3, cell, cell]. Each pixel of a channel gets the
            // class weight divided by the cell area, so the Conv yields weight times the channel's
            // mean; with 16-pixel cells each weight is ±1/256. A white cell (1, 1, 1) scores 1 + 1
            // + 1 − 2 = 1 for dog and 1 − 1 − 1 = −1 for person. A red cell scores 1 for person
            // and −1 for the rest.
            var weights = p_Classes.SelectMany(c => new[] { c.R, c.G, c.B }.SelectMany(w => Enumerable.Repeat(w / area, area))).ToArray();
            // Stores boxes channel-major as [1, 4, anchors]: all centre x values, then all centre
            // y values, widths and heights.
            var boxes = new float[4 * anchors];
            for (int a = 0; a < anchors; a++)
            {
                // Anchor a is column a % grid and row a / grid, the same row-major order the
                // Reshape gives the Conv output. With grid 4, anchor 5 is cell (1, 1): centre (24,
                // 24), size 16, box 16..32.
                boxes[a] = (a % grid + 0.5f) * p_Cell;
                boxes[anchors + a] = (a / grid + 0.5f) * p_Cell;
                boxes[2 * anchors + a] = p_Cell;
                boxes[3 * anchors + a] = p_Cell;
            }

            // Conv, with kernel and stride both one cell, gives [1, classes, grid, grid]. Reshape
            // turns it into [1, classes, anchors], and Concat on axis 1 puts the boxes first,
            // giving output0 [1, 4 + classes, anchors]. Tensor DataType 1 and 7 are ONNX FLOAT and
            // INT64; attribute Type 2 is INT. The names metadata reads like {0: 'person', 1:
            // 'car', ...} in class order.
            var model = new ModelProto
            {
                IrVersion = 8,
                OpsetImport = { new OperatorSetIdProto { Version = 13 } },
                ProducerName = "Program.Tests",
                MetadataProps = { new StringStringEntryProto { Key = "names", Value = "{" + string.Join(", ", p_Classes.Select((c, i) => $"{i}: '{c.Name}'")) + "}" } },
                Graph = new GraphProto
                {
                    Name = "tiny-yolov8",
                    Node =
                    {
                        new NodeProto { Input = { "images", "W", "B" }, Output = { "cells" }, OpType = "Conv",
                            Attribute = { Ints("kernel_shape", p_Cell, p_Cell), Ints("strides", p_Cell, p_Cell) } },
                        new NodeProto { Input = { "cells", "shape" }, Output = { "scores" }, OpType = "Reshape" },
                        new NodeProto { Input = { "boxes", "scores" }, Output = { "output0" }, OpType = "Concat",
                            Attribute = { new AttributeProto { Name = "axis", I = 1, Type = 2 } } },
                    },
                    Initializer =
                    {
                        new TensorProto { Name = "W", DataType = 1, Dims = { classes, 3, p_Cell, p_Cell }, FloatData = weights },
                        new TensorProto { Name = "B", DataType = 1, Dims = { classes }, FloatData = p_Classes.Select(c => c.Bias).ToArray() },
                        new TensorProto { Name = "shape", DataType = 7, Dims = { 3 }, Int64Data = new long[] { 1, classes, anchors } },
                        new TensorProto { Name = "boxes", DataType = 1, Dims = { 1, 4, anchors }, FloatData = boxes },
                    },
                    Input = { Value("images", 1, 3, p_Size, p_Size) },
                    Output = { Value("output0", 1, 4 + classes, anchors) },
                },
            };
            // File.Create replaces any file already at p_Path.
            using (var file = File.Create(p_Path))
            {
                Serializer.Serialize(file, model);
            }
        }

        /// <summary>
        /// Type 7 marks the attribute as an INTS list, so Ints is read rather than I.
        /// </summary>
        private static AttributeProto Ints(string p_Name, params long[] p_Values)
        {
            return new AttributeProto { Name = p_Name, Ints = p_Values, Type = 7 };
        }

        /// <summary>
        /// Declares a float tensor (ElemType 1) with fixed dimensions, used for the graph's input
        /// and output.
        /// </summary>
        private static ValueInfoProto Value(string p_Name, params long[] p_Dims)
        {
            var shape = new TensorShapeProto();
            shape.Dim.AddRange(p_Dims.Select(d => new Dimension { DimValue = d }));
            return new ValueInfoProto { Name = p_Name, Type = new TypeProto { TensorType = new TensorTypeProto { ElemType = 1, Shape = shape } } };
        }

        #region onnx.proto (the subset written here)
        /// <summary>
        /// Field numbers follow onnx.proto, and a reader decodes by number, so a changed number
        /// makes the field unreadable or misread. Properties left null are not written.
        /// </summary>
        [ProtoContract] public class ModelProto
        {
            [ProtoMember(1)] public long IrVersion { get; set; }
            [ProtoMember(2)] public string ProducerName { get; set; }
            [ProtoMember(7)] public GraphProto Graph { get; set; }
            [ProtoMember(8)] public List<OperatorSetIdProto> OpsetImport { get; } = new List<OperatorSetIdProto>();
            [ProtoMember(14)] public List<StringStringEntryProto> MetadataProps { get; } = new List<StringStringEntryProto>();
        }

        [ProtoContract] public class OperatorSetIdProto
        {
            [ProtoMember(1)] public string Domain { get; set; }
            [ProtoMember(2)] public long Version { get; set; }
        }

        [ProtoContract] public class StringStringEntryProto
        {
            [ProtoMember(1)] public string Key { get; set; }
            [ProtoMember(2)] public string Value { get; set; }
        }

        [ProtoContract] public class GraphProto
        {
            [ProtoMember(1)] public List<NodeProto> Node { get; } = new List<NodeProto>();
            [ProtoMember(2)] public string Name { get; set; }
            [ProtoMember(5)] public List<TensorProto> Initializer { get; } = new List<TensorProto>();
            [ProtoMember(11)] public List<ValueInfoProto> Input { get; } = new List<ValueInfoProto>();
            [ProtoMember(12)] public List<ValueInfoProto> Output { get; } = new List<ValueInfoProto>();
        }

        [ProtoContract] public class NodeProto
        {
            [ProtoMember(1)] public List<string> Input { get; } = new List<string>();
            [ProtoMember(2)] public List<string> Output { get; } = new List<string>();
            [ProtoMember(4)] public string OpType { get; set; }
            [ProtoMember(5)] public List<AttributeProto> Attribute { get; } = new List<AttributeProto>();
        }

        [ProtoContract] public class AttributeProto
        {
            [ProtoMember(1)] public string Name { get; set; }
            [ProtoMember(3)] public long I { get; set; }
            /// <summary>
            /// IsPacked writes the numbers as one length-delimited block, a form protobuf readers
            /// accept for repeated numeric fields.
            /// </summary>
            [ProtoMember(8, IsPacked = true)] public long[] Ints { get; set; }
            [ProtoMember(20)] public int Type { get; set; }
        }

        [ProtoContract] public class TensorProto
        {
            /// <summary>
            /// Lists dims outermost first, as in [classes, 3, cell, cell] for W.
            /// </summary>
            [ProtoMember(1, IsPacked = true)] public List<long> Dims { get; } = new List<long>();
            [ProtoMember(2)] public int DataType { get; set; }
            [ProtoMember(4, IsPacked = true)] public float[] FloatData { get; set; }
            [ProtoMember(7, IsPacked = true)] public long[] Int64Data { get; set; }
            [ProtoMember(8)] public string Name { get; set; }
        }

        [ProtoContract] public class ValueInfoProto
        {
            [ProtoMember(1)] public string Name { get; set; }
            [ProtoMember(2)] public TypeProto Type { get; set; }
        }

        [ProtoContract] public class TypeProto
        {
            [ProtoMember(1)] public TensorTypeProto TensorType { get; set; }
        }

        [ProtoContract] public class TensorTypeProto
        {
            [ProtoMember(1)] public int ElemType { get; set; }
            [ProtoMember(2)] public TensorShapeProto Shape { get; set; }
        }

        [ProtoContract] public class TensorShapeProto
        {
            [ProtoMember(1)] public List<Dimension> Dim { get; } = new List<Dimension>();
        }

        [ProtoContract] public class Dimension
        {
            [ProtoMember(1)] public long DimValue { get; set; }
        }
        #endregion
    }
}
