// Stand-in for AutoCAD's .NET API: the application, its drawings, their command line.
// SendStringToExecute does not run anything: it prints the string, as the command line would
// receive it, and keeps it in Sent for the host and the tests to read.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class Document
    {
        internal Document(string name) { Name = name; }
        public string Name { get; }
        public Database Database { get; } = new Database();
        public Editor Editor { get; } = new Editor();
        /// <summary>Every string sent to this drawing's command line, in order.</summary>
        public List<string> Sent { get; } = new List<string>();

        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            Sent.Add(command);
            Console.WriteLine(command);
        }
    }

    public sealed class DocumentCollection : IEnumerable
    {
        private readonly List<Document> _documents = new List<Document>();
        public Document MdiActiveDocument { get; private set; }

        /// <summary>Opens a new drawing and makes it the active one.</summary>
        public Document Add(string name)
        {
            var doc = new Document(name);
            _documents.Add(doc);
            MdiActiveDocument = doc;
            return doc;
        }

        public IEnumerator GetEnumerator() => _documents.GetEnumerator();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly Dictionary<string, object> _variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "LOCALE", "ENU" },
            { "TRUSTEDPATHS", "" },
            { "DIMSCALE", 1.0 },
            { "CMDECHO", (short)1 },
            { "NOMUTT", (short)0 }
        };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static event EventHandler Idle;

        /// <summary>What AutoCAD does each time it has nothing left to do.</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        public static object GetSystemVariable(string name)
        {
            if (!_variables.TryGetValue(name, out object value))
                throw new ArgumentException("Unknown system variable: " + name);
            return value;
        }

        public static void SetSystemVariable(string name, object value)
        {
            GetSystemVariable(name);
            _variables[name] = value;
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed class Editor
    {
        public void WriteMessage(string message) => Console.Write(message);
    }
}
