// Stand-in for the exploration engine's component model, logs and packages
// (Microsoft.ExtendedReflection.ComponentModel / .Logging, Microsoft.Pex.Engine.ComponentModel /
// .Packages / .Logging, Microsoft.Pex.Framework.Packages / .ComponentModel / .Strategies):
// containers that hand out the components and services they hold, and the package and attribute
// base classes whose hooks PexExplorationEngine calls in the engine's order.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.ExtendedReflection.ComponentModel;
using Microsoft.ExtendedReflection.Metadata.Names;
using Microsoft.Pex.Engine.ComponentModel;
using Microsoft.Pex.Engine.ExecutionNodes;
using Microsoft.Pex.Engine.Logging;
using Microsoft.Pex.Engine.Packages;
using Microsoft.Pex.Engine.SearchFrontiers;

[AttributeUsage(AttributeTargets.All)]
public sealed class __DoNotInstrumentAttribute : Attribute { }

namespace Microsoft.ExtendedReflection.Logging
{
    public class RemoteEventArgs : EventArgs { }

    public delegate void RemoteEventHandler<T>(T e) where T : RemoteEventArgs;

    /// <summary>Writes a tree of statistics as indented text.</summary>
    public sealed class DumpTreeWriter
    {
        private readonly TextWriter output;
        private int depth;

        public DumpTreeWriter(TextWriter output) { this.output = output; }

        public object StartNode(string name) { output.WriteLine(new string(' ', 2 * depth++) + name); return name; }
        public void EndNode(object node) { depth--; }
        public TextWriter CreateTextWriter() { return new StringWriter(); }
        public void CloseTextWriter(TextWriter writer)
        {
            foreach (string line in writer.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                output.WriteLine(new string(' ', 2 * depth) + line);
        }
    }
}

namespace Microsoft.Pex.Engine.Logging
{
    public interface IPexLog
    {
        void LogMessage(string category, string format, params object[] args);
        void LogError(string wikiTopic, string category, string message);
    }

    /// <summary>A log that prints each message as "[category] text".</summary>
    public sealed class PexConsoleLog : IPexLog
    {
        private readonly TextWriter output;
        public PexConsoleLog(TextWriter output) { this.output = output; }

        public void LogMessage(string category, string format, params object[] args)
        {
            output.WriteLine("[" + category + "] " + (args == null || args.Length == 0 ? format : string.Format(format, args)));
        }

        public void LogError(string wikiTopic, string category, string message)
        {
            output.WriteLine("[" + category + "] error: " + message + " (" + wikiTopic + ")");
        }
    }
}

namespace Microsoft.ExtendedReflection.ComponentModel
{
    public interface IService { }

    public interface IEngine : IDisposable
    {
        T GetService<T>();
    }

    public interface IContainer
    {
        void AddComponent(object component);
        void AddComponent(string name, object component);
    }

    /// <summary>
    /// Holds components and services and hands out the first one of a wanted type, asking its
    /// parent when it has none.
    /// </summary>
    public sealed class Container : IContainer, IServiceProvider
    {
        private readonly Container parent;
        private readonly IPexLog log;
        private readonly List<object> members = new List<object>();
        private readonly List<PexComponentBase> initialized = new List<PexComponentBase>();

        public Container(Container parent, IPexLog log) { this.parent = parent; this.log = log; }

        public void AddComponent(object component) { members.Add(component); }
        public void AddComponent(string name, object component) { members.Add(component); }

        /// <summary>Sites and initializes the components added since the last call.</summary>
        public void InitializeComponents()
        {
            foreach (object member in members.ToArray())
            {
                var component = member as PexComponentBase;
                if (component != null && !initialized.Contains(component))
                {
                    initialized.Add(component);
                    component.Attach(this, log);
                }
            }
        }

        public void DisposeComponents()
        {
            foreach (PexComponentBase component in initialized)
                component.Dispose();
            initialized.Clear();
        }

        public object GetService(Type serviceType)
        {
            foreach (object member in members)
                if (serviceType.IsInstanceOfType(member))
                    return member;
            return parent == null ? null : parent.GetService(serviceType);
        }
    }
}

namespace Microsoft.Pex.Engine.ComponentModel
{
    using Microsoft.ExtendedReflection.Interpretation;
    using Microsoft.ExtendedReflection.Interpretation.Interpreter.Monitoring;

    public interface IPexComponent : IEngine
    {
        IPexLog Log { get; }
    }

    public interface IPexExplorationComponent : IPexComponent { }

    public interface IPexExplorationEngine : IPexComponent { }

    public interface IPexPathComponent : IPexComponent
    {
        PexPathServices PathServices { get; }
    }

    public interface IPexDecoratedComponentElement
    {
        void AddExplorationPackage(Name location, IPexExplorationPackage package);
        void AddPathPackage(Name location, IPexPathPackage package);
    }

    public interface IPexComponentElementDecorator
    {
        void Decorate(Name location, IPexDecoratedComponentElement host);
    }

    public sealed class PexExplorationServices
    {
        public TermManager TermManager { get; set; }
        public IInstructionInterpreterEventSource InstructionInterpreterEventSource { get; set; }
    }

    public sealed class PexPathServices
    {
        public IPexCurrentExecutionNodeProvider CurrentExecutionNodeProvider { get; set; }
        public IPexInputModelProvider InputModelProvider { get; set; }
        public IPexTrackingEngineFactory TrackingEngineFactory { get; set; }
    }

    public interface IPexTrackingEngineFactory
    {
        IEngine CreateTrackingEngine(Microsoft.Pex.Engine.PostAnalysis.PexTrackingControllerBase controller);
    }

    /// <summary>A component that its container sites and initializes.</summary>
    public abstract class PexComponentBase : IPexComponent
    {
        private IPexLog log;

