using System;
using System.IO;
using System.Threading;

namespace VALSALOR.Tools
{
/// <summary>
/// Path parts by letter: D drive, P path, N name, E extension with its dot. Both '\' and '/'
/// separate the parts, so local paths and http addresses split alike.
/// </summary>
public class JF_ToolsFile
{
	private static int LastSeparator(string Path_p)
	{
		return Path_p.LastIndexOfAny(new char[] { '\\', '/' });
	}

	public static string ParsePath_NE(string Path_p)
	{
		return Path_p.Substring(LastSeparator(Path_p) + 1);
	}

	public static string ParsePath_E(string Path_p)
	{
		string name_NE = ParsePath_NE(Path_p);
		int dot = name_NE.LastIndexOf('.');
		return dot < 0 ? "" : name_NE.Substring(dot);
	}

	public static string ParsePath_N(string Path_p)
	{
		string name_NE = ParsePath_NE(Path_p);
		return name_NE.Substring(0, name_NE.Length - ParsePath_E(Path_p).Length);
	}

	public static string ParsePath_DP(string Path_p)
	{
		int separator = LastSeparator(Path_p);
		return separator < 0 ? "" : Path_p.Substring(0, separator);
	}

	public static string ParsePath_DPN(string Path_p)
	{
		return Path_p.Substring(0, Path_p.Length - ParsePath_E(Path_p).Length);
	}

	/// <summary>
	/// Opens the file; while it is locked by another process the open is tried again until the
	/// timeout has passed. Without a timeout it is tried once.
	/// </summary>
	public static FileStream FileStreamGet(string File_DPNE, FileMode Mode_p, FileAccess Access_p, FileShare Share_p, Nullable<TimeSpan> Timeout_p = null)
	{
		DateTime giveUp = DateTime.Now + Timeout_p.GetValueOrDefault(TimeSpan.Zero);
		while (true) {
			try {
				return new FileStream(File_DPNE, Mode_p, Access_p, Share_p);
			} catch (IOException) when (File.Exists(File_DPNE) && DateTime.Now < giveUp) {
				Thread.Sleep(100);
			}
		}
	}
}
}
