// The library's start: analyses image files with a model and its labels file.
// Run as: dotnet run --project example -- MODEL.onnx LABELS.txt IMAGE...
using Models;
using ONNXClassifier;

if (args.Length < 3)
{
    Console.Error.WriteLine("Usage: dotnet run --project example -- MODEL.onnx LABELS.txt IMAGE...");
    return 1;
}

// Every label of the labels file is reported once its confidence reaches 50.
var labels = File.ReadAllLines(args[1])
    .Select(line => new ClassificationLabel { ModelLabelName = line, AcceptableThreshold = 50, IsEnabled = true })
    .ToList();

await using var analyzer = new ImageAnalyzerPelreTra(args[0], args[1], labels);
analyzer.LogOnnxMessage += (message, logType) => Console.WriteLine($"[{logType}] {message}");
analyzer.LogOnnxGPU += isGpuEnabled => Console.WriteLine($"[GPU] enabled: {isGpuEnabled}");
analyzer.NotifyCurrentGpuState();

foreach (var path in args.Skip(2))
{
    var name = Path.GetFileName(path);

    try
    {
        var result = await analyzer.AnalyzeAsync(File.ReadAllBytes(path));

        if (!result.Success)
        {
            Console.WriteLine($"{name}: error: {result.ErrorMessage}");
            continue;
        }

        Console.WriteLine(
            $"{name}: Success {result.Success}, {result.TopPrediction} {result.Confidence}, " +
            $"{result.Format} {result.Width}x{result.Height}, {result.Provider}");
        foreach (var prediction in result.Results)
            Console.WriteLine($"  {prediction.Label}: {prediction.Confidence}");
    }
    catch (Exception ex)
    {
        Console.WriteLine($"{name}: error: {ex.Message}");
    }
}

var stats = analyzer.GetStats();
Console.WriteLine(
    $"Sessions {stats.TotalSessions}, available {stats.AvailableSessions}, queued {stats.TotalQueued}, " +
    $"processed {stats.TotalProcessed}, in flight {stats.InFlight}");
return 0;
