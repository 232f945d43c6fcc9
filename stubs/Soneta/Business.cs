// Stand-in for enova365 (Soneta.Business, .App, .Db, .UI): a plain stand-in with only the members
// that enova365.Mailer and its start call, not a rebuild of the host. Data lives in memory in the
// Login; every session of one Login reads and writes the same rows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Soneta.Business.App;
using Soneta.Config;
using Soneta.Types;

namespace Soneta.Business.App
{
    public class Login
    {
        readonly Dictionary<Type, (List<Row>, FeatureDefinitions)> tabele = new Dictionary<Type, (List<Row>, FeatureDefinitions)>();
        internal readonly Dictionary<Type, object> Uslugi = new Dictionary<Type, object> { [typeof(IReportService)] = new GeneratorRaportow() };
        internal readonly CfgNode Konfiguracja = new CfgNode();

        /// <summary>
        /// Both arguments are ignored here, so the session is never read-only, unlike enova365,
        /// where a read-only session refuses edits.
        /// </summary>
        public Session CreateSession(bool readOnly, bool config) => new Session(this);

        internal (List<Row> Wiersze, FeatureDefinitions Cechy) Dane(Type typ)
        {
            if (!tabele.TryGetValue(typ, out var dane))
                tabele[typ] = dane = (new List<Row>(), new FeatureDefinitions());
            return dane;
        }
    }
}

namespace Soneta.Business
{
    /// <summary>
    /// Values handed to workers, one per type; this[Type] also finds a value of a derived type.
    /// </summary>
    public class Context
    {
        readonly Dictionary<Type, object> wartosci = new Dictionary<Type, object>();
        Context(Session session) { Session = session; }
        public static Context Empty { get; } = new Context(null);
        public Session Session { get; }
        public Login Login => Session.Login;

        public Context Clone(Session session)
        {
            var kopia = new Context(session);
            foreach (var w in wartosci) kopia.wartosci[w.Key] = w.Value;
            return kopia;
        }

        public void Set(object value) => wartosci[value.GetType()] = value;
        public void Remove(Type type) => wartosci.Remove(type);
        public object this[Type type] => wartosci.TryGetValue(type, out var w) ? w : wartosci.Values.FirstOrDefault(type.IsInstanceOfType);

        /// <summary>
        /// Calls the (Context) constructor, then fills each [Context] property from this context.
        /// </summary>
        public object CreateObject(object owner, Type type, object data)
        {
            object obj = Activator.CreateInstance(type, this);
            foreach (PropertyInfo p in type.GetProperties())
            {
                var atr = p.GetCustomAttribute<ContextAttribute>();
                if (atr == null) continue;
                object w = this[p.PropertyType];
                if (w == null && atr.Required)
                    throw new InvalidOperationException($"Brak w kontekście wartości typu {p.PropertyType.Name}.");
                p.SetValue(obj, w);
            }
            return obj;
        }
    }

