// Stand-in for the trained detection model that callers hand the library: it detects nothing.
// It writes a small ONNX model in the detector's layout whose scores are the mean colour channels
// of the image's top and bottom halves, so a half that is pure red scores 1.0 as class 0.
// Run as: dotnet run --project stubs/StandInModel -- PATH
using Onnx;

namespace StandInModel;

public static class StandInModelWriter
{
    public static void Main(string[] args)
    {
        Write(args[0]);
        Console.WriteLine($"Stand-in model written to {args[0]}");
    }

    public static void Write(string path)
    {
        var graph = new GraphProto { Name = "stand_in_detector" };
        // Input "images" is [1, 3, H, W] with H and W left open; output "output0" is [1, 6, 6],
        // one row a half and channel: 4 box values, the score at index 4, the class at index 5.
        graph.Input.Add(FloatValue("images", new() { DimValue = 1 }, new() { DimValue = 3 },
            new() { DimParam = "H" }, new() { DimParam = "W" }));
        graph.Output.Add(FloatValue("output0", new() { DimValue = 1 }, new() { DimValue = 6 },
            new() { DimValue = 6 }));

        graph.Initializer.Add(Int64Tensor("reduce_axes", [2, 3]));
        graph.Initializer.Add(Int64Tensor("unsqueeze_axes", [2]));
        graph.Initializer.Add(FloatTensor("boxes", [1, 6, 4], new float[24]));
        graph.Initializer.Add(FloatTensor("classes", [1, 6, 1], [0, 1, 2, 0, 1, 2]));

        var split = Node("Split", ["images"], ["top", "bottom"]);
        split.Attribute.Add(IntAttribute("axis", 2));
        split.Attribute.Add(IntAttribute("num_outputs", 2));
        graph.Node.Add(split);

        foreach (var half in new[] { "top", "bottom" })
        {
            var mean = Node("ReduceMean", [half, "reduce_axes"], [half + "_means"]);
            mean.Attribute.Add(IntAttribute("keepdims", 0));
            graph.Node.Add(mean);
        }

        var means = Node("Concat", ["top_means", "bottom_means"], ["means"]);
        means.Attribute.Add(IntAttribute("axis", 1));
        graph.Node.Add(means);
        graph.Node.Add(Node("Unsqueeze", ["means", "unsqueeze_axes"], ["scores"]));

        var output = Node("Concat", ["boxes", "scores", "classes"], ["output0"]);
        output.Attribute.Add(IntAttribute("axis", 2));
        graph.Node.Add(output);

        var model = new ModelProto { IrVersion = 8, ProducerName = "StandInModel", Graph = graph };
        model.OpsetImport.Add(new OperatorSetIdProto { Domain = "", Version = 18 });
        model.WriteToFile(path);
    }

    private static ValueInfoProto FloatValue(string name, params TensorShapeProto.Types.Dimension[] dims)
    {
        var shape = new TensorShapeProto();
        shape.Dim.AddRange(dims);

        return new ValueInfoProto
        {
            Name = name,
            Type = new TypeProto
            {
                TensorType = new TypeProto.Types.Tensor
                {
                    ElemType = (int)TensorProto.Types.DataType.Float,
                    Shape = shape
                }
            }
        };
    }

    private static TensorProto Int64Tensor(string name, long[] values)
    {
        var tensor = new TensorProto { Name = name, DataType = (int)TensorProto.Types.DataType.Int64 };
        tensor.Dims.Add(values.Length);
        tensor.Int64Data.AddRange(values);
        return tensor;
    }

    private static TensorProto FloatTensor(string name, long[] dims, float[] values)
    {
        var tensor = new TensorProto { Name = name, DataType = (int)TensorProto.Types.DataType.Float };
        tensor.Dims.AddRange(dims);
        tensor.FloatData.AddRange(values);
        return tensor;
    }

    private static NodeProto Node(string opType, string[] inputs, string[] outputs)
    {
        var node = new NodeProto { OpType = opType, Name = outputs[0] };
        node.Input.AddRange(inputs);
        node.Output.AddRange(outputs);
        return node;
    }

    private static AttributeProto IntAttribute(string name, long value)
    {
        return new AttributeProto { Name = name, Type = AttributeProto.Types.AttributeType.Int, I = value };
    }
}
