namespace ZenraFen;

/// <summary>One bounded, read-only PlayerController identity observation.</summary>
public sealed record ProbePlayer(int Index, string? Player, string? Controller,
  string? Pawn, string? Camera);
