using Models;
using Models.Enum;
using ONNXClassifier;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using StandInModel;
using Xunit;

namespace ONNXClassifier.Tests;

public class ImageAnalyzerPelreTraTests
{
    private static readonly string Folder = Directory.CreateTempSubdirectory("onnxclassifier-tests").FullName;
    private static readonly string ModelPath = WriteModel();
    private static readonly string LabelsPath = WriteLabels("labels.txt", "red", "green", "blue");

    private static string WriteModel()
    {
        var path = Path.Combine(Folder, "stand-in.onnx");
        StandInModelWriter.Write(path);
        return path;
    }

    private static string WriteLabels(string name, params string[] labels)
    {
        var path = Path.Combine(Folder, name);
        File.WriteAllLines(path, labels);
        return path;
    }

    private static List<ClassificationLabel> Labels(decimal threshold, params string[] names)
    {
        return names.Select(n => new ClassificationLabel
        {
            ModelLabelName = n, AcceptableThreshold = threshold, IsEnabled = true
        }).ToList();
    }

    // Draws a PNG whose top and bottom halves are filled with the given colours.
    private static byte[] Png(int width, int height, Rgb24 top, Rgb24 bottom)
    {
        using var image = new Image<Rgb24>(width, height);
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
            image[x, y] = y < height / 2 ? top : bottom;

        using var ms = new MemoryStream();
        image.SaveAsPng(ms);
        return ms.ToArray();
    }

    private static readonly Rgb24 Red = new(255, 0, 0);
    private static readonly Rgb24 Black = new(0, 0, 0);

    [Fact]
    public async Task Analysis_finds_the_red_half()
    {
        await using var analyzer = new ImageAnalyzerPelreTra(ModelPath, LabelsPath,
            Labels(50, "red", "green", "blue"), useLetterboxPadding: false);

        var result = await analyzer.AnalyzeAsync(Png(200, 100, Red, Black));

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal("red", result.TopPrediction);
        Assert.Equal(100, result.Confidence);
        Assert.Equal("PNG", result.Format);
        Assert.Equal(200, result.Width);
        Assert.Equal(100, result.Height);
        Assert.Equal(ExecutionProvider.CPU, result.Provider);
    }

    [Fact]
    public async Task Two_minimum_sessions_are_capped_to_the_one_CPU_session()
    {
        await using var analyzer = new ImageAnalyzerPelreTra(ModelPath, LabelsPath,
            Labels(50, "red"), minSessions: 2);

        Assert.Equal(1, analyzer.GetStats().TotalSessions);
        Assert.True((await analyzer.AnalyzeAsync(Png(200, 100, Red, Black))).Success);
    }
}
