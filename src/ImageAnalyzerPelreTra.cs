/*
 * Runs images through an ONNX object-detection model and reduces its detections to per-label
 * predictions, filtered by enabled labels and per-label confidence thresholds. The constructor
 * picks one execution provider (CUDA, then DirectML on Windows, then CPU), locks every later
 * session to it, and fills a pool up to the minimum size. Each analysis checks out a session
 * through a semaphore that counts idle sessions held in a concurrent queue. When no session is
 * idle it may first grow the pool by one, and it returns the session afterwards. Disposal sets a
 * flag, cancels in-flight waits, waits for active calls to drain and then disposes every session.
 */
using System.Collections.Concurrent;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Models;
using Models.Enum;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Color = SixLabors.ImageSharp.Color;
using Image = SixLabors.ImageSharp.Image;
using Size = SixLabors.ImageSharp.Size;

namespace ONNXClassifier;

/// <summary>
/// AnalyzeAsync may be called concurrently. Session creation runs only in the constructor or in
/// TryGrowPoolAsync under _poolLock.
/// </summary>
public class ImageAnalyzerPelreTra: IDisposable, IAsyncDisposable
{
    private readonly string _modelPath;
    private readonly int _deviceId;
    private readonly string[] _labels;
    private readonly int _inputWidth;
    private readonly int _inputHeight;
    private readonly string _inputName;
    private readonly bool _useLetterboxPadding;
    /// <summary>
    /// Keyed by model label name, ignoring case; when several entries share a name, the first one's
    /// AcceptableThreshold wins. Thresholds are compared against integer percentages, so they are
    /// on a 0–100 scale.
    /// </summary>
    private readonly Dictionary<string, decimal> _thresholdByLabel;
    /// <summary>
    /// Detections whose label is not in this set are dropped before thresholds are checked.
    /// </summary>
    private readonly HashSet<string> _enabledLabels;
    /// <summary>
    /// Counts idle sessions: it starts at the number created in the constructor, is capped at
    /// _maxSessions, and is released once per session added or returned.
    /// </summary>
    private SemaphoreSlim _sessionAvailable;

    private readonly List<ClassificationLabel> _classificationLabels = [];
    /// <summary>
    /// Holds every session ever created, so disposal reaches checked-out sessions as well as idle
    /// ones.
    /// </summary>
    private readonly List<InferenceSession> _sessions = [];
    /// <summary>
    /// Taken with a zero timeout, so only one caller grows the pool at a time and the others never
    /// block on it.
    /// </summary>
    private readonly SemaphoreSlim _poolLock = new(1, 1);
    /// <summary>
    /// Idle sessions; a caller dequeues only after winning a semaphore slot.
    /// </summary>
    private readonly ConcurrentQueue<InferenceSession> _available = [];
    /// <summary>
    /// Linked into every analysis token, so cancelling it on disposal aborts semaphore waits and
    /// image loading.
    /// </summary>
    private readonly CancellationTokenSource _disposeCts = new();
    private readonly bool _isGpuEnabled;

    private int _minSessions;
    private int _maxSessions;
    private int _sessionCount;
    /// <summary>
    /// Incremented once per analysis that reaches the pool, while _totalProcessed rises only on
    /// successful results, so GetStats counts failed or thrown calls as still in flight.
    /// </summary>
    private long _totalQueued;
    private long _totalProcessed;
    /// <summary>
    /// Counts AnalyzeAsync calls between their increment and their finally block; disposal polls it
    /// until it reaches zero.
    /// </summary>
    private int _activeOperations;
    /// <summary>
    /// Holds 0 or 1 and is set by Interlocked.Exchange, so only the first Dispose or DisposeAsync
    /// call does the cleanup.
    /// </summary>
    private int _disposeStarted;
    private bool _disposed;

    /// <summary>
    /// Provider of the first successful session; every later session is created for it.
    /// </summary>
    private ExecutionProvider? _lockedProvider;

