/*
 * Hardware backends an analysis can run on: the CPU, CUDA or DirectML.
 */
namespace Models.Enum;

public enum ExecutionProvider
{
    CPU,
    CUDA,
    DirectML
}
