namespace FenlaTor.Core;

/// <summary>
/// A failure of the local AI host, carried as a typed exception with its
/// message.
/// </summary>
public sealed class LocalAIFailure(string message) : Exception(message);
