// Stand-in for AutoCAD's .NET API: the attributes and interface that AutoCAD loads an add-in by.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>Names the class whose Initialize AutoCAD calls when the assembly loads.</summary>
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

    /// <summary>Makes a method an AutoLISP function of the given name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class LispFunctionAttribute : Attribute
    {
        public LispFunctionAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    /// <summary>Makes a method a command of the given name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    /// <summary>Type codes of the values that pass between AutoLISP and .NET.</summary>
    public enum LispDataType
    {
        Double = 5001,
        Text = 5005,
        ObjectId = 5006
    }
}
