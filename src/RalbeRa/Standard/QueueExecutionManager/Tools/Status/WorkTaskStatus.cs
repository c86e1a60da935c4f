/*
 * Serializable view of one task, with dates and state kept as text; TaskManager status queries
 * return it and QueueStatusInfo lists it.
 */
using System;
using System.Collections.Generic;


namespace RalbeRa.Standard.QueueExecutionManager.Tools.Status
{
	[Serializable]
	public sealed class WorkTaskStatus
	{
		public string Guid { get; set; } = null!;
		public string TypeName { get; set; } = null!;
		public int Priority { get; set; } = 0;
		public string CreatedAt { get; set; } = null!;
		public string UpdatedAt { get; set; } = null!;
		public string State { get; set; } = null!;
		public Dictionary<string, string> ExecutorStatus { get; set; } = null!;
		public bool IsProcessAlive { get; set; } = false;
		public List<WorkTaskHistoryRecord> History { get; set; } = null!;
	}
}
