// Stand-in for the panel runtime's build attribute (Core.Api.ProjectOutput) that names files to
// copy to a project's output.
using System;

namespace Core.Api.ProjectOutput
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class CopyToOutputAttribute : Attribute
    {
        public CopyToOutputAttribute(string fileName)
            : this(fileName, true)
        {
        }

        public CopyToOutputAttribute(string fileName, bool copy)
        {
            FileName = fileName;
        }

        public string FileName { get; }
    }
}
