// Stand-in for System.Management (WMI), which Mono does not implement: one process-wide repository of
// instances by class name, with only the members this project calls. Reads return copies, Put() stores,
// Delete() removes; putting an instance of a class that a started ManagementEventWatcher waits for raises
// its EventArrived instead of storing it.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);
    public delegate void ObjectReadyEventHandler(object sender, ObjectReadyEventArgs e);

    internal static class Repository
    {
        private static readonly List<ManagementBaseObject> _Instances = new List<ManagementBaseObject>();
        private static readonly List<ManagementEventWatcher> _Watchers = new List<ManagementEventWatcher>();
        private static int _LastId;

        /// <summary>
        /// the class named by a path ("\\.\ROOT\x:Class") or a query ("SELECT * FROM Class")
        /// </summary>
        internal static string ClassOf(string text)
        {
            int from = text.IndexOf(" FROM ", StringComparison.OrdinalIgnoreCase);
            string name = (from >= 0) ? text.Substring(from + 6) : text.Substring(text.LastIndexOf(':') + 1);
            // Only the class name is kept and any WHERE clause is dropped, so every instance of
            // the class matches, unlike a real WQL query.
            return name.Trim().Split(' ')[0];
        }

        internal static int NewId()
        {
            lock (_Instances)
            {
                return ++_LastId;
            }
        }

        internal static List<ManagementBaseObject> Read(string className)
        {
            lock (_Instances)
            {
                return _Instances.Where(x => x._ClassName == className).Select(x => x.Copy()).ToList();
            }
        }

        internal static void Put(ManagementBaseObject instance)
        {
            List<ManagementEventWatcher> watchers;
            lock (_Instances)
            {
                watchers = _Watchers.Where(x => x._ClassName == instance._ClassName).ToList();
                // With a started watcher for the class, Put here raises EventArrived on the
                // caller's thread and does not store the instance; real WMI stores an instance on
                // Put.
                if (watchers.Count == 0)
                {
                    _Instances.RemoveAll(x => x._Id == instance._Id);
                    _Instances.Add(instance.Copy());
                }
            }
            foreach (ManagementEventWatcher watcher in watchers)
            {
                watcher.Raise(instance.Copy());
            }
        }

        internal static void Delete(ManagementBaseObject instance)
        {
            lock (_Instances)
            {
                _Instances.RemoveAll(x => x._Id == instance._Id);
            }
        }

        internal static void Watch(ManagementEventWatcher watcher, bool started)
        {
            lock (_Instances)
            {
                _Watchers.Remove(watcher);
                if (started)
                {
                    _Watchers.Add(watcher);
                }
            }
        }
    }

    public class ManagementBaseObject
    {
        internal string _ClassName;
        internal int _Id;
        internal Dictionary<string, object> _Values = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            // An unknown property gives null in this stub, whereas System.Management throws a
            // ManagementException for a property the class does not have.
            get
            {
                object value;
                _Values.TryGetValue(propertyName, out value);
                return value;
            }
            set { _Values[propertyName] = value; }
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(this); }
        }

        internal ManagementBaseObject Copy()
        {
            return new ManagementObject { _ClassName = _ClassName, _Id = _Id, _Values = new Dictionary<string, object>(_Values) };
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        public void Put()
        {
            Repository.Put(this);
        }

        public void Delete()
        {
            Repository.Delete(this);
        }
    }

    public class PropertyData
    {
        private readonly ManagementBaseObject _Owner;

        internal PropertyData(ManagementBaseObject owner, string name)
        {
            _Owner = owner;
            Name = name;
        }

        public string Name { get; private set; }

        public object Value
        {
            get { return _Owner[Name]; }
            set { _Owner[Name] = value; }
        }
    }

    public class PropertyDataCollection : IEnumerable
    {
        private readonly ManagementBaseObject _Owner;

        internal PropertyDataCollection(ManagementBaseObject owner)
        {
            _Owner = owner;
        }

        public PropertyData this[string propertyName]
        {
            get { return new PropertyData(_Owner, propertyName); }
        }

        public IEnumerator GetEnumerator()
        {
            return _Owner._Values.Keys.ToList().Select(x => new PropertyData(_Owner, x)).GetEnumerator();
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementBaseObject> _Items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items)
        {
            _Items = items;
        }

        public IEnumerator GetEnumerator()
        {
            return _Items.GetEnumerator();
        }
    }

    public class ManagementClass : IDisposable
    {
        private readonly string _ClassName;

        public ManagementClass(string path)
        {
            _ClassName = Repository.ClassOf(path);
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(Repository.Read(_ClassName));
        }

        public ManagementObject CreateInstance()
        {
            return new ManagementObject { _ClassName = _ClassName, _Id = Repository.NewId() };
        }

        public void Dispose()
        {
        }
    }

    public class ManagementScope
    {
        /// <summary>
        /// The path is ignored, whereas the real ManagementScope names the namespace to connect to;
        /// here classes are found by name alone.
        /// </summary>
        public ManagementScope(string path)
        {
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; private set; }
    }

    public class WqlEventQuery : ObjectQuery
    {
        public WqlEventQuery(string queryOrEventClassName) : base(queryOrEventClassName)
        {
        }
    }

    public class ObjectReadyEventArgs : EventArgs
    {
        internal ObjectReadyEventArgs(ManagementBaseObject newObject)
        {
            NewObject = newObject;
        }

        public ManagementBaseObject NewObject { get; private set; }
    }

    public class ManagementOperationObserver
    {
        public event ObjectReadyEventHandler ObjectReady;

        internal void Raise(ManagementBaseObject instance)
        {
            ObjectReadyEventHandler handler = ObjectReady;
            if (null != handler)
            {
                handler(this, new ObjectReadyEventArgs(instance));
            }
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string _ClassName;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _ClassName = Repository.ClassOf(query.QueryString);
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(Repository.Read(_ClassName));
        }

        /// <summary>
        /// Raises ObjectReady synchronously for each instance and has no Completed event; the real
        /// asynchronous Get returns at once and raises its events on another thread.
        /// </summary>
        public void Get(ManagementOperationObserver watcher)
        {
            foreach (ManagementBaseObject instance in Repository.Read(_ClassName))
            {
                watcher.Raise(instance);
            }
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; private set; }
    }

    public class ManagementEventWatcher
    {
        internal readonly string _ClassName;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            _ClassName = Repository.ClassOf(query.QueryString);
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            Repository.Watch(this, true);
        }

        public void Stop()
        {
            Repository.Watch(this, false);
        }

        internal void Raise(ManagementBaseObject instance)
        {
            EventArrivedEventHandler handler = EventArrived;
            if (null != handler)
            {
                handler(this, new EventArrivedEventArgs(instance));
            }
        }
    }
}
