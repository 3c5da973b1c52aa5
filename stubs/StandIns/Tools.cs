// Stand-in for the designer IDE's tool contracts (Core.Api.Tools, Core.Api.Service) and the panel
// runtime's tool manager and runtime tool contract (Core.Api.Tools, Core.Api.RuntimeControl).
using System;
using System.Collections.Generic;
using Core.Api.Platform;

namespace Core.Api.Tools
{
    /// <summary>
    /// Marks a class that the IDE creates as a tool.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NeoToolAttribute : Attribute
    {
    }

    public interface IToolIde
    {
        string Name { get; }

        void Init();

        bool IsInitialized();

        string[] GetReferencedAssemblies(TargetPlatform buildTarget);

        string[] GetBuildFiles(string sourcePath, string fileName, TargetPlatform buildTarget);

        event EventHandler<ToolEventArgs> Initialized;
    }

    /// <summary>
    /// The engine's manager of the tools a project loads.
    /// </summary>
    public interface IToolManager
    {
    }

    /// <summary>
    /// A tool that keeps files of its own beside the project.
    /// </summary>
    public interface IAdditionalStorage
    {
        void Load(string sourcePath, string fileName);

        void Save(string destinationPath, string fileName);

        void Delete(string path, string fileName);
    }

    public class ToolEventArgs : EventArgs
    {
        public ToolEventArgs(object tool)
        {
            Tool = tool;
        }

        public object Tool { get; }
    }
}

namespace Core.Api.Service
{
    /// <summary>
    /// The container that owns a tool.
    /// </summary>
    public interface IServiceContainerCF
    {
    }
}

namespace Core.Api.RuntimeControl
{
    /// <summary>
    /// Hands the panel runtime the types of the runtime tools it should create.
    /// </summary>
    public interface IRuntimeToolProvider
    {
        IEnumerable<Type> RuntimeTools { get; }
    }
}
