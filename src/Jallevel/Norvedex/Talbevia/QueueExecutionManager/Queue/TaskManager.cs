using Jallevel.Norvedex.Talbevia.QueueExecutionManager.Execution;
using Jallevel.Norvedex.Talbevia.QueueExecutionManager.Tools.Globals;
using Jallevel.Norvedex.Talbevia.QueueExecutionManager.Tools.Logging;
using Jallevel.Norvedex.Talbevia.QueueExecutionManager.Tools.Status;
using Jallevel.Norvedex.Talbevia.QueueExecutionManagerInterfaces;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;

namespace Jallevel.Norvedex.Talbevia.QueueExecutionManager.Queue
{
    /// <summary>
    /// <para>Класс Диспетчера очереди задач.</para>
    /// </summary>
    public class TaskManager
    {
        #region Поля.

        /// <summary>
        /// Очередь задач на исполнение.
        /// </summary>
        private readonly TasksQueue _queue;

        /// <summary>
        /// Поток исполнения в рамках Диспетчера очереди.
        /// </summary>
        private Thread? _worker;

        /// <summary>
        /// Настройки менеджера задач.
        /// </summary>
        private readonly TaskManagerSettings _settings;

        /// <summary>
        /// Признак активного цикла обработки задач. Выставляется при старте цикла обработки и сбрасывается при остановке.
        /// </summary>
        private bool _isWorkerOn;

        /// <summary>
        /// Логгер менеджера очереди.
        /// </summary>
        private readonly Logger _logger;

        #endregion Поля.

        #region Конструктор.

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="TaskManager"/>.
        /// </summary>
        public TaskManager(TaskManagerSettings settings)
        {
            // The settings object is kept by reference, so later changes to it are seen by
            // RunTasks on its next pass.
            _settings = settings;
            _logger = new Logger(settings);
            _logger.LogInfo("Принятые настройки диспетчера: " + JsonSerializer.Serialize(settings, Constants.GetJsonOptions(false)));

            _queue = new TasksQueue();
        }
        #endregion Конструктор.

        #region Методы.

        #region Открытые методы.

        /// <summary>
        /// Подготовить к исполнению новую задачу.
        /// </summary>
        /// <param name="taskTypeName">Название типа задачи (соответствует названию типа исполнителя).</param>
        /// <param name="taskInputData">Входные данные для исполнения задачи.</param>
        /// <param name="priority">Приоритет исполнения задачи. Целое число. Чем больше - тем выше приоритет. Применяется только при фиксации задачи в очереди (т.е. не может повысить приоритет задачи, уже фиксированной в очереди).</param>
        /// <param name="isResponseRequired">Флаг наличия необходимости бизнес-модулю получить ответ о результатах исполнения. Требуется для корректной работы логики обработки ответов.</param>
        /// <returns>Уникальный идентификатор задачи.</returns>
        public (bool isAccepted, string response) NewTask(string? taskTypeName, object? taskInputData = null, int priority = 0, bool isResponseRequired = false)
        {
            _logger.LogInfo("Добавление задачи на исполнение.");

            if (string.IsNullOrWhiteSpace(taskTypeName))
            {
                string nullTypeResponse = "Невозможно зарегистрировать задачу. Название задачи для исполнения не задано в запросе.";
                _logger.LogWarning(nullTypeResponse);
                return (false, nullTypeResponse);
            }

            // The priority is fixed here; the queue is re-sorted under the lock so that the
            // insertion order does not decide the run order.
            WorkTask newTask = new(taskTypeName, priority, isResponseRequired) { InputData = taskInputData };

            string taskGuid = newTask.Id.ToString();

            lock (_queue)
            {
                _queue.Add(newTask);
                _queue.Sort();

                _logger.LogInfo("Задача Id = " + taskGuid + " добавлена в очередь исполнения.");

                // _isWorkerOn is checked and set under the queue lock, under which the loop also
                // clears it on finding the queue empty: two calls never start two loops, and a
                // loop that is ending never leaves a new task without one.
                if (_isWorkerOn)
                {
                    _logger.LogInfo("Цикл обработки задач уже запущен. Задача Id = " + taskGuid + " будет выполнена в ходе запущенного цикла.");
                }
                else
                {
                    _isWorkerOn = true;
                    _logger.LogInfo("Цикл обработки ещё не был не запущен. Для выполнения задачи Id = " + taskGuid + " будет запущен новый цикл обработки.");
                    _worker = new Thread(RunTasks);
                    _worker.Start();
                }
            }
            return (true, taskGuid);
        }

