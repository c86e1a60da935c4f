/*
 * Loads an externally supplied executor assembly into its own load context. Its managed and native
 * dependencies are resolved from that executor's dependency file through
 * AssemblyDependencyResolver.
 */
using System.Reflection;
using System.Runtime.Loader;

namespace Jallevel.Norvedex.Talbevia.QueueExecutionManager.Execution
{
    internal class ExecutorLoadContext : AssemblyLoadContext
    {
        private AssemblyDependencyResolver _resolver;

        public ExecutorLoadContext(string name, string executorPath) : base(name)
        {
            _resolver = new AssemblyDependencyResolver(executorPath);
            // Load is not overridden, so the default context supplies any assembly it can, such as
            // shared interface assemblies, before this handler runs; only the remaining
            // dependencies reach it.
            Resolving += OnResolving;
        }

        protected Assembly OnResolving(AssemblyLoadContext loadContext, AssemblyName assemblyName)
        {
            var assemblyPath = _resolver.ResolveAssemblyToPath(assemblyName);
            if (assemblyPath != null)
            {
                return LoadFromAssemblyPath(assemblyPath);
            }
            return null;
        }

        protected override IntPtr LoadUnmanagedDll(string assemblyName)
        {
            var assemblyPath = _resolver.ResolveUnmanagedDllToPath(assemblyName);
            if (assemblyPath != null)
            {
                return LoadUnmanagedDllFromPath(assemblyPath);
            }
            // Returning zero lets the runtime fall back to its normal native library probing.
            return IntPtr.Zero;
        }
    }
}
