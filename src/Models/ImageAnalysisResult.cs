/*
 * Outcome of analysing one image: its format and source size, the predictions with the top one,
 * the provider used, and success or an error.
 */
using Models.Enum;

namespace Models;

public class ImageAnalysisResult
{
    public string Format { get; set; } = string.Empty;
    public int Width { get; set; }
    public int Height { get; set; }
    public string TopPrediction { get; set; } = string.Empty;
    public int Confidence { get; set; }
    public List<Prediction> Results { get; set; } = [];
    public ExecutionProvider Provider { get; set; }
    public bool Success { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
}
