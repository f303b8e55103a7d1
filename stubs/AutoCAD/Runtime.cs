// Stand-in for AutoCAD's managed API: Autodesk.AutoCAD.Runtime (command registration, runtime
// classes, exceptions, progress meter). Written from what the plug-ins call; see README.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class CommandClassAttribute : Attribute
    {
        public CommandClassAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    public class RXClass
    {
        readonly Type type;
        internal RXClass(Type type) { this.type = type; }

        /// <summary>
        /// Answered by .NET type assignability of the wrapped types, where AutoCAD walks its own
        /// runtime class tree.
        /// </summary>
        public bool IsDerivedFrom(RXClass other)
        {
            return other.type.IsAssignableFrom(type);
        }
    }

    public class RXObject
    {
        public static RXClass GetClass(Type type)
        {
            return new RXClass(type);
        }
    }

    public enum ErrorStatus
    {
        FileNotFound,
        DuplicateName,
        FileSharingViolation,
        DuplicateRecordName,
        KeyNotFound,
        InvalidInput,
        InvalidExtents,
        NotApplicable
    }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus) : base(errorStatus.ToString())
        {
            ErrorStatus = errorStatus;
        }

        public ErrorStatus ErrorStatus { get; }
    }

    /// <summary>There is no screen: the meter shows nothing.</summary>
    public class ProgressMeter
    {
        public void Start(string displayString) { }
        public void SetLimit(int max) { }
        public void MeterProgress() { }
        public void Stop() { }
    }
}
