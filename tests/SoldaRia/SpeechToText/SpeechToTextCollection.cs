using Xunit;

namespace CalsaVel.Tests.SoldaRia.SpeechToText;

/// <summary>
/// SoldaRia's settings (AppConfig, its models folder) are process-wide: the classes that set them run in this
/// collection, alone, after the collections that run in parallel.
/// </summary>
[CollectionDefinition("SoldaRia speech to text", DisableParallelization = true)]
public class SpeechToTextCollection
{
}
