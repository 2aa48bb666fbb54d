// Stand-in for the kernel of Grasshopper (the visual editor of the CAD system Rhino), which can't be had here. It is
// not Grasshopper: it holds only the members the Cyneza plug-in calls, plus what a host needs to drive it (add objects
// to a document, run its solution, write and read it). A document solves each expired object after its sources; data
// flows from outputs to the inputs wired to them, item by item or as lists.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Grasshopper's GH_ParamAccess also has tree, for reading a parameter's whole data tree. This
    /// stub has only item and list, so its parameters hold flat lists with no branches.
    /// </summary>
    public enum GH_ParamAccess { item, list }

    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }

    /// <summary>
    /// Grasshopper's GH_Exposure also has secondary, tertiary and further levels that set the row
    /// an object takes in its ribbon panel. This stub has only primary and hidden.
    /// </summary>
    public enum GH_Exposure { primary, hidden }

    public enum GH_ParamWireDisplay { @default, faint, hidden }

    public delegate void GH_ScheduleDelegate(GH_Document doc);

    public interface IGH_InstanceDescription
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
        Guid ComponentGuid { get; }
        Guid InstanceGuid { get; }
    }

    public interface IGH_DocumentObject : IGH_InstanceDescription
    {
        IGH_Attributes Attributes { get; set; }
        void CreateAttributes();
        void ExpireSolution(bool recompute);
        GH_Document OnPingDocument();
        void RecordUndoEvent(string name);
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        bool Locked { get; set; }
        TimeSpan ProcessorTime { get; }
    }

    public interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
    }

    public interface IGH_Param : IGH_ActiveObject
    {
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        int SourceCount { get; }
        string TypeName { get; }
        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
        GH_ParamWireDisplay WireDisplay { get; set; }
        void AddSource(IGH_Param source);
        void RemoveSource(IGH_Param source);
    }

    /// <summary>What the solver needs of every parameter, whatever its data type.</summary>
    internal interface IGH_ParamData
    {
        /// <summary>The component the parameter belongs to, or null for one that stands alone.</summary>
        IGH_Component Component { get; set; }
        List<IGH_Goo> Items { get; }
        /// <summary>Ids of sources read from an archive, wired once the whole document is back.</summary>
        List<Guid> PendingSources { get; }
        /// <summary>The data as this parameter's type, or null when it does not convert.</summary>
        IGH_Goo Cast(object data);
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool SetData(int paramIndex, object data);
        bool SetDataList(int paramIndex, IEnumerable data);
    }

    public interface IGH_ObjectProxy
    {
        IGH_InstanceDescription Desc { get; }
        bool Obsolete { get; }
        IGH_DocumentObject CreateInstance();
    }

    public abstract class GH_InstanceDescription : IGH_InstanceDescription
    {
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public abstract Guid ComponentGuid { get; }
        public Guid InstanceGuid { get; internal set; } = Guid.NewGuid();
    }

    /// <summary>Grasshopper reads a plug-in's name, id and description from its GH_AssemblyInfo; an assembly with
    /// one is a plug-in whose objects the component server offers.</summary>
    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => GetType().Assembly.GetName().Name;
        public virtual string Description => "";
        public virtual Guid Id => Guid.Empty;
    }

    public abstract class GH_DocumentObject : GH_InstanceDescription, IGH_DocumentObject
    {
        protected IGH_Attributes m_attributes;
        internal GH_Document m_document;
        /// <summary>True while the object's data is out of date; the next solution computes it.</summary>
        internal bool m_expired = true;

        public IGH_Attributes Attributes
        {
            get
            {
                if (m_attributes == null) CreateAttributes();
                return m_attributes;
            }
            set => m_attributes = value;
        }

        public abstract void CreateAttributes();

        public virtual GH_Exposure Exposure => GH_Exposure.primary;

        protected virtual Bitmap Icon => null;

        public GH_Document OnPingDocument() => m_document ?? (this as IGH_ParamData)?.Component?.OnPingDocument();

        public virtual void ExpireSolution(bool recompute)
        {
            Expire();
            if (recompute) OnPingDocument()?.NewSolution(false);
        }

        /// <summary>Marks this object and everything downstream of it out of date.</summary>
        internal virtual void Expire() => m_expired = true;

        /// <summary>Computes this object's data from its sources; called by the solution.</summary>
        internal virtual void ComputeData() { }

        /// <summary>The stand-in keeps no undo history, so nothing is recorded.</summary>
        public void RecordUndoEvent(string name) { }

        /// <summary>Where an object adds its own items to its context menu; a plain object has none.</summary>
        public virtual void AppendAdditionalMenuItems(ToolStripDropDown menu) { }

        /// <summary>Called when the document lets go of the object.</summary>
        public virtual void RemovedFromDocument(GH_Document document) => m_document = null;

        public virtual bool Write(GH_IWriter writer)
        {
            writer.SetGuid("InstanceGuid", InstanceGuid);
            writer.SetString("NickName", NickName);
            if (m_attributes != null)
            {
                writer.SetDouble("PivotX", m_attributes.Pivot.X);
                writer.SetDouble("PivotY", m_attributes.Pivot.Y);
            }
            return true;
        }

        public virtual bool Read(GH_IReader reader)
        {
            InstanceGuid = reader.GetGuid("InstanceGuid");
            NickName = reader.GetString("NickName");
            if (reader.ItemExists("PivotX"))
                Attributes.Pivot = new PointF((float)reader.GetDouble("PivotX"), (float)reader.GetDouble("PivotY"));
            return true;
        }

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text) =>
            Menu_AppendItem(menu, text, null, true, false);

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click) =>
            Menu_AppendItem(menu, text, click, true, false);

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, bool enabled) =>
            Menu_AppendItem(menu, text, click, enabled, false);

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, bool enabled, bool @checked)
        {
            var item = new ToolStripMenuItem(text) { Enabled = enabled, Checked = @checked };
            if (click != null) item.Click += click;
            menu.Items.Add(item);
            return item;
        }

        public static ToolStripSeparator Menu_AppendSeparator(ToolStrip menu)
        {
            var separator = new ToolStripSeparator();
            menu.Items.Add(separator);
            return separator;
        }
    }

    public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        private readonly List<KeyValuePair<GH_RuntimeMessageLevel, string>> _messages = new List<KeyValuePair<GH_RuntimeMessageLevel, string>>();
        internal TimeSpan m_processorTime;

        public bool Locked { get; set; }

        /// <summary>How long the last solution of this object took.</summary>
        public virtual TimeSpan ProcessorTime => m_processorTime;

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            lock (_messages) _messages.Add(new KeyValuePair<GH_RuntimeMessageLevel, string>(level, text));
        }

        /// <summary>The gravest level among the messages of the last solution.</summary>
        public GH_RuntimeMessageLevel RuntimeMessageLevel
        {
            get { lock (_messages) return _messages.Select(m => m.Key).DefaultIfEmpty(GH_RuntimeMessageLevel.Blank).Max(); }
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
        {
            lock (_messages) return _messages.Where(m => m.Key == level).Select(m => m.Value).ToList();
        }

        internal void ClearRuntimeMessages()
        {
            lock (_messages) _messages.Clear();
        }
    }

    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param, IGH_ParamData where T : class, IGH_Goo
    {
        private readonly GH_Structure _data = new GH_Structure();
        private readonly List<IGH_Param> _sources = new List<IGH_Param>();
        private readonly List<IGH_Param> _recipients = new List<IGH_Param>();
        private readonly List<Guid> _pendingSources = new List<Guid>();
        private IGH_Component _component;

        protected GH_Param(string name, string nickname, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Category = category;
            SubCategory = subCategory;
        }

        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public GH_ParamWireDisplay WireDisplay { get; set; }
        public IList<IGH_Param> Sources => _sources;
        public IList<IGH_Param> Recipients => _recipients;
        public int SourceCount => _sources.Count;
        public IGH_Structure VolatileData => _data;
        public int VolatileDataCount => _data.Items.Count;

        /// <summary>The name of the data type: "Text" for text, else the goo's name without "GH_".</summary>
        public string TypeName => typeof(T) == typeof(GH_String) ? "Text"
            : typeof(T).Name.StartsWith("GH_") ? typeof(T).Name.Substring(3) : typeof(T).Name;

        IGH_Component IGH_ParamData.Component { get => _component; set => _component = value; }
        List<IGH_Goo> IGH_ParamData.Items => _data.Items;
        List<Guid> IGH_ParamData.PendingSources => _pendingSources;

        IGH_Goo IGH_ParamData.Cast(object data) =>
            GH_Convert.TryConvert(data, typeof(T), out var goo) ? (IGH_Goo)goo : null;

        public void AddSource(IGH_Param source)
        {
            if (source == null || _sources.Contains(source)) return;
            _sources.Add(source);
            source.Recipients.Add(this);
            ExpireSolution(false);
        }

        public void RemoveSource(IGH_Param source)
        {
            if (!_sources.Remove(source)) return;
            source.Recipients.Remove(this);
            ExpireSolution(false);
        }

        public override void CreateAttributes() =>
            m_attributes = _component != null
                ? new GH_LinkedParamAttributes(this, _component)
                : (IGH_Attributes)new GH_FloatingParamAttributes(this, true);

        internal override void Expire()
        {
            // An input expires the component that reads it; an output or a free parameter expires its recipients.
            if (_component != null && _component.Params.Input.Contains(this))
            {
                ((GH_DocumentObject)_component).Expire();
                return;
            }
            if (_component == null)
            {
                if (m_expired) return;
                m_expired = true;
            }
            foreach (var recipient in _recipients.ToList())
                ((GH_DocumentObject)recipient).Expire();
        }

        /// <summary>Collects the sources' data, converted to this type, or without sources the parameter's own data.</summary>
        internal override void ComputeData()
        {
            ClearRuntimeMessages();
            _data.Items.Clear();
            if (Locked) return;
            if (_sources.Count == 0)
            {
                _data.Items.AddRange(LocalData());
                return;
            }
            // Grasshopper keeps data in trees with branch paths, so data from several sources
            // stays in separate branches. Here every source's items are appended to one flat list,
            // in the order the sources were wired.
            foreach (var source in _sources)
            {
                foreach (var item in source.VolatileData.AllData(false))
                {
                    var goo = item == null ? null : ((IGH_ParamData)this).Cast(item);
                    if (item != null && goo == null)
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Data conversion failed from " + item.GetType().Name + " to " + typeof(T).Name);
                    _data.Items.Add(goo);
                }
            }
        }

        /// <summary>The data of a parameter with no sources: persistent data, a slider's value, a panel's text.</summary>
        internal virtual IEnumerable<IGH_Goo> LocalData() => Enumerable.Empty<IGH_Goo>();

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetInt32("SourceCount", _sources.Count);
            for (int i = 0; i < _sources.Count; i++)
                writer.SetGuid("Source_" + i, _sources[i].InstanceGuid);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            _pendingSources.Clear();
            int count = reader.ItemExists("SourceCount") ? reader.GetInt32("SourceCount") : 0;
            for (int i = 0; i < count; i++)
                _pendingSources.Add(reader.GetGuid("Source_" + i));
            return true;
        }
    }

    /// <summary>A parameter that keeps data of its own, used when nothing is wired into it.</summary>
    public abstract class GH_PersistentParam<T> : GH_Param<T> where T : class, IGH_Goo
    {
        private readonly List<T> _persistent = new List<T>();

        protected GH_PersistentParam(string name, string nickname, string category, string subCategory)
            : base(name, nickname, category, subCategory) { }

        public void SetPersistentData(params object[] values)
        {
            _persistent.Clear();
            foreach (var value in values)
                if (GH_Convert.TryConvert(value, typeof(T), out var goo)) _persistent.Add((T)goo);
            ExpireSolution(false);
        }

        internal override IEnumerable<IGH_Goo> LocalData() => _persistent;

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetInt32("PersistentCount", _persistent.Count);
            // Grasshopper writes each persistent item through the goo's own Write, keeping its
            // type. This stub writes the item's ToString text. Read then converts that text back
            // through SetPersistentData, so an item whose text does not convert to T is dropped on
            // reading.
            for (int i = 0; i < _persistent.Count; i++)
                writer.SetString("Persistent_" + i, _persistent[i].ToString());
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            if (reader.ItemExists("PersistentCount"))
                SetPersistentData(Enumerable.Range(0, reader.GetInt32("PersistentCount"))
                    .Select(i => (object)reader.GetString("Persistent_" + i)).ToArray());
            return true;
        }
    }

    public class GH_ComponentParamServer : IEnumerable<IGH_Param>
    {
        internal GH_ComponentParamServer() { }

        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();

        public IEnumerator<IGH_Param> GetEnumerator() => Input.Concat(Output).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class GH_Component : GH_ActiveObject, IGH_Component
    {
        /// <summary>
        /// Grasshopper keeps the description argument as the component's Description. This stub
        /// ignores it and has no Description member at all.
        /// </summary>
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Category = category;
            SubCategory = subCategory;
            Params = new GH_ComponentParamServer();
            RegisterInputParams(new GH_InputParamManager(this, Params.Input));
            RegisterOutputParams(new GH_OutputParamManager(this, Params.Output));
        }

        public GH_ComponentParamServer Params { get; }

        /// <summary>A short text shown below the component.</summary>
        public string Message { get; set; }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        public override void CreateAttributes() => m_attributes = new GH_ComponentAttributes(this);

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);
            AppendAdditionalComponentMenuItems(menu);
        }

        /// <summary>Where a component adds its own items to its context menu; a plain component has none.</summary>
        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }

        internal override void Expire()
        {
            if (m_expired) return;
            m_expired = true;
            foreach (var output in Params.Output)
                ((GH_DocumentObject)output).Expire();
        }

        /// <summary>
        /// Collects the inputs, then runs SolveInstance once per item of the longest item input (shorter inputs
        /// repeat their last item), each run adding its results to the outputs. A required input without data
        /// stops the component with a warning.
        /// </summary>
        internal override void ComputeData()
        {
            ClearRuntimeMessages();
            foreach (IGH_ParamData output in Params.Output) output.Items.Clear();
            if (Locked) return;
            var watch = Stopwatch.StartNew();
            foreach (GH_DocumentObject input in Params.Input) input.ComputeData();
            var missing = Params.Input.FirstOrDefault(p => !p.Optional && p.VolatileDataCount == 0);
            if (missing != null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input parameter " + missing.NickName + " failed to collect data");
            }
            else
            {
                int runs = Params.Input.Where(p => p.Access == GH_ParamAccess.item)
                    .Select(p => p.VolatileDataCount).DefaultIfEmpty(1).Max();
                for (int i = 0; i < Math.Max(1, runs); i++)
                {
                    var access = new GH_DataAccess(this, i);
                    try { SolveInstance(access); }
                    catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + ex.Message); }
                    access.Commit();
                }
            }
            m_processorTime = watch.Elapsed;
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            for (int i = 0; i < Params.Input.Count; i++)
                ((GH_DocumentObject)Params.Input[i]).Write(writer.CreateChunk("Input", i));
            for (int i = 0; i < Params.Output.Count; i++)
                ((GH_DocumentObject)Params.Output[i]).Write(writer.CreateChunk("Output", i));
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            for (int i = 0; i < Params.Input.Count; i++)
                if (reader.FindChunk("Input", i) is GH_IReader chunk) ((GH_DocumentObject)Params.Input[i]).Read(chunk);
            for (int i = 0; i < Params.Output.Count; i++)
                if (reader.FindChunk("Output", i) is GH_IReader chunk) ((GH_DocumentObject)Params.Output[i]).Read(chunk);
            return true;
        }

        public abstract class GH_ParamManager
        {
            private readonly GH_Component _owner;
            private readonly List<IGH_Param> _params;

            internal GH_ParamManager(GH_Component owner, List<IGH_Param> parameters)
            {
                _owner = owner;
                _params = parameters;
            }

            public IGH_Param this[int index] => _params[index];

            private protected int Add(IGH_Param parameter, string name, string nickname, GH_ParamAccess access)
            {
                parameter.Name = name;
                parameter.NickName = nickname;
                parameter.Access = access;
                ((IGH_ParamData)parameter).Component = _owner;
                _params.Add(parameter);
                return _params.Count - 1;
            }

            /// <summary>
            /// Grasshopper gives the new parameter the description argument as its Description. In
            /// this stub every Add method of the managers ignores the description.
            /// </summary>
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                Add(new Param_Number(), name, nickname, access);

            public int AddParameter(IGH_Param parameter, string name, string nickname, string description, GH_ParamAccess access) =>
                Add(parameter, name, nickname, access);

            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                Add(new Param_String(), name, nickname, access);
        }

        public class GH_InputParamManager : GH_ParamManager
        {
            internal GH_InputParamManager(GH_Component owner, List<IGH_Param> parameters) : base(owner, parameters) { }

            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default)
            {
                var parameter = new Param_Boolean();
                parameter.SetPersistentData(@default);
                return Add(parameter, name, nickname, access);
            }

            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default)
            {
                var parameter = new Param_String();
                parameter.SetPersistentData(@default);
                return Add(parameter, name, nickname, access);
            }
        }

        public class GH_OutputParamManager : GH_ParamManager
        {
            internal GH_OutputParamManager(GH_Component owner, List<IGH_Param> parameters) : base(owner, parameters) { }

            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                Add(new Param_Boolean(), name, nickname, access);
        }
    }

    /// <summary>One run of SolveInstance: reads the run's items from the inputs and keeps what it sets for the outputs.</summary>
    internal sealed class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_Component _component;
        private readonly int _run;
        private readonly Dictionary<int, List<IGH_Goo>> _results = new Dictionary<int, List<IGH_Goo>>();

        public GH_DataAccess(GH_Component component, int run)
        {
            _component = component;
            _run = run;
        }

        public bool GetData<T>(int index, ref T destination)
        {
            var items = ((IGH_ParamData)_component.Params.Input[index]).Items;
            if (items.Count == 0) return false;
            if (!TryGet(items[Math.Min(_run, items.Count - 1)], out T value)) return false;
            destination = value;
            return true;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            var items = ((IGH_ParamData)_component.Params.Input[index]).Items;
            foreach (var item in items)
            {
                if (item == null) list.Add(default(T));
                else if (TryGet(item, out T value)) list.Add(value);
            }
            return items.Count > 0;
        }

        public bool SetData(int paramIndex, object data)
        {
            _results[paramIndex] = new List<IGH_Goo> { Cast(paramIndex, data) };
            return true;
        }

        public bool SetDataList(int paramIndex, IEnumerable data)
        {
            _results[paramIndex] = (data ?? new object[0]).Cast<object>().Select(d => Cast(paramIndex, d)).ToList();
            return true;
        }

        /// <summary>Adds this run's results to the output parameters.</summary>
        public void Commit()
        {
            foreach (var result in _results)
                ((IGH_ParamData)_component.Params.Output[result.Key]).Items.AddRange(result.Value);
        }

        private bool TryGet<T>(IGH_Goo item, out T value)
        {
            value = default(T);
            if (item == null) return false;
            if (!GH_Convert.TryConvert(item, typeof(T), out var converted))
            {
                _component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Data conversion failed from " + item.GetType().Name + " to " + typeof(T).Name);
                return false;
            }
            value = (T)converted;
            return true;
        }

        private IGH_Goo Cast(int paramIndex, object data)
        {
            if (data == null) return null;
            var goo = ((IGH_ParamData)_component.Params.Output[paramIndex]).Cast(data);
            if (goo == null)
                _component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Output " + _component.Params.Output[paramIndex].NickName + " cannot take " + data.GetType().Name);
            return goo;
        }
    }

    public class GH_Document
    {
        private readonly List<IGH_DocumentObject> _objects = new List<IGH_DocumentObject>();
        private readonly List<GH_ScheduleDelegate> _scheduled = new List<GH_ScheduleDelegate>();
        private readonly object _lock = new object();
        private bool _solving;
        private bool _pending;

        public IList<IGH_DocumentObject> Objects => _objects.AsReadOnly();

        /// <summary>While false, solutions wait; objects stay expired until a solution runs again.</summary>
        public bool Enabled { get; set; } = true;

        /// <summary>The file the document was saved to, or null for one never saved.</summary>
        public string FilePath { get; set; }

        public bool AddObject(IGH_DocumentObject obj, bool update)
        {
            if (!(obj is GH_DocumentObject added) || _objects.Contains(obj)) return false;
            _objects.Add(obj);
            added.m_document = this;
            added.Expire();
            if (update) NewSolution(false);
            return true;
        }

        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            if (!_objects.Remove(obj)) return false;
            // Wires into and out of the object go with it, as does its place in any group.
            foreach (var param in ParamsOf(obj))
            {
                foreach (var source in param.Sources.ToList()) param.RemoveSource(source);
                foreach (var recipient in param.Recipients.ToList()) recipient.RemoveSource(param);
            }
            foreach (var group in _objects.OfType<GH_Group>()) group.ObjectIDs.Remove(obj.InstanceGuid);
            ((GH_DocumentObject)obj).RemovedFromDocument(this);
            if (update) NewSolution(false);
            return true;
        }

        public IGH_DocumentObject FindObject(Guid id, bool topLevelOnly)
        {
            foreach (var obj in _objects)
            {
                if (obj.InstanceGuid == id) return obj;
                if (topLevelOnly) continue;
                foreach (var param in ParamsOf(obj))
                    if (param.InstanceGuid == id) return param;
            }
            return null;
        }

        /// <summary>The topmost object within radius of the point; a group only when no member is there.</summary>
        public IGH_DocumentObject FindObject(PointF pt, float radius) =>
            _objects.AsEnumerable().Reverse().OrderBy(o => o is GH_Group).FirstOrDefault(o =>
            {
                var box = o.Attributes.Bounds;
                box.Inflate(radius, radius);
                return box.Contains(pt);
            });

        /// <summary>Expires every object and solves the document again.</summary>
        public void ExpireSolution()
        {
            foreach (GH_DocumentObject obj in _objects.ToList()) obj.Expire();
            NewSolution(false);
        }

        /// <summary>
        /// Runs the scheduled callbacks, then solves every expired object after its sources. A call made while a
        /// solution runs (from a component, or from another thread) is queued: the running solution goes round once
        /// more when it ends, so solutions never nest.
        /// </summary>
        public void NewSolution(bool expireAllObjects)
        {
            if (expireAllObjects)
                foreach (GH_DocumentObject obj in _objects.ToList()) obj.Expire();
            lock (_lock)
            {
                _pending = true;
                if (_solving) return;
                _solving = true;
            }
            try
            {
                while (true)
                {
                    GH_ScheduleDelegate[] callbacks;
                    lock (_lock)
                    {
                        if (!_pending || !Enabled)
                        {
                            _solving = false;
                            return;
                        }
                        _pending = false;
                        callbacks = _scheduled.ToArray();
                        _scheduled.Clear();
                    }
                    foreach (var callback in callbacks) callback(this);
                    var visited = new HashSet<IGH_DocumentObject>();
                    foreach (var obj in _objects.ToList()) Solve(obj, visited);
                    // The canvas is drawn again to show the new data.
                    Instances.InvalidateCanvas();
                }
            }
            catch
            {
                lock (_lock) _solving = false;
                throw;
            }
        }

        /// <summary>Runs the callback before the next solution, which starts after the delay (in milliseconds).</summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            lock (_lock) _scheduled.Add(callback);
            var editor = Instances.DocumentEditor;
            Task.Delay(Math.Max(0, delay)).ContinueWith(_ =>
            {
                // On the editor's thread when there is an editor window, as every other solution.
                if (editor != null && editor.IsHandleCreated && !editor.IsDisposed)
                    editor.BeginInvoke((Action)(() => NewSolution(false)));
                else
                    NewSolution(false);
            });
        }

        /// <summary>Writes every object, each in a chunk of its own under its component id.</summary>
        public bool Write(GH_IWriter writer)
        {
            writer.SetInt32("ObjectCount", _objects.Count);
            for (int i = 0; i < _objects.Count; i++)
            {
                var chunk = writer.CreateChunk("Object", i);
                chunk.SetGuid("ComponentGuid", _objects[i].ComponentGuid);
                ((GH_DocumentObject)_objects[i]).Write(chunk);
            }
            return true;
        }

        /// <summary>Adds the objects written by Write, made by the component server, then wires them again.</summary>
        public bool Read(GH_IReader reader)
        {
            var proxies = Instances.ComponentServer.ObjectProxies.ToList();
            int count = reader.GetInt32("ObjectCount");
            for (int i = 0; i < count; i++)
            {
                var chunk = reader.FindChunk("Object", i);
                var id = chunk.GetGuid("ComponentGuid");
                var proxy = proxies.FirstOrDefault(p => p.Desc.ComponentGuid == id);
                if (proxy == null) continue;
                var obj = proxy.CreateInstance();
                ((GH_DocumentObject)obj).Read(chunk);
                AddObject(obj, false);
            }
            // Wires are made once every object is back, since a source may come later than its recipient.
            foreach (var param in _objects.SelectMany(ParamsOf).ToList())
            {
                var pending = ((IGH_ParamData)param).PendingSources;
                foreach (var id in pending)
                    if (FindObject(id, false) is IGH_Param source) param.AddSource(source);
                pending.Clear();
            }
            return true;
        }

        private void Solve(IGH_DocumentObject obj, HashSet<IGH_DocumentObject> visited)
        {
            var target = (GH_DocumentObject)obj;
            if (!target.m_expired || !visited.Add(obj)) return;
            var sources = obj is IGH_Component component ? component.Params.Input.SelectMany(p => p.Sources)
                : obj is IGH_Param param ? param.Sources : Enumerable.Empty<IGH_Param>();
            foreach (var source in sources.ToList())
            {
                var owner = (IGH_DocumentObject)((IGH_ParamData)source).Component ?? source;
                if (_objects.Contains(owner)) Solve(owner, visited);
            }
            target.m_expired = false;
            target.ComputeData();
        }

        private static IEnumerable<IGH_Param> ParamsOf(IGH_DocumentObject obj) =>
            obj is IGH_Component component ? component.Params
            : obj is IGH_Param param ? new[] { param } : Enumerable.Empty<IGH_Param>();
    }

    /// <summary>Makes the objects of Grasshopper and of its plug-ins (assemblies with a GH_AssemblyInfo).</summary>
    public class GH_ComponentServer
    {
        internal GH_ComponentServer() { }

        /// <summary>
        /// Grasshopper finds plug-ins by loading .gha files from its library folders. This stub
        /// instead scans the assemblies already loaded into the current AppDomain. It offers this
        /// assembly's own objects, plus those of any assembly holding a concrete GH_AssemblyInfo.
        /// It builds the list anew on each get.
        /// </summary>
        public IEnumerable<IGH_ObjectProxy> ObjectProxies
        {
            get
            {
                var proxies = new List<IGH_ObjectProxy>();
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly.IsDynamic) continue;
                    Type[] types;
                    try { types = assembly.GetTypes(); }
                    catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                    if (assembly != typeof(GH_Document).Assembly
                        && !types.Any(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t) && !t.IsAbstract))
                        continue;
                    foreach (var type in types)
                        if (typeof(GH_DocumentObject).IsAssignableFrom(type) && !type.IsAbstract
                            && !type.ContainsGenericParameters && type.GetConstructor(Type.EmptyTypes) != null)
                            proxies.Add(new GH_ObjectProxy(type));
                }
                return proxies;
            }
        }

        private sealed class GH_ObjectProxy : IGH_ObjectProxy
        {
            private readonly Type _type;

            public GH_ObjectProxy(Type type)
            {
                _type = type;
                Desc = (IGH_InstanceDescription)Activator.CreateInstance(type);
                Obsolete = type.IsDefined(typeof(ObsoleteAttribute), false);
            }

            public IGH_InstanceDescription Desc { get; }
            public bool Obsolete { get; }
            public IGH_DocumentObject CreateInstance() => (IGH_DocumentObject)Activator.CreateInstance(_type);
        }
    }

    public class GH_CursorServer
    {
        internal GH_CursorServer() { }

        /// <summary>Every named cursor (the wire-drawing ones) shows as a cross.</summary>
        public void AttachCursor(Control control, string name) => control.Cursor = Cursors.Cross;

        public void ResetCursor(Control control) => control.Cursor = Cursors.Default;
    }
}