        /// <summary>
        /// Получает результат исполнения задачи по её идентификатору. Задача, результат исполнения которой возвращён, удаляется из очереди (не зависимо от статуса задачи).
        /// </summary>
        /// <param name="guid">Уникальный идентификатор задачи.</param>
        /// <returns>Результат исполнения задачи.</returns>
        public (object? result, string? response) BringResponseFromEndedTask(string guid)
        {
            lock (_queue)
            {
                // The task is matched on its Id string, so the guid must be in the same format
                // that NewTask returns.
                WorkTask? destinationTask = _queue.GetTasks(x => x.Id.ToString() == guid)?.FirstOrDefault();
                if (destinationTask == null) { return (null, "Задача с указанным идентификатором не найдена: не существовала или уже была удалена."); }
                // Any task that has not reached Done or Error is left in the queue, so the caller
                // can ask for it again later.
                if (destinationTask.State is not (TaskStates.Done or TaskStates.Error))
                {
                    return (null, "Задача ещё не завершена: результат не может быть получен.");
                }
                _logger.LogInfo($"Задача id = {guid} вернула вызывающему коду значение. Задача удалена из очереди выполнения.");
                // Удалить указанную задачу.
                _queue.DropTaskById(guid);

                // For a failed task the output data is still returned, and the executor message is
                // replaced by a fixed pointer to the logs.
                return destinationTask.State == TaskStates.Error
                    ? (destinationTask.Result?.OutputData, "Задача завершена с ошибкой. Подробности в логах.")
                    : (destinationTask.Result?.OutputData, destinationTask.Result?.Message);
            }
        }

        /// <summary>
        /// Устанавливает приоритет исполнения указанной задачи.
        /// </summary>
        /// <param name="guid">Идентификатор задачи.</param>
        /// <param name="priority">Приоритет исполнения задачи. Целое число. Чем больше - тем выше приоритет. Применяется только при фиксации задачи в очереди (т.е. не может повысить приоритет задачи, уже фиксированной в очереди).</param>
        public WorkTaskStatus SetTaskPriority(string guid, int priority)
        {
            lock (_queue)
            {
                // Установить приоритет задачи.
                _queue.SetTaskPriority(guid, priority);

                // The queue is re-sorted after the change so that the new priority takes effect on
                // the next start pass.
                _queue.Sort();
            }

            // The status is read under a separate lock acquisition, so another thread can change
            // the task between setting and reading.
            return this.GetTaskStatusById(guid);
        }

        /// <summary>
        /// Получить общую информацию о сервере очереди: имя и версия системы, процесса, пользователя и прочее.
        /// </summary>
        public GeneralInfo GeneralInformation
        {
            get
            {
                using Process thisProcess = Process.GetCurrentProcess();
                return new GeneralInfo
                {
                    OperatingSystem = Environment.OSVersion.ToString(),
                    Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty,
                    ProcessName = thisProcess.ProcessName,
                    ProcessId = thisProcess.Id,
                    WorkDirectory = AppContext.BaseDirectory,
                    User = $@"{Environment.UserDomainName}\{Environment.UserName}",
                    IsRunning = _isWorkerOn
                };
            }
        }

        /// <summary>
        /// Состояние очереди.
        /// </summary>
        public QueueStatusInfo QueueStatus
        {
            get
            {
                QueueStatusInfo status = new()
                {
                    IsRunning = _isWorkerOn,
                    IsRunningAlive = _worker?.IsAlive
                };

                // The per-type counts and statuses are only filled for a non-empty queue; when it
                // is empty they stay null rather than empty.
                lock (_queue)
                {
                    status.TotalWorksCount = _queue.Count;
                    if (status.TotalWorksCount > 0)
                    {
                        status.WorksCountsByType = _queue.CountByNames();
                        status.WorkTasksStatuses = _queue.AllTasksStatuses;
                    }
                }

                return status;
            }
        }

