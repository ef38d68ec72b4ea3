// Replacements for the game's Logger and ServerTime, in the global namespace so that neither
// clashes with the engine's own Logger.
using System;
using raksha;

public static class Logger
{
	public static void WarnCh(string channel, params object[] values) {
		Print("WARN", channel, values);
	}

	public static void InfoCh(string channel, params object[] values) {
		Print("INFO", channel, values);
	}

	private static void Print(string level, string channel, object[] values) {
		Console.WriteLine("[" + level + " " + channel + "] " + string.Join(" ", values));
	}
}

/// <summary>
/// The server's clock: this machine's clock plus the offset that the last SetCurrentTime found.
/// </summary>
public class ServerTime
{
	public static readonly ServerTime Instance = new ServerTime();

	public long serverTimeMsOffset;

	public static long NowMs { get { return Instance.GetCurrentTimeLongMs(); } }

	public long GetCurrentTimeLongMs() {
		return LocalMs() + serverTimeMsOffset;
	}

	public void SetCurrentTime(long serverTimeMs) {
		serverTimeMsOffset = serverTimeMs - LocalMs();
	}

	private static long LocalMs() {
		return (long)(DateTime.UtcNow - RakshaConstants.Epoch).TotalMilliseconds;
	}
}