    public class ContextBase
    {
        public ContextBase(Context context) { Context = context; }
        public Context Context { get; }
        public Session Session => Context.Session;
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ContextAttribute : Attribute
    {
        public bool Required { get; set; } = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ActionAttribute : Attribute
    {
        public ActionAttribute(string name) { Name = name; }
        public string Name { get; }
        public ActionMode Mode { get; set; }
        public ActionTarget Target { get; set; }
        public ActionIcon Icon { get; set; }
        public int Priority { get; set; }
    }

    [Flags] public enum ActionMode { SingleSession = 1, Progress = 2, ReadOnlySession = 4 }
    [Flags] public enum ActionTarget { Menu = 1, ToolbarWithText = 2 }
    public enum ActionIcon { Mail }

    /// <summary>
    /// Registers a worker for the rows, table or view of DataType.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class WorkerAttribute : Attribute
    {
        public WorkerAttribute(Type workerType, Type dataType) { WorkerType = workerType; DataType = dataType; }
        public Type WorkerType { get; }
        public Type DataType { get; }
    }

    public interface ITransaction : IDisposable
    {
        void Commit();
        void CommitUI();
    }

    /// <summary>
    /// Writes go straight to the Login's rows, so Commit and Save have nothing left to do.
    /// </summary>
    public class Session : IDisposable
    {
        internal Session(Login login) { Login = login; }
        public Login Login { get; }
        public ITransaction Logout(bool editMode) => new Transakcja();
        /// <summary>
        /// Save does nothing in this stub, while in enova365 it writes the session's changes to the
        /// database.
        /// </summary>
        public void Save() { }
        public void Dispose() { }
        public void GetService<T>(out T service) => service = (T)Login.Uslugi[typeof(T)];

        sealed class Transakcja : ITransaction
        {
            /// <summary>
            /// Commit and CommitUI are empty here, while in enova365 Commit applies the
            /// transaction's edits to its session.
            /// </summary>
            public void Commit() { }
            public void CommitUI() { }
            public void Dispose() { }
        }
    }

    public class Log
    {
        readonly string nazwa;
        public Log(string name, bool open) { nazwa = name; }
        public void WriteLine(string text) => Console.WriteLine($"[{nazwa}] {text}");
    }

    public interface IRow
    {
        int ID { get; }
    }

    public abstract class Row : IRow
    {
        FeatureCollection cechy;
        internal FeatureDefinitions Definicje = new FeatureDefinitions();
        public int ID { get; internal set; }
        public Session Session { get; internal set; }
        public FeatureCollection Features => cechy ??= new FeatureCollection(Definicje);
    }

    public class SubTable
    {
        internal List<Row> Wiersze = new List<Row>();
        public virtual void Add(Row row) => Wiersze.Add(row);
        public View CreateView() => new View(Wiersze);
    }

    /// <summary>
    /// A table of the Login's database, seen through one session. Rows added get the next ID.
    /// </summary>
    public class Table<T> : SubTable where T : Row
    {
        readonly Session session;
        protected Table(Session session)
        {
            this.session = session;
            (Wiersze, FeatureDefinitions) = session.Login.Dane(typeof(T));
        }
        public FeatureDefinitions FeatureDefinitions { get; }
        public T this[int id] => (T)Wiersze.Find(r => r.ID == id);
        public override void Add(Row row)
        {
            row.ID = Wiersze.Count + 1;
            row.Session = session;
            row.Definicje = FeatureDefinitions;
            base.Add(row);
        }
    }

    public class View : IEnumerable
    {
        readonly List<Row> wiersze;
        internal View(List<Row> wiersze) { this.wiersze = wiersze; }
        public RowCondition Condition { get; set; }
        public IEnumerator GetEnumerator() => wiersze.Where(r => Condition == null || Condition.Check(r)).ToList().GetEnumerator();
    }

    public class RowCondition
    {
        internal readonly Func<Row, bool> Check;
        internal RowCondition(Func<Row, bool> check) { Check = check; }

        public static RowCondition ContainsIn(string path, FromTo range) => new RowCondition(r => Wartosc(r, path) is Date d && range.Contains(d));
        public static RowCondition operator &(RowCondition a, RowCondition b) => a == null ? b : new RowCondition(r => a.Check(r) && b.Check(r));

        /// <summary>
        /// Walks a path such as "Rodzaj.Typ" through the row's properties.
        /// </summary>
        internal static object Wartosc(object obj, string path)
        {
            foreach (string nazwa in path.Split('.'))
                obj = obj?.GetType().GetProperty(nazwa).GetValue(obj);
            return obj;
        }
    }

    public static class FieldCondition
    {
        public class Equal : RowCondition
        {
            public Equal(string path, object value) : base(r => Equals(Wartosc(r, path), value)) { }
        }
    }

    public class FeatureDefinitions
    {
        readonly Dictionary<string, Type> typy = new Dictionary<string, Type>();
        public bool Contains(string name) => typy.ContainsKey(name);
        public void Add(string name, Type type) => typy[name] = type;
        internal Type Typ(string name) => typy.TryGetValue(name, out var t) ? t : throw new ArgumentException($"Cecha '{name}' nie jest zdefiniowana.");
    }

    /// <summary>
    /// The row's features ("cechy"). An undefined name throws; a defined one never set reads its
    /// type's default, "" for text.
    /// </summary>
    public class FeatureCollection
    {
        readonly FeatureDefinitions definicje;
        readonly Dictionary<string, object> wartosci = new Dictionary<string, object>();
        internal FeatureCollection(FeatureDefinitions definicje) { this.definicje = definicje; }

        public object this[string name]
        {
            get
            {
                Type t = definicje.Typ(name);
                if (wartosci.TryGetValue(name, out var w)) return w;
                return t == typeof(string) ? "" : t.IsValueType ? Activator.CreateInstance(t) : null;
            }
            set { definicje.Typ(name); wartosci[name] = value; }
        }
        public bool GetBool(string name) => (bool)this[name];
        public string GetString(string name) => (string)this[name];
        public Row GetRow(string name) => (Row)this[name];
        public HistoryFeature GetHistory(string name) => (HistoryFeature)(this[name] ?? (wartosci[name] = new HistoryFeature()));
    }

    public class HistoryFeature
    {
        readonly Dictionary<Date, object> wpisy = new Dictionary<Date, object>();
        public object this[Date date]
        {
            get => wpisy.TryGetValue(date, out var w) ? w : null;
            set => wpisy[date] = value;
        }
    }

    public enum MessageBoxInformationType { Information, Warning, Error }

    public class MessageBoxInformation
    {
        public string Caption { get; set; }
        public string Text { get; set; }
        public MessageBoxInformationType Type { get; set; }
    }

    public enum ReportResultFormat { PDF }
    public enum AspxSource { Standard, Document }

    public class ReportResult
    {
        public ReportResultFormat Format { get; set; }
        public AspxSource TemplateFileSource { get; set; }
        public string TemplateFileName { get; set; }
        public Type DataType { get; set; }
        public Type TemplateType { get; set; }
        public Context Context { get; set; }
    }

    public interface IReportService
    {
        Stream GenerateReport(ReportResult report);
    }
}

namespace Soneta.Business.Db
{
    public class Attachment
    {
        public string Name { get; set; }
        public string Extension { get; set; }
        public string MimeType { get; set; }
        public byte[] Data { get; set; }
        public Stream SaveToStream() => new MemoryStream(Data);
    }
}

namespace Soneta.Business.UI
{
    public enum ControlEditKind { MultiLine }

    [AttributeUsage(AttributeTargets.Property)]
    public class ControlEditAttribute : Attribute
    {
        public ControlEditAttribute(ControlEditKind kind) { }
    }
}
