using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.ObjectsFactory;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Tools.Globals;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Tools.Logging;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Tools.Status;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManagerInterfaces;

namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Queue
{
	/// <summary>
	/// Управляющий модуль задач
	/// </summary>
	public class TaskManager
	{
		/// <summary>
		/// Every access to _queue, including worker state checks, is serialised by locking the
		/// queue object itself.
		/// </summary>
		private readonly TasksQueue _queue;
		private readonly TaskManagerSettings _settings;
		private readonly Logger _logger;
		private readonly Factory<IExecutor> _executorFactory;

		private Thread _worker;
		/// <summary>
		/// Set under the queue lock in NewTask and cleared by the worker when it exits. It ensures
		/// at most one RunTasks thread is started at a time.
		/// </summary>
		private bool _isWorkerOn;

		/// <summary>
		/// Создание экземпляра обработчика очереди задач
		/// </summary>
		public TaskManager(TaskManagerSettings settings)
		{
			_settings = settings;
			_logger = new Logger(settings);
			_logger.LogInfo("Принятые настройки диспетчера: " + JsonSerializer.Serialize(settings, Constants.GetJsonOptions(false)));
			_queue = new TasksQueue();
			_executorFactory = new Factory<IExecutor>(_settings.ExternalExecutorsDirectory);
		}

		#region Методы Менеджера (только информирование о состоянии, без управления процессами)

		/// <summary>
		/// Получить общую информацию о состоянии менеджера очереди 
		/// </summary>
		public GeneralInfo GeneralInformation
		{
			get
			{
				using var currentProcess = System.Diagnostics.Process.GetCurrentProcess();

				return new GeneralInfo
				{
					OperatingSystem = Environment.OSVersion.ToString(),
					Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty,
					ProcessName = currentProcess.ProcessName,
					ProcessId = currentProcess.Id,
					WorkDirectory = AppContext.BaseDirectory,
					User = $"{Environment.UserDomainName}\\{Environment.UserName}",
					IsRunning = _isWorkerOn
				};
			}
		}

		/// <summary>
		/// Получить информацию о текущем состоянии очереди исполнения задач
		/// </summary>
		public QueueStatusInfo QueueStatus
		{
			get
			{
				var result = new QueueStatusInfo
				{
					IsRunning = _isWorkerOn,
					IsRunningAlive = _worker?.IsAlive
				};

				lock (_queue)
				{
					result.TotalWorksCount = _queue.Count;

					// When the queue is empty, both collections stay null rather than empty.
					if (result.TotalWorksCount > 0)
					{
						result.WorksCountsByType = _queue.CountByNames();
						result.WorkTasksStatuses = _queue.AllTasksStatuses;
					}
				}

				return result;
			}
		}

		/// <summary>
		/// Получить информацию о статусе задачи по её идентификатору
		/// </summary>
		/// <param name="guid">Идентификатор задачи</param>
		/// <returns>Состояние задачи в "отчётном" виде</returns>
		public WorkTaskStatus GetTaskStatusById(string guid)
		{
			lock (_queue) return _queue.GetTaskStatus(guid);
		}

		#endregion

		#region Методы Менеджера (прием и передача заданий в очередь, установка приоритетов отдельно взятой задачи)

		/// <summary>
		/// Добавить новую задачу для выполнения
		/// </summary>
		/// <param name="taskTypeName">Тип задачи (простое имя типа отдельного класса задачи)</param>
		/// <param name="taskInputData">Входные данные, которые требуются для выполнения задачи.</param>
		/// <param name="priority">Приоритет задачи. Чем больше значение - тем выше приоритет.</param>
		/// <param name="isResponseRequired">True, если вызвавший код заинтересован в возвращаемом значении результата выполнения задачи. False, если возвращаемое значение выполнения не требуется.</param>
		/// <returns>Признак успешного добавления и id задачи либо сообщение об ошибке.</returns>
		public (bool, string) NewTask(string taskTypeName, object taskInputData = null, int priority = 0, bool isResponseRequired = false)
		{
			_logger.LogInfo("Добавление задачи на исполнение.");

			if (string.IsNullOrWhiteSpace(taskTypeName))
			{
				var msgNoWorkType = "Невозможно зарегистрировать задачу. Название задачи для исполнения не задано в запросе.";
				_logger.LogWarning(msgNoWorkType);
				return (false, msgNoWorkType);
			}

			var taskToAdd = new WorkTask(taskTypeName, priority, isResponseRequired) { InputData = taskInputData };
			var taskId = taskToAdd.Id.ToString();

			// Adding, sorting and checking the worker flag happen under one lock. This way a
			// worker that is just finding an empty queue cannot exit after this task is added
			// without a new worker being started.
			lock (_queue)
			{
				_queue.Add(taskToAdd);
				_queue.Sort();
				_logger.LogInfo("Задача Id = " + taskId + " добавлена в очередь исполнения.");

				if (_isWorkerOn)
				{
					_logger.LogInfo("Цикл обработки задач уже запущен. Задача Id = " + taskId + " будет выполнена в ходе запущенного цикла.");
				}
				else
				{
					_isWorkerOn = true;
					_logger.LogInfo("Цикл обработки ещё не был не запущен. Для выполнения задачи Id = " + taskId + " будет запущен новый цикл обработки.");
					_worker = new Thread(RunTasks); // Сохранение потока в переменную требуется для контроля: не произошло ли непредвиденное зависание потока.
					_worker.Start();
				}
			}

			return (true, taskId);
		}

		/// <summary>
		/// Получить результат выполнения задачи Id по её идентификатору.
		/// </summary>
		/// <param name="guid">Идентификатор (id) задачи</param>
		public (object outputData, string message) BringResponseFromEndedTask(string guid)
		{
			lock (_queue)
			{
				// The id is compared by its string form, so the guid must match exactly in the
				// format that Id.ToString produces.
				var task = _queue.GetTasks(x => x.Id.ToString() == guid)?.FirstOrDefault();

				if (task == null)
				{
					return (null, "Задача с указанным идентификатором не найдена: не существовала или уже была удалена.");
				}

				if (task.State != TaskStates.Done && task.State != TaskStates.Error)
				{
					return (null, "Задача ещё не завершена: результат не может быть получен.");
				}

				_logger.LogInfo("Задача id = " + guid + " вернула вызывающему коду значение. Задача удалена из очереди выполнения.");
				// Collecting a result removes the task, so a second call for the same id returns
				// "not found".
				_queue.DropTaskById(guid);

				return task.State == TaskStates.Error
					? (task.Result?.OutputData, "Задача завершена с ошибкой. Подробности в логах.")
					: (task.Result?.OutputData, task.Result?.Message);
			}
		}

		/// <summary>
		/// Установить приоритет задачи
		/// </summary>
		/// <param name="guid">Идентификатор задачи</param>
		/// <param name="priority">Приоритет задачи. Чем больше значение - тем выше приоритет.</param>
		/// <returns>Состояние задачи в "отчётном" виде</returns>
		public WorkTaskStatus SetTaskPriority(string guid, int priority)
		{
			lock (_queue)
			{
				_queue.SetTaskPriority(guid, priority);
				_queue.Sort();
			}
			// The status is read under a separate lock after sorting; an unknown guid gets
			// whatever GetTaskStatus returns for it.
			return GetTaskStatusById(guid);
		}

		#endregion

		#region Циклы менеджера (исполнение задачи и периодическая проверка очереди)

		private void RunTasks()
		{
			// Counts starting and executing tasks, the task being started among them. A limit below
			// 1 disables the check. The queue counts as full when that count is above the limit, so
			// with a limit of 50 and 50 running, the 51st task goes back to waiting.
			bool IsQueueFull()
			{
				var executing = _queue.ExecutingCount;
				if (_settings.QueueLengthLimit < 1 || _settings.QueueLengthLimit >= executing)
				{
					return false;
				}

				return true;
			}

			_logger.LogInfo("Новый цикл обработки задач запущен.");

			try
			{
				var queueCooldown = TimeSpan.FromMilliseconds(_settings.QueueTimeCooldownMilliseconds);

				// Values below 100 ms are raised to 100; values from 100 to 499 ms are only warned
				// about.
				if (queueCooldown.TotalMilliseconds < 100)
				{
					_logger.LogWarning($"Настройка QueueTimeCooldownMilliseconds периода запуска цикла исполнения задач имеет значение {_settings.QueueTimeCooldownMilliseconds}мс, меньше минимально допустимого [100 мс]. Для работы будет использовано минимально допустимое значение.");
					queueCooldown = TimeSpan.FromMilliseconds(100);
				}

				if (queueCooldown.TotalMilliseconds < 500)
				{
					_logger.LogWarning($"Для запуска цикла исполнения задач выбран период запуска цикла равный {queueCooldown.TotalMilliseconds} мс, что меньше рекомендуемого значения.");
				}

				var responseHoldingTimeSpan = TimeSpan.FromSeconds(_settings.ResponseHoldingSeconds);

				// The hold time is at least 1 s. This is checked on the raw setting, so 0 or a
				// negative value becomes 1 s.
				if (_settings.ResponseHoldingSeconds < 1)
				{
					_logger.LogWarning($"Настройка ResponseHoldingSeconds срока хранения возвращаемого значения задач имеет значение {_settings.ResponseHoldingSeconds} с, меньше допустимого [1 с].Для работы будет использовано минимально допустимое значение.");
					responseHoldingTimeSpan = TimeSpan.FromSeconds(1);
				}

				var isFirstStart = true;
				while (true) // В этом цикле выполняется обработка задач. Цикл прерывается, если задачи в очереди кончились.
				{
					if (isFirstStart)
					{
						isFirstStart = false;
					}
					else
					{
						// There is no sleep on the first pass, so a newly added task starts
						// without waiting for the cooldown.
						Thread.Sleep(queueCooldown); // С учётом остальной части цикла данный вызов определяет минимальный период запуска новой итерации цикла обработки задач.
					}

					// Перевод в статус ошибки задач, потоки исполнения которых завершились
					lock (_queue)
					{
						// Executing tasks whose thread has ended without setting a final state are
						// marked Error, so they are not counted as running forever.
						var zombies = _queue.GetTasks(x =>
								x is { State: TaskStates.Executing, ExecutionThread: { } } // Присутствуют задачи, статус которых "Исполняется", и в которых есть созданный поток исполнения (на случай, если экземпляры задач "вручную" изменён статус или заменён поток исполнения).
								&& !x.ExecutionThread.IsAlive
						)?.ToArray() ?? Array.Empty<WorkTask>();

						foreach (var zombie in zombies)
						{
							_logger.LogError($"Задача id = {zombie.Id} в статусе \"Исполняется\" содержит умерший поток и не может быть выполнена. Задача переведена в статус ошибки.");
							zombie.SetState(TaskStates.Error, "Поток исполнения задачи не отвечает.");
						}
					}

					// Удаление старых задач, ожидающих востребования результата
					lock (_queue)
					{
						// Finished tasks nobody asked a result for are dropped on the next pass.
						// Tasks waiting for a caller stay until the time since UpdatedAt exceeds
						// the hold time; with the default of 360 s, they stay about 6 minutes
						// after their last state change.
						var unresponsedTasks = _queue.GetTasks(x => 
								x is { State: TaskStates.Done or TaskStates.Error, IsResponseRequired: false }
								|| (x is { State: TaskStates.Done or TaskStates.Error, IsResponseRequired: true } 
								    && DateTime.Now - x.UpdatedAt > responseHoldingTimeSpan)
						)?.ToArray() ?? Array.Empty<WorkTask>();

						foreach (var unresponsedTask in unresponsedTasks)
						{
							if (unresponsedTask.IsResponseRequired)
							{
								_logger.LogWarning($"Задача id = {unresponsedTask.Id} вернула значение, которое не было востребовано вызывающим кодом за установленные в настройках {responseHoldingTimeSpan.TotalSeconds} сек. Задача удалена из очереди по истечению времени ожидания.");
							}
							if (unresponsedTask.State == TaskStates.Error)
							{
								_logger.LogWarning("Обнаружена задача, выполненная с ошибкой. Задача удалена. Итоговое состояние задачи записано в лог ошибок.");
							}
							_queue.DropTaskById(unresponsedTask.Id.ToString());
						}
					}
					
					// Проверка нахождения очереди задач в ожидаемых размерах
					lock (_queue)
					{
						// This skips starting new tasks but also skips the empty-queue exit check.
						// A full queue is never empty, so the loop just waits for the next pass.
						if (IsQueueFull()) continue;
					}

					// Проверка запускаемости очередной задачи
					lock (_queue)
					{
						// Starting tasks are included again because a pass can stop early and
						// leave a task in Starting.
						var tasksToCheckStart = _queue.GetTasks(x => x.State is TaskStates.Waiting or TaskStates.Starting)?.ToArray() ?? Array.Empty<WorkTask>();

						foreach (var taskToStart in tasksToCheckStart)
						{
							var taskLogMessage = $"тип = {taskToStart.TaskTypeName}; идентификатор = {taskToStart.Id}";
							// State changes are logged only for tasks that were already Waiting,
							// so a first attempt does not flood the log.
							var doesExistedTaskWaitToStart = taskToStart.State == TaskStates.Waiting;

							// Задача помечается как стартующая
							taskToStart.SetState(TaskStates.Starting, "Задача готовится к исполнению", doesExistedTaskWaitToStart); // В данном случае запись в лог будет только если осталась с прошлой итерации цикла запуска задач.

							// Проверка отсутствия переполнения очереди
							if (IsQueueFull())
							{
								// Break rather than continue: once the global limit is reached,
								// lower-priority tasks in this pass are not tried either.
								taskToStart.SetState(TaskStates.Waiting, "Очередь задач переполнена", doesExistedTaskWaitToStart); // В данном случае запись в лог будет только если осталась с прошлой итерации цикла запуска задач.
								break;
							}

							// Проверка отсутствия переполнения очереди по данному типу заданий
							var tasksCountByName = _queue.CountByNames(x => x.State is TaskStates.Starting or TaskStates.Executing);
							var limit = _settings.TasksLimits.TryGetValue(taskToStart.TaskTypeName, out var limited) ? limited : 0;
							if (limit > 0) // В случае наличия настройки ограничения для данного типа задачи, начавшейся или начинающейся (учитывается обтекание), количество превышает ограничение.
							{
								int existedTasksCount = tasksCountByName.TryGetValue(taskToStart.TaskTypeName, out var existed) ? existed : 0;
								// With a limit of 1 and one task of this type already running, the
								// count is 2, and 2 - 1 >= 1 keeps this task waiting.
								if (existedTasksCount - 1 >= limit)
								{
									taskToStart.SetState(TaskStates.Waiting, "Очередь задач переполнена", doesExistedTaskWaitToStart);
									continue;
								}
							}

							_logger.LogInfo("Запуск исполнения задачи [" + taskLogMessage + "].");

							// Фабрика обработчиков находит для задачи требуемый обработчик.
							try
							{
								// The executor class and assembly are resolved by convention: task
								// type name + "Executor" and the same name + ".dll".
								var taskTypeNameToFind = taskToStart.TaskTypeName + "Executor";
								taskToStart.Executor = _executorFactory.GetObject(taskTypeNameToFind, taskTypeNameToFind + ".dll");
							}
							catch (Exception e)
							{
								var formerMessage = $"Фабрика не нашла приемлемого исполнителя для задачи [{taskLogMessage}]. ";
								_logger.LogError(formerMessage, e);
								taskToStart.Result = new ExecutionResult { Success = false, Message = formerMessage + e.Message };
								taskToStart.SetState(TaskStates.Error, formerMessage + e.Message);
							}

							// Проверка, что фабрика нашла обработчик
							if (taskToStart.Executor == null)
							{
								_logger.LogError("Для задачи [" + taskLogMessage + "] не обнаружен приемлемый исполнитель. Задача отмечена как завершённая с ошибкой.");
								taskToStart.SetState(TaskStates.Error, "Не обнаружен приемлемый исполнитель");
							}
							else
							{
								// Запуск в сторонних потоках "исполнителей"
								taskToStart.ExecutionThread = new Thread(() => ExecuteTask(taskToStart));
								taskToStart.ExecutionThread.Start();
							}
						}
					}

					lock (_queue)
					{
						// Only an empty queue ends the worker. Finished tasks that are waiting for
						// their result keep it running until they are collected or expire.
						if (_queue.Count == 0) // Для обычных случаев (отсутствия отказов внутри циклов) - нахождение количества задач очереди равным нулю означает отсутствие новых данных для исполнения.
						{
							_isWorkerOn = false;
							break; // Цикл исполнить задачи не имеет смысла - если таких задач нет, то нет смысла в новом обходе (задачи могут появиться только при новом вызове NewTask, в котором идёт запуск очередного цикла при условии отсутствия запущенного цикла).
						}
					}
				} // while
			}
			// Протоколирование исключений, выброшенных в ходе работы
			catch (Exception exception)
			{
				// After a crash the flag is cleared, so the next NewTask starts a new worker; the
				// tasks already queued wait until then.
				_isWorkerOn = false; // При неожиданном падении менеджера данный флаг должен быть обнулён
				_logger.LogError("Глобальная ошибка выполнения цикла обработки задач.", exception);
			}
			finally
			{
				_logger.LogInfo("Выполнение цикла обработки задач завершено.");
			}
		}

		private void ExecuteTask(WorkTask task)
		{
			// Проверка, что поставщик задания назначил исполнителя. Запуск метода выполнения задачи и получение и обработка результата запуска.
			ExecutionResult executionResult;
			// Locks only the task, not the queue, so state changes here can interleave with
			// queue-level reads.
			lock (task) // На случай, если существует какой-то кривой код, который выдернет задачу из очереди и запустит отдельно.
			{
				task.SetState(TaskStates.Executing, "Начало выполнения задачи");
				if (task.Executor == null) // Без назначенного исполнителя задача не может быть выполнена.
				{
					task.Result = new ExecutionResult { Success = false, Message = "Исполнитель задачи не назначен до начала исполнения" };
					// Returns still in the Executing state. The loop later finds the dead thread
					// and marks the task as Error.
					return;
				}
			}

			try
			{
				// Blocks this dedicated thread until the async executor finishes; there is no
				// timeout.
				executionResult = task.Executor.ExecuteAsync(task.InputData).GetAwaiter().GetResult();
				_logger.LogInfo("Исполнитель задачи id = " + task.Id + " завершил выполнение. Успех: " + executionResult.Success + "; Сообщение: " + executionResult.Message);
			}
			catch (Exception exception)
			{
				// On an exception, the exception object itself becomes OutputData and is returned
				// to the caller who collects the result.
				executionResult = new ExecutionResult { Success = false, Message = "Высокоуровневая ошибка исполнителя. " + exception.Message, OutputData = exception };
			}

			// Смена статуса задачи в зависимости от результата выполнения
			lock (task)
			{
				task.Result = executionResult;
				if (task.Result.Success)
				{
					task.SetState(TaskStates.Done, "Задание успешно завершено исполнителем. " + task.Result.Message);
				}
				else
				{
					task.SetState(TaskStates.Error, task.Result.Message);
				}
			}
		}

		#endregion
	}
}
