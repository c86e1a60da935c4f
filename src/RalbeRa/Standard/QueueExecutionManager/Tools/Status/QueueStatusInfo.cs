/*
 * Queue snapshot built by TaskManager.QueueStatus; the per-type counts and task statuses stay null
 * when the queue is empty.
 */
using System;
using System.Collections.Generic;


namespace RalbeRa.Standard.QueueExecutionManager.Tools.Status
{
	[Serializable]
	public sealed class QueueStatusInfo
	{
		public bool IsRunning { get; set; } = false;
		public bool? IsRunningAlive { get; set; } = null;
		public int TotalWorksCount { get; set; } = 0;
		public Dictionary<string, int>? WorksCountsByType { get; set; } = null;
		public List<WorkTaskStatus>? WorkTasksStatuses { get; set; } = null;
	}
}
