// Stand-in of the host's plug-in contract types.
namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext
    {
        public PluginContext(string assemblyDir, string contentDir)
        {
            AssemblyDir = assemblyDir;
            ContentDir = contentDir;
        }

        public string AssemblyDir { get; }
        public string ContentDir { get; }
    }
}
