namespace Models;

public class ClassificationLabel
{
    public string ModelLabelName { get; set; } = string.Empty;

    // A percentage, compared with the whole-number confidence of a prediction.
    public decimal AcceptableThreshold { get; set; }

    public bool IsEnabled { get; set; }
}
