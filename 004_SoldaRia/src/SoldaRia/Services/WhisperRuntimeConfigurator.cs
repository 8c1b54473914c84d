/*
 * Fixes the native Whisper backend load order once per process and builds WhisperFactory instances
 * from a model path. CreateFactory takes the requested mode from an override or from AppConfig,
 * and the first call sets RuntimeOptions.RuntimeLibraryOrder under a lock. Later calls reuse that
 * first mode and log a warning if they ask for a different one. A non-CPU mode tries a GPU-enabled
 * factory and reports GPU use only if a CUDA or Vulkan library actually loaded, while any
 * exception falls back to a CPU factory. The outcome comes back as a WhisperFactoryInitialization.
 */
using SoldaRia.Configuration;
using Microsoft.Extensions.Logging;
using Whisper.net;
using Whisper.net.LibraryLoader;

namespace SoldaRia.Services;

public static partial class WhisperRuntimeConfigurator
{
    /// <summary>
    /// The lock guards both static fields and the write to RuntimeOptions.RuntimeLibraryOrder, so
    /// concurrent first calls configure the order only once.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// This flag is only ever set to true in this class, so the first configured mode stays fixed
    /// for the life of the process.
    /// </summary>
    private static bool _runtimeOrderConfigured;
    private static WhisperAccelerationMode _configuredMode = WhisperAccelerationMode.Auto;

    public static WhisperAccelerationMode ConfiguredMode
    {
        get
        {
            lock (SyncRoot)
            {
                // Before the first factory is created, this reports what the current configuration
                // would request. After that, it reports the locked mode, even if the configuration
                // has since changed.
                return _runtimeOrderConfigured
                    ? _configuredMode
                    : ParseMode(AppConfig.STT.WhisperAccelerationMode);
            }
        }
    }

    public static WhisperAccelerationMode ParseMode(string? value)
    {
        // A null value or an unrecognised word gives Auto, and trimming plus lowercasing means "
        // Vulkan " gives Vulkan.
        return value?.Trim().ToLowerInvariant() switch
        {
            "auto" or "gpu" => WhisperAccelerationMode.Auto,
            "cpu" => WhisperAccelerationMode.Cpu,
            "cuda" => WhisperAccelerationMode.Cuda,
            "vulkan" => WhisperAccelerationMode.Vulkan,
            _ => WhisperAccelerationMode.Auto
        };
    }

    public static WhisperFactoryInitialization CreateFactory(
        string modelPath,
        ILogger? logger,
        WhisperAccelerationMode? accelerationModeOverride = null)
    {
        // An explicit override takes precedence over the configured setting.
        var requestedMode = accelerationModeOverride ?? ParseMode(AppConfig.STT.WhisperAccelerationMode);
        // If the order was set by an earlier call, the mode returned here can differ from
        // requestedMode. The branches below follow configuredMode, while the result still records
        // requestedMode.
        var configuredMode = ConfigureRuntimeOrder(requestedMode, logger);

        if (configuredMode == WhisperAccelerationMode.Cpu)
        {
            var cpuFactory = WhisperFactory.FromPath(modelPath, CreateFactoryOptions(useGpu: false));
            return CreateInitialization(cpuFactory, requestedMode, configuredMode, usedGpu: false, fallbackToCpu: false);
        }

        try
        {
            var gpuFactory = WhisperFactory.FromPath(modelPath, CreateFactoryOptions(useGpu: true));
            // UsedGpu comes from the name of the library that actually loaded, not from the UseGpu
            // option, so a GPU request can still end up on a CPU library without throwing.
            var initialization = CreateInitialization(gpuFactory, requestedMode, configuredMode, IsLoadedGpuRuntime(), fallbackToCpu: false);
            if (initialization.UsedGpu)
            {
                logger?.LogInformation(
                    "Whisper GPU runtime initialized: requested={RequestedMode}, loaded={LoadedRuntime}",
                    requestedMode,
                    initialization.LoadedRuntime);
            }
            else
            {
                logger?.LogInformation(
                    "Whisper runtime selected CPU while GPU mode was requested: requested={RequestedMode}, loaded={LoadedRuntime}",
                    requestedMode,
                    initialization.LoadedRuntime);
            }

            return initialization;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Whisper GPU initialization failed for mode {RequestedMode}. Falling back to CPU.", requestedMode);
            // If building this CPU factory also throws, the exception leaves CreateFactory without
            // being caught.
            var cpuFactory = WhisperFactory.FromPath(modelPath, CreateFactoryOptions(useGpu: false));
            return CreateInitialization(cpuFactory, requestedMode, configuredMode, usedGpu: false, fallbackToCpu: true);
        }
    }

    public static WhisperFactoryOptions CreateFactoryOptions(bool useGpu)
    {
        return new WhisperFactoryOptions
        {
            UseGpu = useGpu
        };
    }

    private static WhisperAccelerationMode ConfigureRuntimeOrder(
        WhisperAccelerationMode requestedMode,
        ILogger? logger)
    {
        lock (SyncRoot)
        {
            if (_runtimeOrderConfigured)
            {
                // A repeated request for the same mode returns quietly, and one for a different
                // mode only logs a warning.
                if (_configuredMode != requestedMode && logger is not null)
                {
                    logger.LogWarning(
                        "Whisper runtime was already configured as {ConfiguredMode}; ignoring later request for {RequestedMode}. Restart the application to change native backend order.",
                        _configuredMode,
                        requestedMode);
                }

                return _configuredMode;
            }

            // The order is set before the flag is raised, all inside the same lock.
            RuntimeOptions.RuntimeLibraryOrder = GetRuntimeLibraryOrder(requestedMode).ToList();
            _configuredMode = requestedMode;
            _runtimeOrderConfigured = true;

            logger?.LogInformation(
                "Whisper runtime preference configured as {Mode}; native load order: {Order}",
                requestedMode,
                string.Join(", ", RuntimeOptions.RuntimeLibraryOrder));

            return _configuredMode;
        }
    }

    private static WhisperFactoryInitialization CreateInitialization(
        WhisperFactory factory,
        WhisperAccelerationMode requestedMode,
        WhisperAccelerationMode configuredMode,
        bool usedGpu,
        bool fallbackToCpu)
    {
        return new WhisperFactoryInitialization(
            factory,
            requestedMode,
            configuredMode,
            usedGpu,
            fallbackToCpu,
            RuntimeOptions.LoadedLibrary?.ToString() ?? "Unknown");
    }

    private static bool IsLoadedGpuRuntime()
    {
        var loadedLibrary = RuntimeOptions.LoadedLibrary?.ToString();
        // This is a case-insensitive substring check: a name containing "cuda" or "vulkan" counts
        // as GPU, and any other name, or null, counts as CPU.
        return loadedLibrary?.Contains("Cuda", StringComparison.OrdinalIgnoreCase) == true
               || loadedLibrary?.Contains("Vulkan", StringComparison.OrdinalIgnoreCase) == true;
    }
}

/// <summary>
/// Carries the created factory together with the requested mode, the mode actually in force,
/// whether a GPU library was used, whether the CPU fallback ran, and the loaded runtime name for
/// diagnostics.
/// </summary>
public sealed record WhisperFactoryInitialization(
    WhisperFactory Factory,
    WhisperAccelerationMode RequestedMode,
    WhisperAccelerationMode ConfiguredMode,
    bool UsedGpu,
    bool FallbackToCpu,
    string LoadedRuntime);
