/*
 * One reported label with its whole-number confidence percentage.
 */
namespace Models;

public class Prediction
{
    public string Label { get; set; } = string.Empty;
    public int Confidence { get; set; }
}
