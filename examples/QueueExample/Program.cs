/*
 * Parses each command-line argument into a task type and its input, submits it to one TaskManager,
 * then polls each accepted task until it reaches Done or Error and prints its output and message.
 * Refusals are printed at once with the manager's reply. Results print in submission order, even
 * if a later task ends first.
 */
using Jallevel.Norvedex.Talbevia.QueueExecutionManager.Queue;

namespace Jallevel.Norvedex.Talbevia.QueueExecutionManagerExamples
{
    /// <summary>
    /// Пример хост-программы Диспетчера очереди задач: ставит задачи из аргументов вида "Тип:входные данные", дожидается их завершения и выводит результаты.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // Without arguments only the usage line is printed, and no manager is created.
            if (args.Length == 0)
            {
                Console.WriteLine("Использование: QueueExample Тип:входные_данные [Тип:входные_данные ...]");
                return;
            }

            TaskManager manager = new(new TaskManagerSettings());
            List<(string argument, string guid)> tasks = new();

            // With a split count of 2, "ExternalSample:a:b" gives type ExternalSample and input
            // "a:b". An argument with no colon gets an empty input.
            foreach (string argument in args)
            {
                // Тип задачи - до первого двоеточия, входные данные - после него.
                string[] parts = argument.Split(':', 2);
                (bool isAccepted, string response) = manager.NewTask(parts[0], parts.Length > 1 ? parts[1] : string.Empty, 0, true);
                // On acceptance the reply is the task id used for polling and collecting.
                // Otherwise it is the refusal text.
                if (isAccepted) { tasks.Add((argument, response)); }
                else { Console.WriteLine($"{argument}: {response}"); }
            }

            foreach ((string argument, string guid) in tasks)
            {
                // Polls every 100 ms with no time limit. Only Done and Error count as ended.
                while (manager.GetTaskStatusById(guid).State is not (nameof(TaskStates.Done) or nameof(TaskStates.Error)))
                {
                    Thread.Sleep(100);
                }

                (object? output, string? message) = manager.BringResponseFromEndedTask(guid);
                // The response is collected once per task. For a failed task, the message is the
                // generic error text rather than the executor's own.
                Console.WriteLine($"{argument}: результат = {output}; сообщение = {message}");
            }
        }
    }
}
