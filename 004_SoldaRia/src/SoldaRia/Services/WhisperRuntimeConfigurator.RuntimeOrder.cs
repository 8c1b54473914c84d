using Whisper.net.LibraryLoader;

namespace SoldaRia.Services;

public static partial class WhisperRuntimeConfigurator
{
    /// <summary>
    /// Native Whisper.net libraries to try, in order, for the given mode. GPU modes end with the CPU libraries
    /// so that a machine without that GPU runtime still loads Whisper.
    /// </summary>
    public static IEnumerable<RuntimeLibrary> GetRuntimeLibraryOrder(WhisperAccelerationMode mode)
    {
        return mode switch
        {
            WhisperAccelerationMode.Cpu => new[] { RuntimeLibrary.Cpu, RuntimeLibrary.CpuNoAvx },
            WhisperAccelerationMode.Cuda => new[] { RuntimeLibrary.Cuda, RuntimeLibrary.Cuda12, RuntimeLibrary.Cpu, RuntimeLibrary.CpuNoAvx },
            WhisperAccelerationMode.Vulkan => new[] { RuntimeLibrary.Vulkan, RuntimeLibrary.Cpu, RuntimeLibrary.CpuNoAvx },
            _ => new[] { RuntimeLibrary.Cuda, RuntimeLibrary.Cuda12, RuntimeLibrary.Vulkan, RuntimeLibrary.Cpu, RuntimeLibrary.CpuNoAvx }
        };
    }
}
