/*
 * Sample executor that waits a zero delay, appends a line describing the run to a shared log file,
 * and reports a success or failure decided when the instance is constructed. GetStatus exposes the
 * stage string, which ExecuteAsync updates as it goes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using RalbeRa.Standard.QueueExecutionManager.Tools.Globals;
using RalbeRa.Standard.QueueExecutionManagerInterfaces;

namespace RalbeRa.Standard.QueueExecutionManager.Sample
{
	internal sealed class InternalSampleExecutor : IExecutor
	{
		private static readonly Random ExecutorRandom = new(Environment.TickCount);
		private static readonly string FileDirectory = Constants.BaseLogsDirectory;
		private static readonly object FileLock = new();

		private static ulong _nextTaskId = 0;

		private readonly TimeSpan _delayTimeSpan;
		private readonly ulong _id;
		private readonly bool _success;
		private string _stage;

		private static string FileToWritePath => Path.Combine(FileDirectory, "InternalSampleExecutor.log");
		
		public InternalSampleExecutor()
		{
			// Ids are counted from 0 across all instances in the process.
			_id = _nextTaskId++;
			_delayTimeSpan = TimeSpan.FromSeconds(0);
			// Next(1, 20) yields 1 to 19, so 14 of the 19 values (1 to 14) mean success.
			_success = ExecutorRandom.Next(1, 20) <= 14;
			_stage = "Создана";
		}

		public async Task<ExecutionResult> ExecuteAsync(object? input)
		{
			_stage = "Ожидание";
			await Task.Delay(_delayTimeSpan);

			_stage = "Запись файла";
			string result = $"Задача: id = {_id}, задержка = {_delayTimeSpan}, код задачи = {input}" + (_success ? " - Успех" : " - Провал");

			// One static lock serializes the writers of all executors.
			lock (FileLock)
			{
				bool isWritten = false;
				int failedAttempts = 0;

				// Retries every 100 ms, up to 300 attempts (about 30 s). If every attempt fails
				// the line is lost, but the result is still returned.
				do
				{
					try
					{
						File.AppendAllText(FileToWritePath, result + Environment.NewLine);
						isWritten = true;
					}
					catch
					{
						failedAttempts++;
						Thread.Sleep(100);
					}
				} while (isWritten == false && failedAttempts < 300);
			}

			_stage = "Завершение";
			return new ExecutionResult() { Success = _success, Message = result };
		}


		public Dictionary<string, string> GetStatus() => new()
		{
			{ "Delay", _delayTimeSpan.ToString() },
			{ "Id", _id.ToString() },
			{ "Stage", _stage },
		};
	}
}
