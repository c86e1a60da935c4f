/*
 * Maps a task type name to a new executor instance by finding a non-interface IExecutor type named
 * after the task type plus "Executor". It searches a static type cache, then this assembly, then
 * every assembly loaded in the domain, and last a DLL under the configured external directory.
 * Each type found is cached, and every call creates a fresh instance through its parameterless
 * constructor. A null result means no source had the type, or the external assembly could not be
 * loaded.
 */
using Jallevel.Norvedex.Talbevia.QueueExecutionManagerInterfaces;
using System.Reflection;
using Jallevel.Norvedex.Talbevia.QueueExecutionManager.Queue;
using Jallevel.Norvedex.Talbevia.QueueExecutionManager.Tools.Logging;

namespace Jallevel.Norvedex.Talbevia.QueueExecutionManager.Execution
{
    internal static class ExecutorsFactory
    {
        /// <summary>
        /// Holds types rather than instances and is matched by simple type name only. Two executor
        /// types with the same name in different namespaces or assemblies therefore resolve to
        /// whichever was cached first.
        /// </summary>
        private static readonly List<Type> ExecutorsCache = new();

        internal static IExecutor GetExecutor(string taskTypeName, TaskManagerSettings settings, Logger logger)
        {
            //1 - ищем в кэше сборки
            var executorName = taskTypeName + "Executor";

            // For example, task type "InternalSample" becomes "InternalSampleExecutor": the first
            // call finds it in this assembly, and later calls take it from the cache.
            if (ExecutorsCache.FirstOrDefault(x => x.Name == executorName) is { } cachedExecutorType) return (IExecutor)Activator.CreateInstance(cachedExecutorType);

            //2 - ищем в текущей сборке
            var internalExecutorType = Assembly.GetExecutingAssembly().GetTypes()
                .Where(type => typeof(IExecutor).IsAssignableFrom(type) && !type.IsInterface)
                .FirstOrDefault(x => x.Name == executorName);

            if (internalExecutorType != null)
            {
                ExecutorsCache.Add(internalExecutorType);
                return (IExecutor)Activator.CreateInstance(internalExecutorType);
            }

            //3 - ищем в текущем доменном контексте
            var inDomainExecutorType = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(x => x.GetTypes())
                .Where(type => typeof(IExecutor).IsAssignableFrom(type) && !type.IsInterface)
                .FirstOrDefault(x => x.Name == executorName);

            if (inDomainExecutorType != null)
            {
                ExecutorsCache.Add(inDomainExecutorType);
                return (IExecutor)Activator.CreateInstance(inDomainExecutorType);
            }

            Type externalExecutorType = null;

            //4 - ищем во внешних сборках
            if (internalExecutorType == null && !string.IsNullOrWhiteSpace(settings.ExternalExecutorsDirectory) &&
                Directory.Exists(settings.ExternalExecutorsDirectory))
            {
                // Only the subfolder named after the executor is searched, including nested
                // folders; the first matching DLL wins. Without that subfolder nothing is found.
                var externalExecutorDirectory = Path.Combine(settings.ExternalExecutorsDirectory, executorName);
                var externalExecutorAssemblyPath = Directory.Exists(externalExecutorDirectory) ? Directory.GetFiles(externalExecutorDirectory, $"{executorName}.dll", SearchOption.AllDirectories).FirstOrDefault() : null;

                if (externalExecutorAssemblyPath != null)
                {
                    try
                    {
                        // The context name is derived from the task type, e.g.
                        // "ReportDynamicExecutorContext" for "Report". A new context is created on
                        // each cache miss that reaches this step.
                        var dynamicLoadContext = new ExecutorLoadContext($"{taskTypeName}DynamicExecutorContext", externalExecutorAssemblyPath);
                        externalExecutorType = dynamicLoadContext.LoadFromAssemblyPath(externalExecutorAssemblyPath).GetTypes().Where(type => typeof(IExecutor).IsAssignableFrom(type) && !type.IsInterface)
                            .FirstOrDefault(x => x.Name == executorName);

                        if (externalExecutorType != null)
                        {
                            ExecutorsCache.Add(externalExecutorType);
                            return (IExecutor)Activator.CreateInstance(externalExecutorType);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure while loading or scanning the assembly is logged as a
                        // warning and not rethrown, so control falls through to the final return.
                        logger.LogWarning($"Не удалось загрузить динамическую сборку [{externalExecutorAssemblyPath}]. Причина: {e.Message} - сборка пропущена так как не приемлема для использования.");
                    }

                }
            }

            return externalExecutorType is not null ? (IExecutor)Activator.CreateInstance(externalExecutorType) : null;
        }
    }
}
