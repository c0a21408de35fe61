// Stand-in of the CAD host's .NET API (Autodesk.AutoCAD.ApplicationServices, acCoreMgd part): the application,
// its documents and their events; only the members this project calls. The host example raises the events.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string globalCommandName) { GlobalCommandName = globalCommandName; }
        public string GlobalCommandName { get; }
    }

    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public sealed class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public sealed class SystemVariableChangedEventArgs : EventArgs
    {
        public string Name { get; }
    }

    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    public sealed class DocumentLock : IDisposable
    {
        /// <summary>
        /// Disposing does nothing here, so no lock is ever held; in AutoCAD, disposing the lock
        /// releases the document.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class Document
    {
        internal Document(Database database, string name)
        {
            Database = database;
            Name = name;
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }
        public string Name { get; }
        public Hashtable UserData { get; } = new Hashtable();
        public bool IsActive => Core.Application.DocumentManager.MdiActiveDocument == this;

        /// <summary>Command strings queued by <see cref="SendStringToExecute"/>; the host runs them after the current command.</summary>
        public Queue<string> PendingCommands { get; } = new Queue<string>();

        public event CommandEventHandler CommandWillStart;
        public event CommandEventHandler CommandEnded;
        public event CommandEventHandler CommandCancelled;
        public event CommandEventHandler CommandFailed;

        /// <summary>
        /// The three flags are ignored and the string is only queued, whereas AutoCAD acts on them.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) => PendingCommands.Enqueue(command);
        public DocumentLock LockDocument() => new DocumentLock();

        /// <summary>Host hooks: the host raises the command events around each command it runs.</summary>
        public void RaiseCommandWillStart(string name) => CommandWillStart?.Invoke(this, new CommandEventArgs(name));
        public void RaiseCommandEnded(string name) => CommandEnded?.Invoke(this, new CommandEventArgs(name));
        public void RaiseCommandCancelled(string name) => CommandCancelled?.Invoke(this, new CommandEventArgs(name));
        public void RaiseCommandFailed(string name) => CommandFailed?.Invoke(this, new CommandEventArgs(name));
    }

    public sealed class DocumentCollection : IEnumerable
    {
        readonly List<Document> _documents = new List<Document>();
        public Document MdiActiveDocument { get; private set; }
        public int Count => _documents.Count;
        public bool IsApplicationContext => false;

        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentActivated;

        /// <summary>Opens a new drawing (a new in-memory database) and makes it the active document.</summary>
        public Document Add(string templateFileName)
        {
            // The template name is ignored and a blank database is made, whereas AutoCAD starts
            // the new drawing from that template.
            var doc = new Document(new Database(true, false), "Drawing" + (_documents.Count + 1) + ".dwg");
            _documents.Add(doc);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            MdiActiveDocument = doc;
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            return doc;
        }

        public IEnumerator GetEnumerator() => _documents.GetEnumerator();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        static readonly Dictionary<string, object> Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["RIBBONSTATE"] = (short)1
        };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        /// <summary>The host example changes no system variable, so this is never raised.</summary>
        public static event SystemVariableChangedEventHandler SystemVariableChanged { add { } remove { } }

        /// <summary>
        /// Only RIBBONSTATE is known, fixed at 1, and other names give null, unlike AutoCAD, which
        /// throws for an unknown variable name.
        /// </summary>
        public static object GetSystemVariable(string name) => Variables.TryGetValue(name, out var v) ? v : null;
    }
}
