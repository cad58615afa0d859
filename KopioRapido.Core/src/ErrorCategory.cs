using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Serilog;

namespace KopioRapido.Core;

/// <summary>
/// Represents the classification of errors that can occur during file operations
/// </summary>
public enum ErrorCategory
{
    /// <summary>Temporary errors that might succeed on retry (network issues, file locks, etc.)</summary>
    Transient,
    
    /// <summary>Persistent errors that won't resolve with simple retries (permissions, disk full, etc.)</summary>
    Persistent,
    
    /// <summary>Resource-related errors (out of memory, disk space, etc.)</summary>
    ResourceExhaustion,
    
    /// <summary>System-level errors (OS issues, hardware failures, etc.)</summary>
    SystemError,
    
    /// <summary>Antivirus interference or file scanning delays</summary>
    AntivirusScan,
    
    /// <summary>Unknown or unclassified errors</summary>
    Unknown
}
