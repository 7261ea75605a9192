namespace ScreenLock.Models;

/// <summary>
/// The address of a received OSC 1.0 message; its arguments are not read.
/// </summary>
public record OscMessage(string Address);
