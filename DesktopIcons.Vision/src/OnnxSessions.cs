using Microsoft.ML.OnnxRuntime;

namespace DesktopIcons.Vision;

/// <summary>
/// Picks the fastest execution provider that actually works on this machine and reports which one
/// was chosen. DirectML is only tried when DESKICONS_AI_DEVICE=gpu; otherwise, or if it fails, CPU.
/// </summary>
internal static class OnnxSessions
{
    /// <summary>
    /// device is "DirectML" or "CPU". GPU is tried only when DESKICONS_AI_DEVICE is "gpu", in any
    /// case.
    /// </summary>
    public static InferenceSession Create(string path, out string device)
    {
        if (string.Equals(Environment.GetEnvironmentVariable("DESKICONS_AI_DEVICE"), "gpu", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                using var options = new SessionOptions
                {
                    GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                    // DirectML requires sequential execution and no memory pattern.
                    EnableMemoryPattern = false,
                    ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
                    LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR
                };
                // Adapter index 0.
                options.AppendExecutionProvider_DML(0);
                var session = new InferenceSession(path, options);
                device = "DirectML";
                return session;
            }
            catch (Exception)
            {
                // No DirectML provider on this box: CPU below.
            }
        }
        // Also reached when the DirectML session threw for any reason, so a model that fails to
        // load is retried on CPU.
        device = "CPU";
        return CreateCpu(path);
    }

    /// <summary>
    /// Fixed CPU provider, using half of the logical processors for intra-op work.
    /// </summary>
    public static InferenceSession CreateCpu(string path)
    {
        using var options = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            IntraOpNumThreads = Math.Max(1, Environment.ProcessorCount / 2),
            LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR
        };
        return new InferenceSession(path, options);
    }
}
