namespace SoldaRia.Models;

/// <summary>
/// Error severity levels for ErrorInformation
/// </summary>
public enum ErrorSeverity
{
    /// <summary>Information message</summary>
    Info = 0,
        
    /// <summary>Warning message</summary>
    Warning = 1,
        
    /// <summary>Error message</summary>
    Error = 2,
        
    /// <summary>Critical error</summary>
    Critical = 3
}
