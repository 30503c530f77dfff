using Models;
using Models.Enum;
using Onnx;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using StandInModel;
using Xunit;

namespace ONNXClassifier.Tests;

public class ImageAnalyzerPelreTraTests
{
    /// <summary>
    /// Declared before ModelPath and LabelsPath because static initializers run in textual order;
    /// the two writers below read Folder and would get null if it came later.
    /// </summary>
    private static readonly string Folder = Directory.CreateTempSubdirectory("onnxclassifier-tests").FullName;
    private static readonly string ModelPath = WriteModel();
    private static readonly string LabelsPath = WriteLabels("labels.txt", "red", "green", "blue");

    private static readonly Rgb24 Red = new(255, 0, 0);
    private static readonly Rgb24 Black = new(0, 0, 0);

    private static string WriteModel()
    {
        var path = Path.Combine(Folder, "stand-in.onnx");
        StandInModelWriter.Write(path);
        return path;
    }

    /// <summary>
    /// Writes one label a line; the line order gives the names of classes 0, 1 and 2, so red, green
    /// and blue line up with the model's channels.
    /// </summary>
    private static string WriteLabels(string name, params string[] labels)
    {
        var path = Path.Combine(Folder, name);
        File.WriteAllLines(path, labels);
        return path;
    }

    /// <summary>
    /// Every name gets the same threshold and is enabled; a label left out of the list has no
    /// setting, which the settings test shows leaves its predictions unreported.
    /// </summary>
    private static List<ClassificationLabel> Labels(decimal threshold, params string[] names)
    {
        return names.Select(n => new ClassificationLabel
        {
            ModelLabelName = n, AcceptableThreshold = threshold, IsEnabled = true
        }).ToList();
    }

    /// <summary>
    /// Turns letterbox padding off, so any image is stretched to the model input and its top half
    /// stays the model's top half; labelsPath lets one test swap in a shorter labels file.
    /// </summary>
    private static ImageAnalyzerPelreTra Stretching(List<ClassificationLabel> labels, string? labelsPath = null)
    {
        return new ImageAnalyzerPelreTra(ModelPath, labelsPath ?? LabelsPath, labels, useLetterboxPadding: false);
    }

    /// <summary>
    /// Calls pixel with (x, y) for every pixel and returns the encoded PNG, the form AnalyzeAsync
    /// takes as bytes.
    /// </summary>
    private static byte[] Png(int width, int height, Func<int, int, Rgb24> pixel)
    {
        using var image = new Image<Rgb24>(width, height);
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
            image[x, y] = pixel(x, y);

        using var ms = new MemoryStream();
        image.SaveAsPng(ms);
        return ms.ToArray();
    }

    // At the model's 416x416 input size the image is not resampled, so each half's mean is exact.
    private static byte[] Halves(Rgb24 top, Rgb24 bottom, int width = 416, int height = 416)
    {
        // Rows below height / 2 get the top colour, so for a height of 100 rows 0 to 49 are top
        // and 50 to 99 bottom; an odd height gives the extra row to the bottom.
        return Png(width, height, (_, y) => y < height / 2 ? top : bottom);
    }

    [Fact]
    public async Task Analysis_finds_the_red_half()
    {
        await using var analyzer = Stretching(Labels(50, "red", "green", "blue"));

        // The 200x100 image is stretched, not padded, so its red top half still fills the model's
        // top half and scores 255/255, that is 100, while Width and Height report the source size.
        var result = await analyzer.AnalyzeAsync(Halves(Red, Black, 200, 100));

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal("red", result.TopPrediction);
        Assert.Equal(100, result.Confidence);
        Assert.Equal("PNG", result.Format);
        Assert.Equal(200, result.Width);
        Assert.Equal(100, result.Height);
        Assert.Equal(ExecutionProvider.CPU, result.Provider);
    }

    [Fact]
    public async Task Loading_falls_back_to_CPU_and_reports_no_GPU()
    {
        await using var analyzer = new ImageAnalyzerPelreTra(ModelPath, LabelsPath, Labels(50, "red"));
        var reported = new List<bool>();
        analyzer.LogOnnxGPU += reported.Add;

        // NotifyCurrentGpuState raises LogOnnxGPU once with the current state, which here must be
        // false.
        analyzer.NotifyCurrentGpuState();

        Assert.Equal(ExecutionProvider.CPU, analyzer.ActiveProvider);
        Assert.False(analyzer.IsGpuActive);
        Assert.Equal([false], reported);
    }

