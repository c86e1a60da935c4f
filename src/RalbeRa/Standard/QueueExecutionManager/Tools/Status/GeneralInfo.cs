/*
 * Snapshot of host and dispatcher state, filled by TaskManager.GeneralInformation; User is the
 * domain and account name joined by a backslash.
 */
using System;


namespace RalbeRa.Standard.QueueExecutionManager.Tools.Status
{
	[Serializable]
	public sealed class GeneralInfo
	{
		public string OperatingSystem { get; set; } = null!;
		public string Version { get; set; } = null!;
		public string ProcessName { get; set; } = null!;
		public int ProcessId { get; set; } = 0;
		public string WorkDirectory { get; set; } = null!;
		public string User { get; set; } = null!;
		public bool IsRunning { get; set; } = false;
	}
}
