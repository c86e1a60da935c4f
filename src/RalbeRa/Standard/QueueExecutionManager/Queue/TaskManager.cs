/*
 * Runs named work tasks on background threads under a single dispatcher loop. NewTask adds a task
 * to the shared queue and starts the loop thread if none is marked running. Each pass of the loop
 * moves tasks with dead threads to Error, drops finished tasks, and starts waiting tasks on their
 * own threads through executors loaded by type name. Callers poll status and collect results with
 * BringResponseFromEndedTask, which removes the task. Every access to the queue happens under a
 * lock on the queue object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;

using RalbeRa.Standard.ObjectsFactory;
using RalbeRa.Standard.QueueExecutionManagerInterfaces;

using RalbeRa.Standard.QueueExecutionManager.Tools.Globals;
using RalbeRa.Standard.QueueExecutionManager.Tools.Logging;
using RalbeRa.Standard.QueueExecutionManager.Tools.Status;


namespace RalbeRa.Standard.QueueExecutionManager.Queue
{
	public class TaskManager
	{
		private readonly TasksQueue _queue;
		private readonly TaskManagerSettings _settings;
		private readonly Logger _logger;

		private readonly Factory<IExecutor> _executorFactory;
		private Thread? _worker = null;
		/// <summary>
		/// True while a dispatcher loop is running. NewTask sets it and the loop clears it, both
		/// under the queue lock, so a task added after the loop exits starts a fresh loop.
		/// </summary>
		private bool _isWorkerOn = false;


		public TaskManager(TaskManagerSettings settings)
		{
			_settings = settings;
			_logger = new Logger(settings);
			_logger.LogInfo("Принятые настройки диспетчера: " + JsonSerializer.Serialize(settings, Constants.GetJsonOptions(writeIndented: false)));

			_queue = new TasksQueue();
			_executorFactory = new Factory<IExecutor>(_settings.ExternalExecutorsDirectory);
		}

		/// <summary>
		/// Returns (true, task id as text), or (false, reason) when the type name is null or empty.
		/// The task is only registered here; it runs later on the dispatcher thread.
		/// </summary>
		public (bool isRecieved, string messageOrGuid) NewTask(string? taskTypeName, object? taskInputData = null, int priority = 0, bool isResponseRequired = false)
		{
			_logger.LogInfo("Добавление задачи на исполнение.");

			if (string.IsNullOrEmpty(taskTypeName))
			{
				var message = "Невозможно зарегистрировать задачу. Название задачи для исполнения не задано в запросе.";
				_logger.LogWarning(message);
				return (false, message);
			}

			WorkTask task = new(taskTypeName, priority, isResponseRequired) { InputData = taskInputData };
			var guid = task.Id.ToString();

			lock (_queue)
			{
				_queue.Add(task);
				_queue.Sort();

				_logger.LogInfo("Задача Id = " + guid + " добавлена в очередь исполнения.");

				// The flag is checked and set under the same lock the loop holds when it clears
				// the flag on an empty queue, so an add cannot interleave with the loop's exit
				// check.
				if (_isWorkerOn == true)
				{
					_logger.LogInfo("Цикл обработки задач уже запущен. Задача Id = " + guid + " будет выполнена в ходе запущенного цикла.");
				}
				else
				{
					_isWorkerOn = true;
					_logger.LogInfo("Цикл обработки ещё не был не запущен. Для выполнения задачи Id = " + guid + " будет запущен новый цикл обработки.");
					_worker = new Thread(RunTasks);
					_worker.Start();
				}

				return (true, guid);
			}
		}

		/// <summary>
		/// Hands back a finished task's output and removes the task, so a second call with the same
		/// id reports it as not found. An unknown id, or a task not yet Done or Error, gives (null,
		/// explanation).
		/// </summary>
		public (object? takenResponse, string? message) BringResponseFromEndedTask(string guid)
		{
			lock (_queue)
			{
				var taskToBring = _queue.GetTasks(x => x.Id.ToString() == guid)?.FirstOrDefault();
				if (taskToBring == null)
				{
					return (null, "Задача с указанным идентификатором не найдена: не существовала или уже была удалена.");
				}

				if (taskToBring.State != TaskStates.Done && taskToBring.State != TaskStates.Error)
				{
					return (null, "Задача ещё не завершена: результат не может быть получен.");
				}

				_logger.LogInfo("Задача id = " + guid + " вернула вызывающему коду значение. Задача удалена из очереди выполнения.");
				_queue.DropTaskById(guid);

				// For Error, the result message is replaced by a fixed pointer to the logs. Output
				// data is still returned; after an executor exception in ExecuteTask, that output
				// is the exception object.
				return taskToBring.State == TaskStates.Error
					? (taskToBring.Result?.OutputData, "Задача завершена с ошибкой. Подробности в логах.")
					: (taskToBring.Result?.OutputData, taskToBring.Result?.Message);
			}
		}

		public WorkTaskStatus SetTaskPriority(string guid, int priority)
		{
			lock (_queue)
			{
				_queue.SetTaskPriority(guid, priority);
				_queue.Sort();
			}
			return GetTaskStatusById(guid);
		}

		public GeneralInfo GeneralInformation
		{
			get
			{
				using var process = System.Diagnostics.Process.GetCurrentProcess();

				return new GeneralInfo
				{
					OperatingSystem = Environment.OSVersion.ToString(),
					Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty,
					ProcessName = process.ProcessName,
					ProcessId = process.Id,
					WorkDirectory = AppContext.BaseDirectory,
					User = Environment.UserDomainName + "\\" + Environment.UserName,
					IsRunning = this._isWorkerOn,
				};
			}
		}

		public QueueStatusInfo QueueStatus
		{
			get
			{
				var result = new QueueStatusInfo();

				result.IsRunning = this._isWorkerOn;
				result.IsRunningAlive = _worker?.IsAlive;

				lock (_queue)
				{
					result.TotalWorksCount = _queue.Count;

					// For an empty queue, the per-type counts and the status list stay null rather
					// than empty.
					if (result.TotalWorksCount > 0)
					{
						result.WorksCountsByType = _queue.CountByNames(null);
						result.WorkTasksStatuses = _queue.AllTasksStatuses;
					}
				}

				return result;
			}
		}

		public WorkTaskStatus GetTaskStatusById(string guid)
		{
			lock (_queue)
				return _queue.GetTaskStatus(guid);
		}

		/// <summary>
		/// Dispatcher loop on its own thread. Each pass waits (except the first), fails dead-thread
		/// tasks, drops finished tasks, stops early if over the overall limit, starts eligible
		/// tasks, and exits when the queue is empty.
		/// </summary>
		private void RunTasks()
		{
			// True only when QueueLengthLimit is 1 or more and below the queue's ExecutingCount; a
			// limit under 1 turns the check off. With the default of 50, 50 executing is not full
			// and 51 is.
			bool IsQueueFull()
			{
				var executingCount = _queue.ExecutingCount;

				return (!(_settings.QueueLengthLimit < 1 || _settings.QueueLengthLimit >= executingCount));
			}


			_logger.LogInfo("Новый цикл обработки задач запущен.");

			try
			{
				// The cooldown is clamped to at least 100 ms, so a setting of 40 becomes 100.
				// Values from 100 to 499 are used but logged as below the recommendation.
				var queueCooldown = TimeSpan.FromMilliseconds(_settings.QueueTimeCooldownMilliseconds);
				if (queueCooldown.TotalMilliseconds < 100)
				{
					_logger.LogWarning("Настройка QueueTimeCooldownMilliseconds периода запуска цикла исполнения задач имеет значение " + _settings.QueueTimeCooldownMilliseconds.ToString() + "мс, меньше минимально допустимого [100 мс]. Для работы будет использовано минимально допустимое значение.");
					queueCooldown = TimeSpan.FromMilliseconds(100);
				}
				if (queueCooldown.TotalMilliseconds < 500)
				{
					_logger.LogInfo("Для запуска цикла исполнения задач выбран период запуска цикла равный " + queueCooldown.TotalMilliseconds.ToString() + " мс, что меньше рекомендуемого значения.");
				}

				// Any setting under 1 second, including 0 or a negative value, becomes 1 second.
				var responseHoldingTimeSpan = TimeSpan.FromSeconds(_settings.ResponseHoldingSeconds);
				if (_settings.ResponseHoldingSeconds < 1)
				{
					_logger.LogWarning("Настройка ResponseHoldingSeconds срока хранения возвращаемого значения задач имеет значение " + _settings.ResponseHoldingSeconds + " с, меньше допустимого [1 с].Для работы будет использовано минимально допустимое значение.");
					responseHoldingTimeSpan = TimeSpan.FromSeconds(1);
				}

				var allowInstantRun = true;

				var ignoringTaskTypeNames = new List<string>();

				while (true)
				{
					if (allowInstantRun == true)
						allowInstantRun = false;
					else
						Thread.Sleep(queueCooldown);

					//Проверка и сброс потоков выполнения, которые по неизвестным причинам отсутствуют в списке запущенных потоков  операционной системы (по идее, такого не должно быть)
					lock (_queue)
					{
						// Tasks still Executing whose thread has ended are moved to Error, so the
						// next block can drop them in this same pass.
						var tasksWithAbortedThreads = _queue.GetTasks(x => x is not null
																&& x.State == TaskStates.Executing
																&& x.ExecutionThread is not null
																&& x.ExecutionThread.IsAlive == false)?.ToArray();

						foreach (var taskWithAbortedThread in tasksWithAbortedThreads ?? Array.Empty<WorkTask>()) 
						{
							var errorMessage = "Задача id = " + taskWithAbortedThread.Id.ToString() + " в статусе \"Исполняется\" содержит умерший поток и не может быть выполнена. Задача переведена в статус ошибки.";
							_logger.LogError(errorMessage);
							taskWithAbortedThread.SetState(TaskStates.Error, "Поток исполнения задачи не отвечает.");
						}
					}

					//Проверка и сброс результата выполнения задач, которые были выполнены, но по истечению времени не были затребованы вызывающим кодом
					lock (_queue)
					{
						// Finished means Done or Error. Tasks nobody waits for are dropped once
						// finished. Tasks needing a response are kept until UpdatedAt is older
						// than the hold time (360 s by default).
						var tasksWithUngottenResponse = _queue.GetTasks(x => (x is not null
																	&& (x.State == TaskStates.Done || x.State == TaskStates.Error)
																	&& x.IsResponseRequired == false)
																||
																(x is not null
																	&& (x.State == TaskStates.Done || x.State == TaskStates.Error)
																	&& x.IsResponseRequired == true
																	&& DateTime.Now - x.UpdatedAt > responseHoldingTimeSpan)
																)?
																 .ToArray();

						foreach (var taskWithUngottenResponse in tasksWithUngottenResponse ?? Array.Empty<WorkTask>())
						{
							if (taskWithUngottenResponse.IsResponseRequired == true)
							{
								_logger.LogWarning("Задача id = " + taskWithUngottenResponse.Id.ToString() + " вернула значение, которое не было востребовано вызывающим кодом за установленные в настройках " + responseHoldingTimeSpan.TotalSeconds.ToString() + " сек. Задача удалена из очереди по истечению времени ожидания.");
							}
							if (taskWithUngottenResponse.State == TaskStates.Error)
							{
								_logger.LogWarning("Обнаружена задача, выполненная с ошибкой. Задача удалена. Итоговое состояние задачи записано в лог ошибок.");
							}
							_queue.DropTask(taskWithUngottenResponse);
						}
					}

					//Проверка заполненности очереди
					lock (_queue)
					{
						// Over the limit, the pass skips starting anything and skips the
						// empty-queue check; the loop sleeps and tries again.
						if (IsQueueFull())
							continue;
					}

					//Проверка возможности запуска выполнения ожидающих задач
					lock (_queue)
					{
						var tasksToStart = _queue.GetTasks(x => x.State <= TaskStates.Waiting)?.ToArray();

						ignoringTaskTypeNames.Clear();

						foreach (var taskToStart in tasksToStart ?? Array.Empty<WorkTask>())
						{
							var taskDescription = $"тип = {taskToStart.TaskTypeName}; идентификатор = {taskToStart.Id}";

							var wasWaiting = taskToStart.State == TaskStates.Waiting;
							taskToStart.SetState(TaskStates.Starting, "Задача готовится к исполнению", wasWaiting);

							// Once the overall limit is hit, this task goes back to Waiting and
							// the remaining candidates of this pass are left untouched.
							if (IsQueueFull() == true)
							{//Проверка заполненности очереди
								taskToStart.SetState(TaskStates.Waiting, "Очередь задач переполнена", wasWaiting);
								break;
							}

							// A type that already hit its limit earlier in this pass goes back to
							// Waiting without being recounted.
							if (ignoringTaskTypeNames.Contains(taskToStart.TaskTypeName))
							{//Проверка задач этого типа ранее - очередь была заполнена полностью. 
								taskToStart.SetState(TaskStates.Waiting, "Очередь была переполнена ранее в цикле обработки", wasWaiting);
							}
							else
							{//Проверка лимита запущенных задач этого типа
								var executingTasksCountsByType = _queue.CountByNames(x => x.State == TaskStates.Starting || x.State == TaskStates.Executing);
								// A type missing from TasksLimits, or with a limit of 0 or less,
								// has no per-type cap.
								var currentTypeLimit = _settings.TasksLimits.TryGetValue(taskToStart.TaskTypeName, out int limitByTaskTypeName) ? limitByTaskTypeName : 0;
								if (currentTypeLimit > 0)
								{
									// The count includes this task, set to Starting above, so one
									// is subtracted. Example: limit 1, one task of the type
									// Executing plus this one gives 2 − 1 = 1, which reaches the
									// limit, so the task waits.
									var currentExecutingCount = (executingTasksCountsByType.TryGetValue(taskToStart.TaskTypeName, out int executingWorksCount) ? executingWorksCount : 0) - 1;
									if (currentExecutingCount >= currentTypeLimit)
									{
										taskToStart.SetState(TaskStates.Waiting, "Очередь задач переполнена", wasWaiting);
										ignoringTaskTypeNames.Add(taskToStart.TaskTypeName);
										continue;
									}
								}

								_logger.LogInfo("Запуск исполнения задачи [" + taskDescription + "].");

								try
								{
									// The executor is looked up by name: type InternalSample asks
									// the factory for InternalSampleExecutor from
									// InternalSampleExecutor.dll.
									var executorTypeName = taskToStart.TaskTypeName + "Executor";
									taskToStart.Executor = _executorFactory.GetObject(executorTypeName, executorTypeName + ".dll");
								}
								catch (Exception ex)
								{
									string exMessage = "Фабрика не нашла приемлемого исполнителя для задачи [" + taskDescription + "]. ";
									_logger.LogError(exMessage, ex);

									taskToStart.Result = new ExecutionResult() { Success = false, Message = exMessage + ex.Message };
									taskToStart.SetState(TaskStates.Error, exMessage + ex.Message);
								}


								if (taskToStart.Executor == null)
								{
									_logger.LogError("Для задачи [" + taskDescription + "] не обнаружен приемлемый исполнитель. Задача отмечена как завершённая с ошибкой.");
									taskToStart.SetState(TaskStates.Error, "Не обнаружен приемлемый исполнитель");
								}
								else
								{
									// Each foreach iteration has its own taskToStart variable, so
									// each thread's lambda captures its own task.
									taskToStart.ExecutionThread = new Thread(() => ExecuteTask(taskToStart));
									taskToStart.ExecutionThread.Start();
								}
							}
						}
					}

					//Проверка завершения цикла
					lock (_queue)
					{
						// The flag is cleared under the same lock NewTask uses, so a task added
						// after this point starts a new loop.
						if (_queue.Count == 0)
						{
							_isWorkerOn = false;
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				// On an unexpected failure the loop stops with the flag cleared. Tasks left in the
				// queue wait until the next NewTask starts a loop.
				_isWorkerOn = false;
				_logger.LogError("Глобальная ошибка выполнения цикла обработки задач.", ex);
			}
			finally
			{
				_logger.LogInfo("Выполнение цикла обработки задач завершено.");
			}
		}
		/// <summary>
		/// Runs on the task's own thread: marks the task Executing, blocks on the executor's async
		/// call, and stores the result, turning an executor exception into a failed result. State
		/// changes happen under a lock on the task; the executor runs outside that lock.
		/// </summary>
		private void ExecuteTask(WorkTask task)
		{
			ExecutionResult result;

			lock (task)
			{
				task.SetState(TaskStates.Executing, "Начало выполнения задачи");

				// With no executor the state stays Executing. Once this thread ends, the loop's
				// dead-thread check moves the task to Error.
				if (task.Executor == null)
				{
					task.Result = new ExecutionResult() { Success = false, Message = "Исполнитель задачи не назначен до начала исполнения" };
					return;
				}
			}

			try
			{
				result = task.Executor.ExecuteAsync(task.InputData).GetAwaiter().GetResult();
				_logger.LogInfo("Исполнитель задачи id = " + task.Id.ToString() + " завершил выполнение. Успех: " + result.Success.ToString() + "; Сообщение: " + result.Message);
			}
			catch (Exception ex)
			{
				result = new ExecutionResult() { Success = false, Message = "Высокоуровневая ошибка исполнителя. " + ex.Message, OutputData = ex };
			}

			lock (task)
			{
				task.Result = result;
				if (task.Result.Success)
				{
					task.SetState(TaskStates.Done, "Задание успешно завершено исполнителем. " + task.Result.Message);
				}
				else
				{
					task.SetState(TaskStates.Error, task.Result.Message);
				}
			}

			return;
		}
	}


	[Serializable]
	public sealed class TaskManagerSettings
	{
		public LoggingLevels? LoggingLevel { get; set; } = LoggingLevels.Warning;

		public int QueueTimeCooldownMilliseconds { get; set; } = 500;

		public int ResponseHoldingSeconds { get; set; } = 360;

		public string ExternalExecutorsDirectory { get; set; } = AppContext.BaseDirectory;

		/// <summary>
		/// Compared with the queue's executing count; values under 1 disable the overall limit.
		/// </summary>
		public int QueueLengthLimit { get; set; } = 50;

		/// <summary>
		/// Per-type caps on tasks that are Starting or Executing, keyed by task type name; types
		/// not listed are uncapped.
		/// </summary>
		public Dictionary<string, int> TasksLimits { get; set; } = new Dictionary<string, int>()
		{
			{ "TestSample", 1},
			{ "InternalSample", 25},
			{ "ExternalSample", 10},
		};
	}
}