    [Fact]
    public async Task Two_minimum_sessions_are_capped_to_the_one_CPU_session()
    {
        // Two sessions are asked for, but the pool is expected to hold one on the CPU provider,
        // and analysis must still succeed with it.
        await using var analyzer = new ImageAnalyzerPelreTra(ModelPath, LabelsPath,
            Labels(50, "red"), minSessions: 2);

        Assert.Equal(1, analyzer.GetStats().TotalSessions);
        Assert.True((await analyzer.AnalyzeAsync(Halves(Red, Black))).Success);
    }

    [Fact]
    public async Task Stats_count_the_analyses()
    {
        await using var analyzer = Stretching(Labels(50, "red"));
        await analyzer.AnalyzeAsync(Halves(Red, Black));
        await analyzer.AnalyzeAsync(Halves(Black, Red));

        var stats = analyzer.GetStats();

        // Two sequential analyses leave the one session free again: both were queued and
        // processed, and none is in flight.
        Assert.Equal(
            (1, 1, 2L, 2L, 0L),
            (stats.TotalSessions, stats.AvailableSessions, stats.TotalQueued, stats.TotalProcessed, stats.InFlight));
    }

    [Fact]
    public async Task Concurrent_analyses_share_the_one_session_and_a_cancelled_call_throws()
    {
        await using var analyzer = Stretching(Labels(50, "red"));
        var image = Halves(Red, Black);

        // Four concurrent calls over one session must all complete with the red result, so none
        // may fail for lack of a free session.
        var results = await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => analyzer.AnalyzeAsync(image)));

        Assert.All(results, r => Assert.Equal("red", r.TopPrediction));
        // The token is already cancelled, and this call goes through the Stream overload;
        // ThrowsAny also accepts TaskCanceledException, which derives from
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            analyzer.AnalyzeAsync(new MemoryStream(image), new CancellationToken(true)));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_disposed_analyzer_refuses_work(bool disposeAsync)
    {
        var analyzer = Stretching(Labels(50, "red"));

        // Both disposal paths are covered, and each must leave AnalyzeAsync and GetStats refusing
        // work.
        if (disposeAsync)
            await analyzer.DisposeAsync();
        else
            analyzer.Dispose();

        await Assert.ThrowsAsync<ObjectDisposedException>(() => analyzer.AnalyzeAsync(Halves(Red, Black)));
        Assert.Throws<ObjectDisposedException>(() => analyzer.GetStats());
    }

    [Theory]
    [InlineData(0)]
    [InlineData(4)]
    public async Task A_nearly_uniform_image_is_clear_without_inference(int noise)
    {
        await using var analyzer = Stretching(Labels(50, "red"));
        var messages = new List<string>();
        analyzer.LogOnnxMessage += (message, _) => messages.Add(message);
        var random = new Random(1);

        // With noise 4 each red value lies in 196 to 204, since the upper bound of Next is
        // exclusive, and the fixed seed 1 keeps the image the same every run. A red near 200 would
        // score about 78 if inferred, above the threshold of 50, so a clear result together with
        // no "was found" message shows inference was skipped.
        var result = await analyzer.AnalyzeAsync(
            Png(416, 416, (_, _) => new Rgb24((byte)(200 + random.Next(-noise, noise + 1)), 0, 0)));

        Assert.Equal(("Safe/Clear", 100), (result.TopPrediction, result.Confidence));
        Assert.DoesNotContain(messages, m => m.Contains("was found"));
    }

    /// <summary>
    /// Red 153 scores 60 and red 89 scores about 35; each row rules red out a different way, and
    /// every case must yield Safe/Clear at 100 with a single entry in Results.
    /// </summary>
    [Theory]
    [InlineData("red", 50, false, 153)] // disabled
    [InlineData("red", 70, true, 153)] // 60 is under the threshold
    [InlineData("red", 0, true, 153)] // a threshold of 0
    [InlineData("green", 50, true, 153)] // red has no setting
    [InlineData("red", 10, true, 89)] // 35 is under the 0.4 floor
    public async Task Predictions_that_the_settings_rule_out_leave_the_image_clear(
        string label, int threshold, bool enabled, byte red)
    {
        await using var analyzer = Stretching(
            [new ClassificationLabel { ModelLabelName = label, AcceptableThreshold = threshold, IsEnabled = enabled }]);

        var result = await analyzer.AnalyzeAsync(Halves(new Rgb24(red, 0, 0), Black));

        Assert.Equal(("Safe/Clear", 100), (result.TopPrediction, result.Confidence));
        Assert.Single(result.Results);
    }

    [Fact]
    public async Task Each_label_keeps_its_highest_prediction_and_results_are_ordered()
    {
        await using var analyzer = Stretching(Labels(50, "red", "green", "blue"));

        // Red scores 60 in the top half and 80 in the bottom one; green scores 100 below.
        var result = await analyzer.AnalyzeAsync(Halves(new Rgb24(153, 0, 0), new Rgb24(204, 255, 0)));

        // Red appears in both halves and only its higher 80 is kept; results must be in falling
        // confidence, and blue, scoring 0 in both halves, must be absent.
        Assert.Equal([("green", 100), ("red", 80)], result.Results.Select(p => (p.Label, p.Confidence)));
        Assert.Equal(("green", 100), (result.TopPrediction, result.Confidence));
    }

    [Fact]
    public async Task Letterbox_padding_lowers_the_score_that_stretching_gives()
    {
        var image = Halves(Red, Black, 200, 100);
        await using var stretching = Stretching(Labels(50, "red"));
        await using var padding = new ImageAnalyzerPelreTra(ModelPath, LabelsPath, Labels(50, "red"));

        var stretched = await stretching.AnalyzeAsync(image);
        var padded = await padding.AnalyzeAsync(image);

        Assert.Equal("red", padded.TopPrediction);
        // Stretching scores 100 here; padding puts non-image pixels into the halves the model
        // averages, and the test only requires a lower score with red still on top.
        Assert.True(padded.Confidence < stretched.Confidence, $"{padded.Confidence} < {stretched.Confidence}");
    }

    [Fact]
    public async Task A_class_past_the_labels_file_matches_a_label_named_class_N()
    {
        // This labels file names only classes 0 and 1, so the blue class 2 has no name in it and
        // can only be matched by the setting named class_2.
        var twoLabels = WriteLabels("two-labels.txt", "red", "green");
        await using var analyzer = Stretching(Labels(50, "class_2"), twoLabels);

        var result = await analyzer.AnalyzeAsync(Halves(new Rgb24(0, 0, 255), Black));

        Assert.Equal(("class_2", 100), (result.TopPrediction, result.Confidence));
    }

    [Fact]
    public async Task Input_that_is_no_image_throws()
    {
        await using var analyzer = Stretching(Labels(50, "red"));
        var closed = new MemoryStream();
        closed.Dispose();

        // Bad input must throw rather than come back as a failed result, unlike the inference
        // error in the next test.
        await Assert.ThrowsAsync<ArgumentException>(() => analyzer.AnalyzeAsync([]));
        await Assert.ThrowsAsync<ArgumentException>(() => analyzer.AnalyzeAsync(closed));
        await Assert.ThrowsAsync<InvalidOperationException>(() => analyzer.AnalyzeAsync("not an image"u8.ToArray()));
    }

    [Fact]
    public async Task An_inference_failure_is_returned_as_an_error()
    {
        var model = ModelProto.Parser.ParseFromFile(ModelPath);
        model.Graph.Output[0].Name = "renamed";
        // Both names change together, so the graph stays consistent and the analyzer still loads
        // it; the failure then comes during analysis and must come back as Success false with a
        // message, not as an exception.
        model.Graph.Node.Last().Output[0] = "renamed";
        var renamedPath = Path.Combine(Folder, "renamed-output.onnx");
        model.WriteToFile(renamedPath);
        await using var analyzer = new ImageAnalyzerPelreTra(renamedPath, LabelsPath, Labels(50, "red"));

        var result = await analyzer.AnalyzeAsync(Halves(Red, Black));

        Assert.False(result.Success);
        Assert.NotEmpty(result.ErrorMessage);
    }
}