        public IServiceProvider Site { get; private set; }
        public IPexLog Log { get { return log; } }
        public PexExplorationServices ExplorationServices { get { return GetService<PexExplorationServices>(); } }
        public PexPathServices PathServices { get { return GetService<PexPathServices>(); } }

        public T GetService<T>() { return (T)Site.GetService(typeof(T)); }

        internal void Attach(IServiceProvider site, IPexLog log)
        {
            Site = site;
            this.log = log;
            Initialize();
        }

        protected virtual void Initialize() { }
        public virtual void Dispose() { }
    }

    public abstract class PexExplorationComponentBase : PexComponentBase, IPexExplorationComponent { }

    public abstract class PexPathComponentBase : PexComponentBase, IPexPathComponent { }
}

namespace Microsoft.Pex.Engine.Packages
{
    public interface IPexPackage
    {
        void Load(IContainer container);
        void Initialize(IEngine engine);
    }

    public interface IPexExplorationPackage
    {
        string Name { get; }
        void Load(IContainer explorationContainer);
        void Initialize(IPexExplorationEngine host);
        object BeforeExploration(IPexExplorationComponent host);
        void AfterExploration(IPexExplorationComponent host, object data);
    }

    public interface IPexPathPackage
    {
        string Name { get; }
        void Load(IContainer pathContainer);
        object BeforeRun(IPexPathComponent host);
        void AfterRun(IPexPathComponent host, object data);
    }

    public interface IPexExecutionPackage
    {
        object BeforeExecution(IPexComponent host);
        void AfterExecution(IPexComponent host, object data);
    }
}

namespace Microsoft.Pex.Framework.Packages
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class PexPackageAssemblyAttribute : Attribute
    {
        public PexPackageAssemblyAttribute(Type packageType) { }
    }

    /// <summary>An engine-level package: loaded into the engine's container, then initialized.</summary>
    public abstract class PexPackageAttributeBase : Attribute, IPexPackage
    {
        protected virtual void Load(IContainer container) { }
        protected virtual void Initialize(IEngine engine) { }
        void IPexPackage.Load(IContainer container) { Load(container); }
        void IPexPackage.Initialize(IEngine engine) { Initialize(engine); }
    }

    public abstract class PexExplorationPackageAttributeBase : Attribute, IPexExplorationPackage
    {
        public virtual string Name { get { return GetType().Name; } }
        protected virtual void Load(IContainer explorationContainer) { }
        protected virtual void Initialize(IPexExplorationEngine host) { }
        protected virtual object BeforeExploration(IPexExplorationComponent host) { return null; }
        protected virtual void AfterExploration(IPexExplorationComponent host, object data) { }

        void IPexExplorationPackage.Load(IContainer explorationContainer) { Load(explorationContainer); }
        void IPexExplorationPackage.Initialize(IPexExplorationEngine host) { Initialize(host); }
        object IPexExplorationPackage.BeforeExploration(IPexExplorationComponent host) { return BeforeExploration(host); }
        void IPexExplorationPackage.AfterExploration(IPexExplorationComponent host, object data) { AfterExploration(host, data); }
    }

    public abstract class PexPathPackageAttributeBase : Attribute, IPexPathPackage
    {
        public virtual string Name { get { return GetType().Name; } }
        protected virtual void Load(IContainer pathContainer) { }
        protected abstract object BeforeRun(IPexPathComponent host);
        protected abstract void AfterRun(IPexPathComponent host, object data);

        void IPexPathPackage.Load(IContainer pathContainer) { Load(pathContainer); }
        object IPexPathPackage.BeforeRun(IPexPathComponent host) { return BeforeRun(host); }
        void IPexPathPackage.AfterRun(IPexPathComponent host, object data) { AfterRun(host, data); }
    }
}

namespace Microsoft.Pex.Framework.ComponentModel
{
    /// <summary>An attribute that adds packages to the component element it decorates.</summary>
    public abstract class PexComponentElementDecoratorAttributeBase : Attribute, IPexComponentElementDecorator
    {
        protected abstract void Decorate(Name location, IPexDecoratedComponentElement host);
        void IPexComponentElementDecorator.Decorate(Name location, IPexDecoratedComponentElement host) { Decorate(location, host); }
    }
}

namespace Microsoft.Pex.Framework.Strategies
{
    /// <summary>
    /// An exploration package that installs the frontier CreateFrontier makes, as the main
    /// frontier or as one in the round robin, once the packages are initialized.
    /// </summary>
    public abstract class PexSearchFrontierAttributeBase : Attribute, IPexExplorationPackage
    {
        private readonly bool roundRobin;

        protected PexSearchFrontierAttributeBase(bool roundRobin) { this.roundRobin = roundRobin; }

        protected abstract IPexSearchFrontier CreateFrontier(IPexExplorationEngine host, IPexBuiltinSearchFrontiers builtinSearchFrontiers);

        public string Name { get { return GetType().Name; } }
        public void Load(IContainer explorationContainer) { }
        public void Initialize(IPexExplorationEngine host) { }

        public object BeforeExploration(IPexExplorationComponent host)
        {
            var engine = host.GetService<IPexExplorationEngine>();
            var builtins = host.GetService<IPexBuiltinSearchFrontiers>();
            var factory = new Microsoft.ExtendedReflection.Utilities.Factory<IPexSearchFrontier>(() => CreateFrontier(engine, builtins));
            var manager = host.GetService<IPexSearchFrontierManager>();
            if (roundRobin)
                manager.AddRoundRobinSearchFrontier(factory);
            else
                manager.SetMainSearchFrontier(factory);
            return null;
        }

        public void AfterExploration(IPexExplorationComponent host, object data) { }
    }
}