    private const string OutputName = "output0";
    private const float DefaultScoreThreshold = 0.4f;
    private const float SolidColorStdDevThreshold = 6f;
    private const int SolidColorSampleStride = 4;
    /// <summary>
    /// Fills the letterbox borders when the image's aspect ratio differs from the model input's.
    /// </summary>
    private static readonly Color LetterboxPadColor = Color.FromRgb(114, 114, 114);

    public event LogMessage? LogOnnxMessage;
    public event LogGPUEnabled? LogOnnxGPU;
    public ExecutionProvider ActiveProvider { get; private set; }

    public ImageAnalyzerPelreTra(
        string modelPath,
        string labelsPath,
        List<ClassificationLabel> classificationLabels,
        int inputWidth = 416,
        int inputHeight = 416,
        int deviceId = 0,
        bool enableGPU = true,
        int minSessions = 1,
        int maxSessions = 2,
        bool useLetterboxPadding = true)
    {
        _modelPath = modelPath;
        _deviceId = deviceId;
        // One label per line; the line index matches the class index the model emits.
        _labels = File.ReadAllLines(labelsPath);
        _classificationLabels = classificationLabels;
        _inputWidth = inputWidth;
        _inputHeight = inputHeight;
        _isGpuEnabled = enableGPU;
        _useLetterboxPadding = useLetterboxPadding;

        // Raised to 1 so a zero or negative argument still gives a usable pool; both values are
        // reconsidered once the provider is known.
        _minSessions = Math.Max(1, minSessions);
        _maxSessions = Math.Max(1, maxSessions);

        _thresholdByLabel = classificationLabels
            .GroupBy(x => x.ModelLabelName)
            .ToDictionary(x => x.Key, x => x.First().AcceptableThreshold, StringComparer.OrdinalIgnoreCase);

        _enabledLabels = classificationLabels
            .Where(x => x.IsEnabled)
            .Select(x => x.ModelLabelName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        try
        {
            // Must run first: it sets ActiveProvider and _lockedProvider, which the size
            // calculations and later session creation depend on.
            var firstSession = CreateInitialSession(modelPath, deviceId);

            // Max is computed before min because min is clamped to max. Example: on CPU with
            // minSessions 3 and maxSessions 2, max becomes 1 and min becomes 1; on CUDA with 3 and
            // 6, max is 4 and min stays 3.
            _maxSessions = DetermineMaxSessions();
            _minSessions = DetermineMinSessions();

            AddSession(firstSession);
            // The model's first input name is used for every tensor passed to Run.
            _inputName = firstSession.InputMetadata.Keys.First();

            // Starts at 1 because the first session was already added.
            for (var i = 1; i < _minSessions; i++)
            {
                var session = CreateSessionForLockedProvider(modelPath, deviceId);
                AddSession(session);
            }

            // Created after the sessions exist, so its initial count equals the idle queue length.
            _sessionAvailable = new SemaphoreSlim(_sessionCount, _maxSessions);

            // No handler can be attached before the constructor returns, so this raise and the
            // provider log messages reach no subscriber; NotifyCurrentGpuState raises the GPU
            // state again later.
            LogOnnxGPU?.Invoke(IsGpuActive);
        }
        catch
        {
            // Any failure, including a model that no provider can load, disposes whatever was
            // built so far and then rethrows.
            foreach (var s in _sessions)
            {
                try
                {
                    s.Dispose();
                }
                catch
                {
                    /* Intentionally suppressed: best-effort cleanup */
                }
            }

            try
            {
                _poolLock.Dispose();
            }
            catch
            {
                /* Intentionally suppressed: best-effort cleanup */
            }

            try
            {
                // Null-conditional because the failure may occur before the semaphore is created.
                _sessionAvailable?.Dispose();
            }
            catch
            {
                /* Intentionally suppressed: best-effort cleanup */
            }

            try
            {
                _disposeCts.Dispose();
            }
            catch
            {
                /* Intentionally suppressed: best-effort cleanup */
            }

            throw;
        }
    }

    /// <summary>
    /// True only for a GPU provider; a CPU fallback after GPU attempts fail reports false even when
    /// GPU was requested.
    /// </summary>
    public bool IsGpuActive => ActiveProvider is ExecutionProvider.CUDA or ExecutionProvider.DirectML;

    /// <summary>
    /// Lets handlers attached after construction receive the GPU state, which the constructor's own
    /// raise could not deliver.
    /// </summary>
    public void NotifyCurrentGpuState()
    {
        LogOnnxGPU?.Invoke(IsGpuActive);
    }

    public async Task<ImageAnalysisResult> AnalyzeAsync(byte[] imageBytes)
    {
        if (imageBytes == null || imageBytes.Length == 0)
            throw new ArgumentException("Image data is empty.", nameof(imageBytes));

        // Read-only wrapper over the caller's buffer. No cancellation token is passed, so this
        // overload can wait the full 30-second session timeout.
        await using var ms = new MemoryStream(imageBytes, writable: false);
        return await AnalyzeAsync(ms);
    }

    public async Task<ImageAnalysisResult> AnalyzeAsync(
        Stream imageStream,
        CancellationToken token = default)
    {
        // _disposed is set at the end of disposal and _disposeStarted at its start, so the pair
        // also refuses calls made while disposal is running.
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (Volatile.Read(in _disposeStarted) == 1)
            throw new ObjectDisposedException(nameof(ImageAnalyzerPelreTra));

        if (imageStream == null || !imageStream.CanRead)
            throw new ArgumentException("Image stream is invalid.", nameof(imageStream));

        // Registered before a session is checked out, so disposal's drain loop waits for this
        // call.
        Interlocked.Increment(ref _activeOperations);

        // Checked again after the increment, so a disposal that began after the check above either
        // waits for this call or is seen here.
        if (Volatile.Read(in _disposeStarted) == 1)
        {
            Interlocked.Decrement(ref _activeOperations);
            throw new ObjectDisposedException(nameof(ImageAnalyzerPelreTra));
        }

        InferenceSession? session = null;
        var sessionAcquired = false;

        try
        {
            // Either the caller's token or disposal cancels the semaphore wait, format detection
            // and decoding.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(token, _disposeCts.Token);
            var linkedToken = linkedCts.Token;

            Interlocked.Increment(ref _totalQueued);

            // Grows the pool only when no session is idle and the pool is below its cap. The check
            // is not atomic, so TryGrowPoolAsync repeats it under its lock.
            if (_available.IsEmpty && Volatile.Read(in _sessionCount) < _maxSessions) await TryGrowPoolAsync(linkedToken);

            // A timeout returns false rather than throwing. Cancellation throws before
            // sessionAcquired is set, so no slot is released for it.
            var acquired =
                await _sessionAvailable.WaitAsync(TimeSpan.FromSeconds(30), linkedToken);
            if (!acquired) throw new TimeoutException("No inference session became available within 30 seconds.");

            // From here the finally block owes the semaphore one release.
            sessionAcquired = true;

            // Each semaphore slot stands for one queued session, so this dequeue is expected to
            // succeed.
            if (!_available.TryDequeue(out session))
                throw new InvalidOperationException("Session semaphore released but no session was available.");

            // Exceptions from here up to Run, such as an unknown format or corrupt data, propagate
            // to the caller instead of producing a failed result; the finally block still returns
            // the session.
            var format = await Image.DetectFormatAsync(imageStream, linkedToken);
            if (format == null)
                throw new InvalidOperationException("Unknown image format.");

            // Rewinds a seekable stream so decoding starts at the first byte, whatever format
            // detection consumed; a non-seekable stream is decoded from its current position.
            if (imageStream.CanSeek)
                imageStream.Position = 0;

            // Decoded to 8-bit RGB whatever the source format, matching the three-channel tensor
            // built below.
            using var image = await Image.LoadAsync<Rgb24>(imageStream, linkedToken);

            // Captured before resizing mutates the image, so the result reports the original
            // dimensions.
            var sourceWidth = image.Width;
            var sourceHeight = image.Height;

            // Runs on the full-resolution image. A blank frame skips inference and returns
            // Safe/Clear at 100; the session was still checked out and is returned in finally.
            if (IsNearlyUniformColor(image))
            {
                Interlocked.Increment(ref _totalProcessed);

                return new ImageAnalysisResult
                {
                    Format = format.Name,
                    Width = sourceWidth,
                    Height = sourceHeight,
                    TopPrediction = "Safe/Clear",
                    Confidence = 100,
                    Results = [new Prediction { Label = "Safe/Clear", Confidence = 100 }],
                    Provider = ActiveProvider,
                    Success = true
                };
            }

            // Pad mode keeps the aspect ratio and centres the image: 800×400 scales to 416×208
            // inside 416×416, with 104-row gray bands above and below. Stretch mode distorts the
            // aspect ratio instead.
            if (_useLetterboxPadding)
                image.Mutate(x => x.Resize(new ResizeOptions
                {
                    Size = new Size(_inputWidth, _inputHeight),
                    Mode = ResizeMode.Pad,
                    PadColor = LetterboxPadColor,
                    Position = AnchorPositionMode.Center
                }));
            else
                image.Mutate(x => x.Resize(new ResizeOptions
                {
                    Size = new Size(_inputWidth, _inputHeight),
                    Mode = ResizeMode.Stretch
                }));

            // NCHW layout: batch 1, channels R, G, B, then rows and columns at the model input
            // size.
            var tensor = new DenseTensor<float>([ 1, 3, _inputHeight, _inputWidth ]);

            // After resizing, the accessor spans exactly _inputWidth by _inputHeight, matching the
            // tensor. Each byte is scaled to 0–1, e.g. 255 becomes 1.0 and 128 about 0.502.
            image.ProcessPixelRows(accessor =>
            {
                for (var y = 0; y < accessor.Height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (var x = 0; x < accessor.Width; x++)
                    {
                        var p = row[x];
                        tensor[0, 0, y, x] = p.R / 255f;
                        tensor[0, 1, y, x] = p.G / 255f;
                        tensor[0, 2, y, x] = p.B / 255f;
                    }
                }
            });

            var inputs = new List<NamedOnnxValue>
            {
                NamedOnnxValue.CreateFromTensor(_inputName, tensor)
            };

            // Only exceptions from inference and post-processing become a failed result;
            // cancellation is rethrown.
            try
            {
                using var results = session.Run(inputs);
                // First throws if no output has this name, and that exception becomes a failed
                // result below.
                var output = results.First(r => r.Name == OutputName).AsTensor<float>();
                // The output is read as [batch, detection, value]: dimension 1 is the detection
                // count, value 4 is the score and value 5 is the class index stored as a float.
                var count = output.Dimensions[1];
                var predictions = new List<Prediction>();
                for (var i = 0; i < count; i++)
                {
                    var score = output[0, i, 4];
                    // The cast truncates the float class value to an index.
                    var labelIndex = (int)output[0, i, 5];

                    // A global floor applied before any label lookup, so a detection must pass
                    // both this 0.4 floor and its label's own threshold.
                    if (score < DefaultScoreThreshold)
                        continue;

                    var label = GetLabel(labelIndex);
                    if (!_enabledLabels.Contains(label))
                        continue;

                    // A missing or non-positive threshold disables a label even when IsEnabled is
                    // true.
                    if (!_thresholdByLabel.TryGetValue(label, out var threshold) || threshold <= 0)
                        continue;

                    // Example: score 0.874 becomes 87, which is kept with threshold 60 and only
                    // logged with threshold 90.
                    var confidence = (int)Math.Round(score * 100f);

                    // Logged for every detection that passes the floor and label checks, whether
                    // or not it meets its threshold.
                    LogOnnxMessage?.Invoke(
                        $"{label} was found with a confidence score of: {confidence}",
                        LogType.Access
                    );

                    if (confidence >= threshold)
                        predictions.Add(new Prediction
                        {
                            Label = label,
                            Confidence = confidence
                        });
                }

                // Keeps the highest-confidence detection per label and sorts labels by confidence,
                // so index 0 is the top prediction.
                var finalResults = predictions
                    .GroupBy(p => p.Label)
                    .Select(g => g.MaxBy(x => x.Confidence)!)
                    .OrderByDescending(x => x.Confidence)
                    .ToList();

                // With no accepted detection, the result is Safe/Clear at 100, the same shape as
                // the uniform-color shortcut.
                if (finalResults.Count == 0) finalResults.Add(new Prediction { Label = "Safe/Clear", Confidence = 100 });

                Interlocked.Increment(ref _totalProcessed);

                return new ImageAnalysisResult
                {
                    Format = format.Name,
                    Width = sourceWidth,
                    Height = sourceHeight,
                    TopPrediction = finalResults[0].Label,
                    Confidence = finalResults[0].Confidence,
                    Results = finalResults,
                    Provider = ActiveProvider,
                    Success = true
                };
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Failed results are not counted in _totalProcessed.
                LogOnnxMessage?.Invoke("[AnalyzeAsync] Inference failed: " + ex.Message, LogType.Error);

                return new ImageAnalysisResult
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                    Provider = ActiveProvider
                };
            }
        }
        finally
        {
            // Once disposal has started the session is not requeued; DisposeManagedResources
            // disposes it through _sessions.
            if (sessionAcquired && session != null && Volatile.Read(in _disposeStarted) == 0)
            {
                _available.Enqueue(session);

                try
                {
                    // The semaphore may be disposed concurrently. SemaphoreFullException is logged
                    // rather than thrown, so the finally block always reaches the decrement.
                    _sessionAvailable.Release();
                }
                catch (ObjectDisposedException)
                {
                    /* Intentionally suppressed: object already disposed */
                }
                catch (SemaphoreFullException)
                {
                    LogOnnxMessage?.Invoke("[ImageAnalyzer] Session semaphore was already full.", LogType.Error);
                }
            }

            // Must come last, because disposal waits for this counter to reach zero before
            // disposing sessions.
            Interlocked.Decrement(ref _activeOperations);
        }
    }

