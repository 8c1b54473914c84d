/*
 * Enumerates the acceleration modes Auto, Cpu, Cuda and Vulkan.
 */
using Whisper.net;
using Whisper.net.Ggml;

namespace SoldaRia.Services;

public enum WhisperAccelerationMode
{
    Auto,
    Cpu,
    Cuda,
    Vulkan
}
