namespace FenlaTor.Core;

/// A recognizer's transcript text together with its tokens.
public sealed record ParakeetResult(string Text, IReadOnlyList<SpeechToken> Tokens);
