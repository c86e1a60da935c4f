/*
 * Shared values for the queue manager: the timestamp format, the log root under the application
 * base directory, and a fresh JSON options object on each call that leaves Latin and Cyrillic text
 * unescaped and skips comments when reading.
 */
using System;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Tools.Globals
{
	internal static class Constants
    {
		internal const string DateTimeToStringFormat = "yyyy-MM-dd HH:mm:ss.fff";

		internal static readonly string BaseLogsDirectory = Path.Combine(AppContext.BaseDirectory, "QueueExecutionManager-Logs");

		internal static JsonSerializerOptions GetJsonOptions(bool writeIndented)
		{
			return new JsonSerializerOptions
			{
				Encoder = JavaScriptEncoder.Create(UnicodeRanges.BasicLatin, UnicodeRanges.Cyrillic),
				WriteIndented = writeIndented,
				ReadCommentHandling = JsonCommentHandling.Skip
			};
		}
	}
}
