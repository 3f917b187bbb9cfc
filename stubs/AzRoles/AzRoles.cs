// Stand-in for Microsoft.Interop.Security.AzRoles, the COM interop of Windows Authorization Manager (AzMan):
// only the members the providers call. The store lives in the XML file named by the policy URL (msxml://path),
// is read on Initialize and UpdateCache and written on Submit. Errors come back as COMException with AzMan's codes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Microsoft.Interop.Security.AzRoles
{
    public interface IAzAuthorizationStore
    {
        void Initialize(int lFlags, string bstrPolicyURL, object varReserved);
        void UpdateCache(object varReserved);
        IAzApplications Applications { get; }
        IAzApplication OpenApplication(string bstrApplicationName, object varReserved);
        IAzApplication CreateApplication(string bstrApplicationName, object varReserved);
        void DeleteApplication(string bstrApplicationName, object varReserved);
        void Submit(int lFlags, object varReserved);
    }
    public interface IAzAuthorizationStore2 : IAzAuthorizationStore { }

    public interface IAzApplication
    {
        string Name { get; }
        string Description { get; set; }
        string Version { get; set; }
        string ApplicationData { get; set; }
        IAzOperations Operations { get; }
        IAzTasks Tasks { get; }
        IAzOperation CreateOperation(string bstrOperationName, object varReserved);
        IAzOperation OpenOperation(string bstrOperationName, object varReserved);
        void DeleteOperation(string bstrOperationName, object varReserved);
        IAzTask CreateTask(string bstrTaskName, object varReserved);
        IAzTask OpenTask(string bstrTaskName, object varReserved);
        void DeleteTask(string bstrTaskName, object varReserved);
        IAzRole CreateRole(string bstrRoleName, object varReserved);
        IAzRole OpenRole(string bstrRoleName, object varReserved);
        void DeleteRole(string bstrRoleName, object varReserved);
        IAzClientContext InitializeClientContextFromStringSid(string SidString, int lOptions, object varReserved);
        void Submit(int lFlags, object varReserved);
    }
    public interface IAzApplication2 : IAzApplication { }
    public interface IAzApplications : IEnumerable { }

    public interface IAzOperation
    {
        string Name { get; }
        string Description { get; set; }
        int OperationID { get; set; }
        void Submit(int lFlags, object varReserved);
    }
    public interface IAzOperation2 : IAzOperation { }
    public interface IAzOperations : IEnumerable { }

    public interface IAzTask
    {
        string Name { get; }
        string Description { get; set; }
        int IsRoleDefinition { get; set; }
        object Operations { get; }
        object Tasks { get; }
        void AddOperation(string bstrOp, object varReserved);
        void DeleteOperation(string bstrOp, object varReserved);
        void AddTask(string bstrTask, object varReserved);
        void DeleteTask(string bstrTask, object varReserved);
        void Submit(int lFlags, object varReserved);
    }
    public interface IAzTask2 : IAzTask { }
    public interface IAzTasks : IEnumerable { int Count { get; } }

    public interface IAzRole
    {
        string Description { get; set; }
        object Members { get; }
        void AddMember(string bstrProp, object varReserved);
        void DeleteMember(string bstrProp, object varReserved);
        void AddTask(string bstrTask, object varReserved);
        void Submit(int lFlags, object varReserved);
    }

    public interface IAzClientContext { object GetRoles(string bstrScopeName); }
    public interface IAzClientContext2 : IAzClientContext { }

    /// <summary>The store. Every object edits this store's copy of the file; any Submit writes the copy back.</summary>
    public class AzAuthorizationStoreClass : IAzAuthorizationStore2
    {
        internal const int NotFound = unchecked((int)0x80070490), AlreadyExists = unchecked((int)0x800700B7),
            FileNotFound = unchecked((int)0x80070002), InvalidSid = unchecked((int)0x80070539),
            InvalidArg = unchecked((int)0x80070057), Loop = unchecked((int)0x80070718);
        private string _path;
        internal XDocument Doc;

        public void Initialize(int lFlags, string bstrPolicyURL, object varReserved)
        {
            const string prefix = "msxml://";
            if (bstrPolicyURL == null || !bstrPolicyURL.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new COMException("Only msxml:// stores are kept here: " + bstrPolicyURL, InvalidArg);
            _path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, bstrPolicyURL.Substring(prefix.Length));
            // AZ_AZSTORE_FLAG_CREATE (1) makes a new store; without it the store must already exist.
            if ((lFlags & 1) != 0)
            {
                if (File.Exists(_path))
                    throw new COMException("The store already exists: " + _path, AlreadyExists);
                Doc = new XDocument(new XElement("AzAdminManager", new XAttribute("MajorVersion", 1), new XAttribute("MinorVersion", 0)));
            }
            else
                UpdateCache(null);
        }

        public void UpdateCache(object varReserved)
        {
            if (!File.Exists(_path))
                throw new COMException("The store cannot be found: " + _path, FileNotFound);
            Doc = XDocument.Load(_path);
        }

        public IAzApplications Applications
        {
            get { return new Collection(Doc.Root.Elements("AzApplication").Select(e => (object)new App(this, e)).ToList()); }
        }

        public IAzApplication OpenApplication(string bstrApplicationName, object varReserved)
        {
            return new App(this, Find(Doc.Root, "AzApplication", bstrApplicationName));
        }

        public IAzApplication CreateApplication(string bstrApplicationName, object varReserved)
        {
            return new App(this, Add(Doc.Root, "AzApplication", bstrApplicationName));
        }

        public void DeleteApplication(string bstrApplicationName, object varReserved)
        {
            Find(Doc.Root, "AzApplication", bstrApplicationName).Remove();
        }

        public void Submit(int lFlags, object varReserved)
        {
            Doc.Save(_path);
        }

        internal static XElement Get(XElement parent, string kind, string name)
        {
            return parent.Elements(kind).FirstOrDefault(e => string.Equals((string)e.Attribute("Name"), name, StringComparison.OrdinalIgnoreCase));
        }

        internal static XElement Find(XElement parent, string kind, string name)
        {
            var e = Get(parent, kind, name);
            if (e == null)
                throw new COMException(string.Format("{0} {1} not found.", kind, name), NotFound);
            return e;
        }

        internal static XElement Add(XElement parent, string kind, string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new COMException("A name is required.", InvalidArg);
            if (Get(parent, kind, name) != null)
                throw new COMException(string.Format("{0} {1} already exists.", kind, name), AlreadyExists);
            var e = new XElement(kind, new XAttribute("Name", name), new XAttribute("Description", ""));
            parent.Add(e);
            return e;
        }

        // Adds a link (child element holding a name) once; a second link of the same name is refused.
        internal static void Link(XElement owner, string kind, string name)
        {
            if (owner.Elements(kind).Any(l => string.Equals(l.Value, name, StringComparison.OrdinalIgnoreCase)))
                throw new COMException(string.Format("{0} {1} is already linked.", kind, name), AlreadyExists);
            owner.Add(new XElement(kind, name));
        }

        internal static void Unlink(XElement owner, string kind, string name)
        {
            var e = owner.Elements(kind).FirstOrDefault(l => string.Equals(l.Value, name, StringComparison.OrdinalIgnoreCase));
            if (e == null)
                throw new COMException(string.Format("{0} {1} not found.", kind, name), NotFound);
            e.Remove();
        }

        internal static object[] Links(XElement owner, string kind)
        {
            return owner.Elements(kind).Select(l => (object)l.Value).ToArray();
        }

        // Members and client contexts are keyed by the account's key string as the caller gives it (a SID, or the
        // GUID key the SQL users carry); an empty key names no account.
        internal static string Sid(string sid)
        {
            if (string.IsNullOrEmpty(sid))
                throw new COMException("No account key given.", InvalidSid);
            return sid;
        }
    }

    internal class Collection : IAzApplications, IAzOperations, IAzTasks
    {
        private readonly List<object> _items;
        public Collection(List<object> items) { _items = items; }
        public int Count { get { return _items.Count; } }
        public IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
    }

    internal abstract class Item
    {
        protected readonly AzAuthorizationStoreClass Store;
        protected readonly XElement E;
        protected Item(AzAuthorizationStoreClass store, XElement e) { Store = store; E = e; }
        public string Name { get { return (string)E.Attribute("Name"); } }
        public string Description { get { return (string)E.Attribute("Description"); } set { E.SetAttributeValue("Description", value ?? ""); } }
        /// <summary>
        /// Submit on any object saves the whole document, so unsubmitted edits to every other
        /// object are written too, whereas in AzMan each object's Submit persists only that
        /// object's own changes.
        /// </summary>
        public void Submit(int lFlags, object varReserved) { Store.Submit(lFlags, varReserved); }
    }

    internal class App : Item, IAzApplication2
    {
        public App(AzAuthorizationStoreClass store, XElement e) : base(store, e) { }

        public string Version { get { return (string)E.Attribute("ApplicationVersion") ?? ""; } set { E.SetAttributeValue("ApplicationVersion", value ?? ""); } }
        public string ApplicationData
        {
            get { return (string)E.Element("ApplicationData") ?? ""; }
            set { E.SetElementValue("ApplicationData", string.IsNullOrEmpty(value) ? null : value); }
        }

        public IAzOperations Operations { get { return new Collection(E.Elements("AzOperation").Select(o => (object)new Operation(Store, o)).ToList()); } }
        public IAzTasks Tasks { get { return new Collection(E.Elements("AzTask").Select(t => (object)new Task(Store, t, this)).ToList()); } }

        public IAzOperation CreateOperation(string name, object r) { return new Operation(Store, AzAuthorizationStoreClass.Add(E, "AzOperation", name)); }
        public IAzOperation OpenOperation(string name, object r) { return new Operation(Store, AzAuthorizationStoreClass.Find(E, "AzOperation", name)); }
        public void DeleteOperation(string name, object r) { Delete("AzOperation", name, "OperationLink"); }

        public IAzTask CreateTask(string name, object r) { return new Task(Store, AzAuthorizationStoreClass.Add(E, "AzTask", name), this); }
        public IAzTask OpenTask(string name, object r) { return new Task(Store, AzAuthorizationStoreClass.Find(E, "AzTask", name), this); }
        public void DeleteTask(string name, object r) { Delete("AzTask", name, "TaskLink"); }

        public IAzRole CreateRole(string name, object r) { return new Role(Store, AzAuthorizationStoreClass.Add(E, "AzRole", name), this); }
        public IAzRole OpenRole(string name, object r) { return new Role(Store, AzAuthorizationStoreClass.Find(E, "AzRole", name), this); }
        public void DeleteRole(string name, object r) { Delete("AzRole", name, null); }

        public IAzClientContext InitializeClientContextFromStringSid(string SidString, int lOptions, object varReserved)
        {
            // lOptions is ignored here, so no client-context options change how roles are looked
            // up.
            return new ClientContext(E, AzAuthorizationStoreClass.Sid(SidString));
        }

        // Deleting an object also drops the links that tasks and roles held to it, as AzMan does.
        private void Delete(string kind, string name, string linkKind)
        {
            AzAuthorizationStoreClass.Find(E, kind, name).Remove();
            if (linkKind != null)
                E.Elements().Elements(linkKind).Where(l => string.Equals(l.Value, name, StringComparison.OrdinalIgnoreCase)).Remove();
        }

        internal XElement Element { get { return E; } }
    }

    internal class Operation : Item, IAzOperation2
    {
        public Operation(AzAuthorizationStoreClass store, XElement e) : base(store, e) { }
        public int OperationID
        {
            get { return (int?)E.Element("OperationID") ?? 0; }
            set { E.SetElementValue("OperationID", value); }
        }
    }

    internal class Task : Item, IAzTask2
    {
        private readonly App _app;
        public Task(AzAuthorizationStoreClass store, XElement e, App app) : base(store, e) { _app = app; }

        public int IsRoleDefinition
        {
            get { return (string)E.Attribute("RoleDefinition") == "True" ? 1 : 0; }
            set { E.SetAttributeValue("RoleDefinition", value != 0 ? "True" : null); }
        }
        public object Operations { get { return AzAuthorizationStoreClass.Links(E, "OperationLink"); } }
        public object Tasks { get { return AzAuthorizationStoreClass.Links(E, "TaskLink"); } }

        public void AddOperation(string name, object r)
        {
            AzAuthorizationStoreClass.Find(_app.Element, "AzOperation", name);
            AzAuthorizationStoreClass.Link(E, "OperationLink", name);
        }
        public void DeleteOperation(string name, object r) { AzAuthorizationStoreClass.Unlink(E, "OperationLink", name); }

        // A task may not reach itself through its child tasks.
        public void AddTask(string name, object r)
        {
            var child = AzAuthorizationStoreClass.Find(_app.Element, "AzTask", name);
            if (Reaches(child, Name, new HashSet<string>(StringComparer.OrdinalIgnoreCase)))
                throw new COMException(string.Format("Adding task {0} to {1} makes a loop.", name, Name), AzAuthorizationStoreClass.Loop);
            AzAuthorizationStoreClass.Link(E, "TaskLink", name);
        }
        public void DeleteTask(string name, object r) { AzAuthorizationStoreClass.Unlink(E, "TaskLink", name); }

        private bool Reaches(XElement task, string target, HashSet<string> seen)
        {
            var name = (string)task.Attribute("Name");
            if (string.Equals(name, target, StringComparison.OrdinalIgnoreCase))
                return true;
            if (!seen.Add(name))
                return false;
            return task.Elements("TaskLink").Select(l => AzAuthorizationStoreClass.Get(_app.Element, "AzTask", l.Value))
                .Any(t => t != null && Reaches(t, target, seen));
        }
    }

    internal class Role : Item, IAzRole
    {
        private readonly App _app;
        public Role(AzAuthorizationStoreClass store, XElement e, App app) : base(store, e) { _app = app; }

        public object Members { get { return AzAuthorizationStoreClass.Links(E, "Member"); } }
        public void AddMember(string sid, object r) { AzAuthorizationStoreClass.Link(E, "Member", AzAuthorizationStoreClass.Sid(sid)); }
        public void DeleteMember(string sid, object r) { AzAuthorizationStoreClass.Unlink(E, "Member", sid); }
        public void AddTask(string name, object r)
        {
            AzAuthorizationStoreClass.Find(_app.Element, "AzTask", name);
            AzAuthorizationStoreClass.Link(E, "TaskLink", name);
        }
    }

    internal class ClientContext : IAzClientContext2
    {
        private readonly XElement _app;
        private readonly string _sid;
        public ClientContext(XElement app, string sid) { _app = app; _sid = sid; }

        // Application-level roles (empty scope) whose members hold this context's SID; scopes are not kept here.
        public object GetRoles(string bstrScopeName)
        {
            if (!string.IsNullOrEmpty(bstrScopeName))
                throw new COMException("Scope " + bstrScopeName + " not found.", AzAuthorizationStoreClass.NotFound);
            // Only roles that list this exact key as a Member count here, whereas AzMan also
            // grants roles held through the account's Windows groups and through application
            // groups.
            return _app.Elements("AzRole")
                .Where(r => r.Elements("Member").Any(m => string.Equals(m.Value, _sid, StringComparison.OrdinalIgnoreCase)))
                .Select(r => (object)(string)r.Attribute("Name")).ToArray();
        }
    }
}