        /// <summary>
        /// Состояние задачи очереди по идентификатору.
        /// </summary>
        /// <param name="guid">Идентификатор задачи.</param>
        /// <returns>Подробный статус задачи.</returns>
        public WorkTaskStatus GetTaskStatusById(string guid)
        {
            lock (_queue)
            {
                return _queue.GetTaskStatus(guid);
            }
        }

        #endregion Открытые методы.

        #region Закрытые методы.

        /// <summary>
        /// Обработать очередь задач.
        /// </summary>
        private void RunTasks()
        {
            // Starting and executing tasks count toward the limit, the task being started among
            // them. Because the check is limit < count, with a limit of 50 and 50 running, the 51st
            // task goes back to waiting. A limit of 0 or below disables the check.
            bool IsQueueFull()
            {
                int executingTasks = _queue.ExecutingCount;
                return _settings.QueueLengthLimit >= 1 && _settings.QueueLengthLimit < executingTasks;
            }

            _logger.LogInfo("Новый цикл обработки задач запущен.");
            _isWorkerOn = true;

            try
            {
                TimeSpan queueCooldownTimeSpan = TimeSpan.FromMilliseconds(_settings.QueueTimeCooldownMilliseconds);
                // The cooldown is clamped to at least 100 ms; for example, a setting of 20 runs at
                // 100 ms, and 300 runs as set but logs a warning.
                if (queueCooldownTimeSpan.TotalMilliseconds < 100)
                {
                    _logger.LogWarning("Настройка QueueTimeCooldownMilliseconds периода запуска цикла исполнения задач имеет значение " + _settings.QueueTimeCooldownMilliseconds + "мс, меньше минимально допустимого [100 мс]. Для работы будет использовано минимально допустимое значение.");
                    queueCooldownTimeSpan = TimeSpan.FromMilliseconds(100);
                }

                if (queueCooldownTimeSpan.TotalMilliseconds < 500)
                {
                    _logger.LogWarning("Для запуска цикла исполнения задач выбран период запуска цикла равный " + queueCooldownTimeSpan.TotalMilliseconds + " мс, что меньше рекомендуемого значения.");
                }

                TimeSpan responseHoldingTimeSpan = TimeSpan.FromSeconds(_settings.ResponseHoldingSeconds);
                // Values below 1 s are raised to 1 s, so finished tasks are always held for at
                // least one pass.
                if (_settings.ResponseHoldingSeconds < 1)
                {
                    _logger.LogWarning("Настройка ResponseHoldingSeconds срока хранения возвращаемого значения задач имеет значение " + _settings.ResponseHoldingSeconds + " с, меньше допустимого [1 с].Для работы будет использовано минимально допустимое значение.");
                    responseHoldingTimeSpan = TimeSpan.FromSeconds(1);
                }

                // первый вход в цикл - без задержки.
                bool cooldown = false;

                // Пошёл цикл обработки очереди задач до полного её истощения.
                while (true)
                {
                    // The first pass runs at once so a newly added task starts without waiting;
                    // every later pass sleeps for the cooldown first.
                    if (!cooldown)
                    {
                        cooldown = true;
                    }
                    else
                    {
                        Thread.Sleep(queueCooldownTimeSpan);
                    }

                    // Обработать статусы задач в очереди.
                    lock (_queue)
                    {
                        // Обработать задачи с мёртвыми потоками.
                        WorkTask[] tasksWithDeadThreads = _queue.GetTasks(x => (x != null)
                                                                            && (x.State == TaskStates.Executing)
                                                                            && (x.ExecutionThread is { IsAlive: false }))?.ToArray() ?? Array.Empty<WorkTask>();
                        // An executing task whose thread has ended without setting a final state
                        // is moved to Error, and the next step then removes it.
                        foreach (var task in tasksWithDeadThreads)
                        {
                            _logger.LogError("Задача id = " + task.Id + " в статусе \"Исполняется\" содержит умерший поток и не может быть выполнена. Задача переведена в статус ошибки.");
                            task.SetState(TaskStates.Error, "Поток исполнения задачи не отвечает.");
                        }
                    }

                    // Обработать задачи, отработанные с ошибкой или с ответами, ожидающими (но не дождавшимися) получения
                    lock (_queue)
                    {
                        // Finished tasks that need no response are removed on the next pass; those
                        // that need one are kept until UpdatedAt is older than the holding period.
                        WorkTask[] endedTasks = _queue.GetTasks(x =>
                            (x is { State: TaskStates.Done or TaskStates.Error, IsResponseRequired: false }) || ((x is { State: TaskStates.Done or TaskStates.Error, IsResponseRequired: true }) && ((DateTime.Now - x.UpdatedAt) > responseHoldingTimeSpan))
                        )?.ToArray() ?? Array.Empty<WorkTask>();
                        foreach (var endedTask in endedTasks)
                        {
                            if (endedTask.IsResponseRequired)
                            {
                                _logger.LogWarning($"Задача id = {endedTask.Id} вернула значение, которое не было востребовано вызывающим кодом за установленные в настройках {responseHoldingTimeSpan.TotalSeconds} сек. Задача удалена из очереди по истечению времени ожидания.");
                            }
                            if (endedTask.State == TaskStates.Error)
                            {
                                _logger.LogWarning("Обнаружена задача, выполненная с ошибкой. Задача удалена. Итоговое состояние задачи записано в лог ошибок.");
                            }
                            // Удалить указанную задачу.
                            _queue.DropTaskById(endedTask.Id.ToString());
                        }
                    }

                    // Выполнить проверку переполнения очереди до обработки задач на запуск
                    lock (_queue)
                    {
                        // When the queue is full, no start pass runs. The continue also skips the
                        // empty-queue check, so the loop keeps sleeping until slots free up.
                        if (IsQueueFull())
                        {
                            // Вернуться в начало цикла обработки очереди задач.
                            continue;
                        }
                    }

                    // Обработать задачи к исполнению
                    lock (_queue)
                    {
                        // Both new and waiting tasks are taken in queue order, so a
                        // higher-priority task is tried first.
                        WorkTask[] tasksToStart = _queue.GetTasks(x =>
                                    x.State is TaskStates.Created or TaskStates.Waiting ) ?.ToArray() ?? Array.Empty<WorkTask>();

                        foreach (var taskToStart in tasksToStart)
                        {
                            string taskIdentification = $"тип = {taskToStart.TaskTypeName}; идентификатор = {taskToStart.Id}";

                            var isRestarting = taskToStart.State == TaskStates.Waiting;
                            // Moving the task to Starting before the limit checks makes it count
                            // toward its own type in CountByNames; that is why one is subtracted
                            // below.
                            taskToStart.SetState(TaskStates.Starting, "Задача готовится к исполнению", isRestarting);

                            // Выполнить проверку переполнения очереди
                            if (IsQueueFull())
                            {
                                // Перевести задачу обратно в ожидание.
                                taskToStart.SetState(TaskStates.Waiting, "Очередь задач переполнена", isRestarting);
                                // Выйти из обработки задач к запуску
                                break;
                            }

                            var currentTasksCounts = _queue.CountByNames(x => x.State is TaskStates.Starting or TaskStates.Executing);
                            int currentTypeLimit = _settings.TasksLimits.ContainsKey(taskToStart.TaskTypeName)
                                ? _settings.TasksLimits[taskToStart.TaskTypeName]
                                : 0;

                            // 0 - лимит не задан - запускаем.
                            if (currentTypeLimit > 0)
                            {
                                // Счётчик включает и текущую задачу, поэтому она вычитается.
                                int currentTypeTasksCount = currentTasksCounts.ContainsKey(taskToStart.TaskTypeName) ? currentTasksCounts[taskToStart.TaskTypeName] - 1 : 0;

                                if (currentTypeTasksCount >= currentTypeLimit)
                                {
                                    // A task over its type limit goes back to Waiting, and the
                                    // loop moves on so that tasks of other types can still start
                                    // in this pass.
                                    taskToStart.SetState(TaskStates.Waiting, "Очередь задач переполнена", isRestarting);
                                    continue;
                                }
                            }

                            _logger.LogInfo($"Запуск исполнения задачи [{taskIdentification}].");

                            // Спросить фабрику исполнителей: кто подходит для этой задачи
                            try
                            {
                                // A factory exception puts the task into Error, but Executor stays
                                // null, so the null check below also logs it and sets Error again.
                                taskToStart.Executor = ExecutorsFactory.GetExecutor(taskToStart.TaskTypeName, _settings, _logger);
                            }
                            catch (Exception e)
                            {
                                var errorMessage = $"Фабрика не нашла приемлемого исполнителя для задачи [{taskIdentification}]. ";
                                _logger.LogError(errorMessage, e);
                                taskToStart.Result = new ExecutionResult() { Success = false, Message = $"{errorMessage}{e.Message}" };
                                taskToStart.SetState(TaskStates.Error, $"{errorMessage}{e.Message}");
                            }

                            // Если нужного исполнителя не нашлось - записать в ошибочные
                            if (taskToStart.Executor == null)
                            {
                                _logger.LogError($"Для задачи [{taskIdentification}] не обнаружен приемлемый исполнитель. Задача отмечена как завершённая с ошибкой.");
                                taskToStart.SetState(TaskStates.Error, "Не обнаружен приемлемый исполнитель");
                                continue;
                            }
                            // Если нужный исполнитель есть - запустить в отдельном потоке
                            taskToStart.ExecutionThread = new Thread(() => ExecuteTask(taskToStart));
                            taskToStart.ExecutionThread.Start();
                        }
                    }

                    // Проверить: что очередь не опустела
                    lock (_queue)
                        if (_queue.Count == 0)
                        {
                            _isWorkerOn = false;
                            break;
                        }

                } // while (true) - цикл обработки очереди задач до полного истощения
            }
            catch (Exception e)
            {
                // Cleared after a crash so that the next NewTask starts a new loop.
                _isWorkerOn = false;
                _logger.LogError("Глобальная ошибка выполнения цикла обработки задач.", e);
            }
            finally
            {
                _logger.LogInfo("Выполнение цикла обработки задач завершено.");
            }
        }

