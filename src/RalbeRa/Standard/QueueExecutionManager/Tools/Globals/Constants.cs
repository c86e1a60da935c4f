/*
 * Shared formatting values: a timestamp format, the log root under the application directory, and
 * JSON options.
 */
using System;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace RalbeRa.Standard.QueueExecutionManager.Tools.Globals
{
	internal static class Constants
	{
		internal const string
			DateTimeToStringFormat = "yyyy-MM-dd HH:mm:ss.fff";


		internal static readonly string
			BaseLogsDirectory = Path.Combine(AppContext.BaseDirectory, "QueueExecutionManager-Logs");


		/// <summary>
		/// Builds a new options object on each call. The encoder leaves Basic Latin and Cyrillic
		/// unescaped so Cyrillic text stays readable, and comments in input JSON are skipped.
		/// </summary>
		internal static JsonSerializerOptions GetJsonOptions(bool writeIndented) => new JsonSerializerOptions
		{
			Encoder = JavaScriptEncoder.Create(
							System.Text.Unicode.UnicodeRanges.BasicLatin,
							System.Text.Unicode.UnicodeRanges.Cyrillic
			),
			WriteIndented = writeIndented,
			ReadCommentHandling = JsonCommentHandling.Skip,
		};
	}
}
