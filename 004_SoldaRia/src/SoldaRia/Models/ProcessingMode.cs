namespace SoldaRia.Models;

/// <summary>
/// Processing mode for logic execution.
/// Defines where the actual processing work happens.
/// </summary>
public enum ProcessingMode
{
    /// <summary>
    /// Local processing - processing work happens locally within the current instance
    /// </summary>
    Local = 0,
        
    /// <summary>
    /// gRPC processing - processing work is delegated to a remote gRPC server instance
    /// </summary>
    Grpc = 1,
        
    /// <summary>
    /// Demo processing - uses predefined demo data instead of real processing
    /// </summary>
    Demo = 2
}