        /// <summary>
        /// Обработчик исполнения задачи. Внутри обработчика - вызов исполнителя.
        /// </summary>
        private void ExecuteTask(WorkTask task)
        {
            // The state change and the executor check happen under the task lock; the long-running
            // executor call runs outside it.
            lock (task)
            {
                task.SetState(TaskStates.Executing, "Начало выполнения задачи");
                if (task.Executor == null)
                {
                    task.Result = new ExecutionResult() { Success = false, Message = "Исполнитель задачи не назначен до начала исполнения" };
                    // The task is left in Executing here; its thread then ends, and RunTasks later
                    // marks it as Error through the dead-thread check.
                    return;
                }
            }

            ExecutionResult result;

            // Проверить исполнение.
            try
            {
                // Blocks this dedicated thread on the async executor; any thrown exception is
                // turned into a failed result that carries the exception as its output.
                result = task.Executor.ExecuteAsync(task.InputData).GetAwaiter().GetResult();
                _logger.LogInfo("Исполнитель задачи id = " + task.Id + " завершил выполнение. Успех: " + result.Success + "; Сообщение: " + result.Message);
            }
            catch (Exception e)
            {
                result = new ExecutionResult() { Success = false, Message = "Высокоуровневая ошибка исполнителя. " + e.Message, OutputData = e };
            }

            // Обработать исполнение.
            lock (task)
            {
                task.Result = result;
                if (task.Result.Success)
                {
                    task.SetState(TaskStates.Done, "Задание успешно завершено исполнителем. " + task.Result.Message);
                    return;
                }
                task.SetState(TaskStates.Error, task.Result.Message);
            }
        }

        #endregion Закрытые методы.

        #endregion Методы.
    }
}
