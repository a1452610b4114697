namespace Solrito.Core;

/// <summary>Where the desktop shell is in obtaining and applying an update.</summary>
public enum UpdatePhase { Idle, Downloading, Installing, Failed }

/// <summary>What the last check established.</summary>
public enum UpdateOutcome { Unknown, Available, Current, Unreachable }
