/*
 * One timestamped entry, with the time kept as text.
 */
using System;

namespace RalbeRa.Standard.QueueExecutionManager.Tools.Status
{
	[Serializable]
	public sealed class WorkTaskHistoryRecord
	{
		public string DateTime { get; set; } = null!;
		public string Description { get; set; } = null!;
	}
}