    /// <summary>
    /// Adds at most one session per call without making other callers wait. Only
    /// ObjectDisposedException is swallowed; a failed session creation propagates out of
    /// AnalyzeAsync.
    /// </summary>
    private async Task TryGrowPoolAsync(CancellationToken token)
    {
        // CPU pools are capped at one session, so they never grow.
        if (ActiveProvider == ExecutionProvider.CPU)
            return;

        if (_disposed || Volatile.Read(in _disposeStarted) == 1)
            return;

        var lockTaken = false;

        try
        {
            // Zero timeout: if another caller holds the lock, this caller returns at once and
            // waits on the semaphore instead.
            lockTaken = await _poolLock.WaitAsync(0, token);
            if (!lockTaken)
                return;

            // Checked again under the lock, because disposal or another grower may have acted
            // since the first checks.
            if (_disposed || Volatile.Read(in _disposeStarted) == 1)
                return;

            if (Volatile.Read(in _sessionCount) >= _maxSessions)
                return;

            var initialCount = Volatile.Read(in _sessionCount);
            // Math.Min with 1 limits growth to a single session: max 4 with count 2 gives target
            // 1.
            var target = Math.Min(1, _maxSessions - initialCount);

            for (var i = 0; i < target; i++)
            {
                var session = CreateSessionForLockedProvider(_modelPath, _deviceId);
                AddSession(session);
                // Released after the session is queued, so whichever waiter wins the slot finds a
                // session; that may be a different caller than this one.
                _sessionAvailable.Release();
            }

            LogOnnxMessage?.Invoke(
                $"[ImageAnalyzer] Pool grew from {initialCount} to {Volatile.Read(in _sessionCount)} sessions.",
                LogType.Access
            );
        }
        catch (ObjectDisposedException)
        {
            /* Intentionally suppressed: object already disposed */
        }
        finally
        {
            if (lockTaken)
                try
                {
                    _poolLock.Release();
                }
                catch
                {
                    /* Intentionally suppressed: best-effort cleanup */
                }
        }
    }

