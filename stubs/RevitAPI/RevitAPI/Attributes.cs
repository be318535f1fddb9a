/*
 * Stand-in for Revit's API (RevitAPI.dll, Autodesk.Revit.Attributes): the command attributes the
 * add-in applies, with the Revit 2025 enum values.
 */
using System;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1, ReadOnly = 2 }

    public enum RegenerationOption { Manual = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { Option = option; }
        public RegenerationOption Option { get; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    /// <summary>Thrown by Revit when the user cancels a pick or a placement (ESC).</summary>
    public class OperationCanceledException : System.ApplicationException
    {
        internal OperationCanceledException() { }
    }
}