    /// <summary>
    /// Built from separate reads, so the values may disagree under load. InFlight includes failed
    /// calls, since only successes raise _totalProcessed.
    /// </summary>
    public PoolStats GetStats()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var total = Interlocked.Read(in _totalQueued);
        var processed = Interlocked.Read(in _totalProcessed);

        return new PoolStats
        {
            TotalSessions = Volatile.Read(in _sessionCount),
            AvailableSessions = _available.Count,
            TotalQueued = total,
            TotalProcessed = processed,
            InFlight = total - processed
        };
    }

    /// <summary>
    /// Tries CUDA, then DirectML on Windows, each only when GPU is enabled, and finally CPU. A GPU
    /// attempt that throws is logged and the next one is tried, and the chosen provider is stored
    /// in both ActiveProvider and _lockedProvider.
    /// </summary>
    private InferenceSession CreateInitialSession(string modelPath, int deviceId)
    {
        if (_isGpuEnabled)
        {
            try
            {
                using var options = CreateGpuSessionOptions();
                options.AppendExecutionProvider_CUDA(deviceId);
                // CPU is registered after the GPU provider so that ONNX Runtime can run on CPU any
                // operator the GPU provider cannot handle.
                options.AppendExecutionProvider_CPU(1);

                // Appending the provider or creating the session may throw when the provider is
                // unavailable; both sit inside the try.
                var session = new InferenceSession(modelPath, options);

                ActiveProvider = ExecutionProvider.CUDA;
                _lockedProvider = ExecutionProvider.CUDA;

                LogOnnxMessage?.Invoke(
                    $"[ImageAnalyzer] Using CUDA device {deviceId}.",
                    LogType.Access
                );

                return session;
            }
            catch (Exception ex)
            {
                LogOnnxMessage?.Invoke(
                    "[ImageAnalyzer] CUDA unavailable: " + ex.Message,
                    LogType.Access
                );
            }
        }

        if (_isGpuEnabled && OperatingSystem.IsWindows())
            try
            {
                using var options = CreateGpuSessionOptions();
                options.AppendExecutionProvider_DML(deviceId);
                options.AppendExecutionProvider_CPU(1);

                var session = new InferenceSession(modelPath, options);

                ActiveProvider = ExecutionProvider.DirectML;
                _lockedProvider = ExecutionProvider.DirectML;

                LogOnnxMessage?.Invoke(
                    $"[ImageAnalyzer] Using DirectML device {deviceId}.",
                    LogType.Access
                );

                return session;
            }
            catch (Exception ex)
            {
                LogOnnxMessage?.Invoke(
                    "[ImageAnalyzer] DirectML unavailable: " + ex.Message,
                    LogType.Access
                );
            }

        ActiveProvider = ExecutionProvider.CPU;
        _lockedProvider = ExecutionProvider.CPU;

        LogOnnxMessage?.Invoke(
            "[ImageAnalyzer] Using CPU.",
            LogType.Access
        );

        // The CPU path has no try, so a failure here reaches the constructor's cleanup.
        using var cpuOptions = CreateCpuSessionOptions();
        return new InferenceSession(modelPath, cpuOptions);
    }

    /// <summary>
    /// Used for every session after the first so the pool never mixes providers; a failure throws
    /// rather than falling back. The default arm covers a provider that was never selected.
    /// </summary>
    private InferenceSession CreateSessionForLockedProvider(string modelPath, int deviceId)
    {
        return _lockedProvider switch
        {
            ExecutionProvider.CUDA => CreateCudaSession(modelPath, deviceId),
            ExecutionProvider.DirectML => CreateDirectMlSession(modelPath, deviceId),
            ExecutionProvider.CPU => new InferenceSession(modelPath, CreateCpuSessionOptions()),
            _ => throw new InvalidOperationException("No ONNX execution provider has been selected.")
        };
    }

    private InferenceSession CreateCudaSession(string modelPath, int deviceId)
    {
        using var options = CreateGpuSessionOptions();
        options.AppendExecutionProvider_CUDA(deviceId);
        options.AppendExecutionProvider_CPU(1);
        return new InferenceSession(modelPath, options);
    }

    private InferenceSession CreateDirectMlSession(string modelPath, int deviceId)
    {
        using var options = CreateGpuSessionOptions();
        options.AppendExecutionProvider_DML(deviceId);
        options.AppendExecutionProvider_CPU(1);
        return new InferenceSession(modelPath, options);
    }

    /// <summary>
    /// Leaves cores free for other work: 8 cores give 6 threads, 4 give 2, 2 give 1, and 1 is
    /// raised to 1.
    /// </summary>
    private static SessionOptions CreateCpuSessionOptions()
    {
        var intraOpThreads = Environment.ProcessorCount >= 4
            ? Math.Max(1, Environment.ProcessorCount - 2)
            : Math.Max(1, Environment.ProcessorCount - 1);

        return new SessionOptions
        {
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
            InterOpNumThreads = 1,
            IntraOpNumThreads = intraOpThreads,
            EnableMemoryPattern = true
        };
    }

    /// <summary>
    /// Intra-op threads follow the pool cap clamped to 1–4. During construction _maxSessions still
    /// holds the argument value, which clamps the same way, so the first session gets the same
    /// count as later ones.
    /// </summary>
    private SessionOptions CreateGpuSessionOptions()
    {
        return new SessionOptions
        {
            ExecutionMode = ExecutionMode.ORT_PARALLEL,
            InterOpNumThreads = 1,
            IntraOpNumThreads = Math.Clamp(_maxSessions, 1, 4),
            EnableMemoryPattern = true
        };
    }

    /// <summary>
    /// Not synchronized itself; it is called only from the constructor and from TryGrowPoolAsync
    /// under _poolLock.
    /// </summary>
    private void AddSession(InferenceSession session)
    {
        _sessions.Add(session);
        _available.Enqueue(session);
        Interlocked.Increment(ref _sessionCount);
    }

    private int DetermineMinSessions()
    {
        return Math.Clamp(_minSessions, 1, _maxSessions);
    }

    /// <summary>
    /// Depends on ActiveProvider, so it is valid only after CreateInitialSession; GPU pools allow
    /// up to four sessions and CPU pools one.
    /// </summary>
    private int DetermineMaxSessions()
    {
        return ActiveProvider switch
        {
            ExecutionProvider.CPU => 1,
            ExecutionProvider.CUDA => Math.Clamp(_maxSessions, 1, 4),
            ExecutionProvider.DirectML => Math.Clamp(_maxSessions, 1, 4),
            _ => 1
        };
    }

    /// <summary>
    /// An index past the end of the label file gives a synthetic name such as class_7, which passes
    /// the filters only if a classification label uses that exact name.
    /// </summary>
    private string GetLabel(int index)
    {
        if (index >= _labels.Length)
            return $"class_{index}";

        return _labels[index];
    }

    /// <summary>
    /// Measures the grayscale standard deviation over every fourth pixel in each direction; a
    /// 1000×1000 image gives 250×250 = 62,500 samples. A value under 6 counts as a solid color.
    /// </summary>
    private static bool IsNearlyUniformColor(Image<Rgb24> image)
    {
        long sum = 0;
        long sumSquares = 0;
        long count = 0;

        image.ProcessPixelRows(accessor =>
        {
            for (var y = 0; y < accessor.Height; y += SolidColorSampleStride)
            {
                var row = accessor.GetRowSpan(y);

                for (var x = 0; x < row.Length; x += SolidColorSampleStride)
                {
                    var pixel = row[x];
                    // An integer average, so hue is ignored: a pure red and a pure green image
                    // both read as a flat gray level of 85 and count as uniform.
                    var grayscale = (pixel.R + pixel.G + pixel.B) / 3;

                    sum += grayscale;
                    sumSquares += grayscale * grayscale;
                    count++;
                }
            }
        });

        if (count == 0)
            return false;

        var mean = sum / (double)count;
        // Population variance as the mean of squares minus the squared mean. Small negative values
        // from floating-point rounding are clamped to zero before the square root.
        var variance = sumSquares / (double)count - mean * mean;
        var stdDev = Math.Sqrt(Math.Max(0, variance));

        return stdDev < SolidColorStdDevThreshold;
    }

    #region DISPOSE

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    public async ValueTask DisposeAsync()
    {
        await DisposeAsyncCore();
        GC.SuppressFinalize(this);
    }

    private async ValueTask DisposeAsyncCore()
    {
        // Only the first disposer proceeds; later calls return at once, even if the first has not
        // finished.
        if (Interlocked.Exchange(ref _disposeStarted, 1) == 1)
            return;

        try
        {
            // Cancels the semaphore wait and image loading in every in-flight AnalyzeAsync through
            // its linked token.
            _disposeCts.Cancel();
        }
        catch
        {
            /* Intentionally suppressed: best-effort cleanup */
        }

        while (Volatile.Read(in _activeOperations) > 0) await Task.Delay(10);

        // Runs only after the active-operation count, polled every 10 ms, reaches zero, so no
        // session is disposed while a call still holds it.
        DisposeManagedResources();
        _disposed = true;
    }

    protected virtual void Dispose(bool disposing)
    {
        if (Interlocked.Exchange(ref _disposeStarted, 1) == 1)
            return;

        // The finalizer passes false, which only marks the object disposed and leaves managed
        // resources alone.
        if (disposing)
        {
            try
            {
                _disposeCts.Cancel();
            }
            catch
            {
                /* Intentionally suppressed: best-effort cleanup */
            }

            while (Volatile.Read(in _activeOperations) > 0) Thread.Sleep(10);

            // Same drain as the async path, but it blocks the calling thread with Thread.Sleep.
            DisposeManagedResources();
        }

        _disposed = true;
    }

    /// <summary>
    /// Disposes every session, including any checked out when disposal began, then empties the pool
    /// and disposes the synchronization objects. Each step swallows its own exception so later
    /// steps still run.
    /// </summary>
    private void DisposeManagedResources()
    {
        foreach (var session in _sessions)
            try
            {
                session.Dispose();
            }
            catch
            {
                /* Intentionally suppressed: best-effort cleanup */
            }

        _sessions.Clear();
        Volatile.Write(ref _sessionCount, 0);

        while (_available.TryDequeue(out _))
        {
        }

        try
        {
            _poolLock.Dispose();
        }
        catch
        {
            /* Intentionally suppressed: best-effort cleanup */
        }

        try
        {
            _sessionAvailable?.Dispose();
        }
        catch
        {
            /* Intentionally suppressed: best-effort cleanup */
        }

        try
        {
            _disposeCts.Dispose();
        }
        catch
        {
            /* Intentionally suppressed: best-effort cleanup */
        }
    }

    ~ImageAnalyzerPelreTra()
    {
        Dispose(false);
    }

    #endregion

    /// <summary>
    /// Raised with IsGpuActive at construction and by NotifyCurrentGpuState.
    /// </summary>
    public delegate void LogGPUEnabled(bool isGPUEnabled);

    /// <summary>
    /// The log type defaults to FlowControl when a caller omits it.
    /// </summary>
    public delegate void LogMessage(string message, LogType logType = LogType.FlowControl);
}
