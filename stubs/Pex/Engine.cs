// Stand-in for the exploration engine's run of one exploration (Microsoft.Pex.Engine,
// .PostAnalysis, .Drivers). PexExplorationEngine calls the package hooks in the engine's order:
// Load, Initialize, BeforeExploration; for each path BeforeRun, the run's interpreter events,
// AfterRun; AfterExploration. The paths themselves are described by the caller (examples/PexHost).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ExtendedReflection.ComponentModel;
using Microsoft.ExtendedReflection.Interpretation;
using Microsoft.ExtendedReflection.Interpretation.Interpreter.Monitoring;
using Microsoft.ExtendedReflection.Metadata;
using Microsoft.ExtendedReflection.Metadata.Names;
using Microsoft.ExtendedReflection.Reasoning.ExecutionNodes;
using Microsoft.Pex.Engine.ComponentModel;
using Microsoft.Pex.Engine.Drivers;
using Microsoft.Pex.Engine.ExecutionNodes;
using Microsoft.Pex.Engine.Logging;
using Microsoft.Pex.Engine.Packages;
using Microsoft.Pex.Engine.PostAnalysis;
using Microsoft.Pex.Engine.SearchFrontiers;

namespace Microsoft.Pex.Engine.PostAnalysis
{
    public enum PexArgumentTracking { DontTrack, TrackByValue, TrackByStorage }

    public sealed class PexTrackingThread
    {
        public PexTrackingThread(int id) { Id = id; }
        public int Id { get; }
    }

    public sealed class PexTrackingFrame
    {
        public PexTrackingFrame(int frameId) { FrameId = frameId; }
        public int FrameId { get; }
    }

    /// <summary>Told of each frame that a tracking run replays.</summary>
    public abstract class PexTrackingControllerBase
    {
        public virtual int GetNextFrameId(int threadId, Method method) { return 0; }
        public virtual PexArgumentTracking GetArgumentTreatment(PexTrackingThread thread, int frameId, Method method) { return PexArgumentTracking.DontTrack; }
        public virtual void DerivedArguments(int frameId, Method method, Term[] arguments) { }
        public virtual void FrameDisposed(int frameId, PexTrackingFrame frame) { }
        public virtual void FrameHasExceptions(int frameId, Method method) { }
        public virtual void FrameHasExplicitFailures(int frameId, Method method, IEnumerable<object> exceptionObjects) { }
    }
}

namespace Microsoft.Pex.Engine.Drivers
{
    public interface IPexTrackingDriver
    {
        void Run();
    }
}

namespace Microsoft.Pex.Engine
{
    /// <summary>A binary operation the interpreter met while the path's node at NodeIndex was current.</summary>
    public sealed class PexBinaryOperation
    {
        public int NodeIndex;
        public Method Method;
        public int ProgramCounter;
        public BinaryOperator Operator;
        public Term Left, Right;
    }

    /// <summary>One run: its execution nodes in order, input model, interpreter events and frames.</summary>
    public sealed class PexPath
    {
        public readonly List<ExecutionNode> Nodes = new List<ExecutionNode>();
        public readonly List<PexBinaryOperation> BinaryOperations = new List<PexBinaryOperation>();
        /// <summary>The methods entered, the top-level one first; the others are called from it.</summary>
        public readonly List<Method> Frames = new List<Method>();
        /// <summary>Methods whose frame ended with an exception.</summary>
        public readonly List<Method> ExceptionFrames = new List<Method>();
        public Model Model;
        public IExecutionNode ParentOfTarget;
    }

    /// <summary>Replays a path's frames to a tracking controller.</summary>
    sealed class TrackingEngine : IEngine, IPexTrackingDriver, IPexTrackingEngineFactory
    {
        private readonly PexPath path;
        private readonly PexTrackingControllerBase controller;

        public TrackingEngine(PexPath path, PexTrackingControllerBase controller) { this.path = path; this.controller = controller; }

        public IEngine CreateTrackingEngine(PexTrackingControllerBase controller) { return new TrackingEngine(path, controller); }

        public T GetService<T>() { return (T)(object)this; }

        public void Run()
        {
            var thread = new PexTrackingThread(0);
            var open = new Stack<PexTrackingFrame>();
            foreach (Method method in path.Frames)
            {
                if (open.Count > 1)
                {
                    var done = open.Pop();
                    controller.FrameDisposed(done.FrameId, done);
                }
                int frameId = controller.GetNextFrameId(thread.Id, method);
                // The controller's argument treatment is ignored and every frame gets an empty
                // argument array, so no argument terms are ever derived. In Pex, arguments are
                // derived for the frames the controller asks to track.
                controller.GetArgumentTreatment(thread, frameId, method);
                controller.DerivedArguments(frameId, method, new Term[0]);
                if (path.ExceptionFrames.Contains(method))
                    controller.FrameHasExceptions(frameId, method);
                open.Push(new PexTrackingFrame(frameId));
            }
            while (open.Count > 0)
            {
                var done = open.Pop();
                controller.FrameDisposed(done.FrameId, done);
            }
        }

        public void Dispose() { }
    }

    sealed class PathComponent : IPexPathComponent, IPexCurrentExecutionNodeProvider, IPexInputModelProvider
    {
        private readonly Container container;
        private readonly PexPath path;
        public int CurrentIndex;

        public PathComponent(Container container, IPexLog log, PexPath path)
        {
            this.container = container;
            this.path = path;
            Log = log;
            InputModel = new PexInputModel { ParentOfTarget = path.ParentOfTarget, Model = path.Model };
            PathServices = new PexPathServices { CurrentExecutionNodeProvider = this, InputModelProvider = this, TrackingEngineFactory = new TrackingEngine(path, null) };
        }

        public IPexLog Log { get; }
        public PexPathServices PathServices { get; }
        public PexInputModel InputModel { get; }
        public IExecutionNode Current { get { return path.Nodes[CurrentIndex]; } }
        public IEnumerable<IExecutionNode> ReversedNodes { get { return path.Nodes.Take(CurrentIndex + 1).Reverse(); } }
        public T GetService<T>() { return (T)container.GetService(typeof(T)); }
        public void Dispose() { }
    }

    public sealed class PexExplorationEngine : IPexExplorationEngine, IPexExplorationComponent, IPexDecoratedComponentElement,
        IInstructionInterpreterEventSource, IVisualExecutionGraph
    {
        private readonly Container container;
        private readonly List<IPexPackage> packages = new List<IPexPackage>();
        private readonly List<IPexExecutionPackage> executionPackages = new List<IPexExecutionPackage>();
        private readonly List<IPexExplorationPackage> explorationPackages = new List<IPexExplorationPackage>();
        private readonly List<IPexPathPackage> pathPackages = new List<IPexPathPackage>();
        private readonly List<object> explorationData = new List<object>();
        private readonly List<IExecutionNode> nodes = new List<IExecutionNode>();
        private readonly PexSearchFrontierManager frontierManager = new PexSearchFrontierManager();

        public PexExplorationEngine(IPexLog log)
        {
            Log = log;
            TermManager = new TermManager();
            container = new Container(null, log);
            container.AddComponent(this);
            container.AddComponent(frontierManager);
            container.AddComponent(new PexBuiltinSearchFrontiers());
            container.AddComponent(TermManager);
            container.AddComponent(new PexExplorationServices { TermManager = TermManager, InstructionInterpreterEventSource = this });
        }

        public IPexLog Log { get; }
        public TermManager TermManager { get; }
        /// <summary>The exploration's search frontier, made when the exploration starts.</summary>
        public IPexSearchFrontier Frontier { get; private set; }
        public IEnumerable<IExecutionNode> Nodes { get { return nodes; } }
        public event EventHandler<InstructionInterpreterBinaryOperationEventArgs> BinaryOperationHandler;

        public T GetService<T>() { return (T)container.GetService(typeof(T)); }
        public void AddExplorationPackage(Name location, IPexExplorationPackage package) { explorationPackages.Add(package); }
        public void AddPathPackage(Name location, IPexPathPackage package) { pathPackages.Add(package); }

        /// <summary>Adds the packages that the attributes of a component element stand for.</summary>
        public void AddAttributes(Name location, IEnumerable<object> attributes)
        {
            foreach (object attribute in attributes)
            {
                var decorator = attribute as IPexComponentElementDecorator;
                if (decorator != null)
                {
                    decorator.Decorate(location, this);
                    continue;
                }
                if (attribute is IPexPackage) packages.Add((IPexPackage)attribute);
                if (attribute is IPexExecutionPackage) executionPackages.Add((IPexExecutionPackage)attribute);
                if (attribute is IPexExplorationPackage) explorationPackages.Add((IPexExplorationPackage)attribute);
                if (attribute is IPexPathPackage) pathPackages.Add((IPexPathPackage)attribute);
            }
        }

        public void Start()
        {
            foreach (var package in packages) package.Load(container);
            foreach (var package in explorationPackages) package.Load(container);
            container.InitializeComponents();
            foreach (var package in packages) package.Initialize(this);
            foreach (var package in explorationPackages) package.Initialize(this);
            foreach (var package in explorationPackages) explorationData.Add(package.BeforeExploration(this));
            Frontier = frontierManager.CreateFrontier();
        }

        public void RunPath(PexPath path)
        {
            var pathContainer = new Container(container, Log);
            var component = new PathComponent(pathContainer, Log, path);
            pathContainer.AddComponent(component.PathServices);
            foreach (var package in pathPackages) package.Load(pathContainer);
            pathContainer.InitializeComponents();
            var runData = pathPackages.Select(p => p.BeforeRun(component)).ToList();
            var executionData = executionPackages.Select(p => p.BeforeExecution(component)).ToList();
            foreach (var operation in path.BinaryOperations)
            {
                component.CurrentIndex = operation.NodeIndex;
                var frame = new InterpreterFrame(operation.Method, operation.ProgramCounter);
                var interpreter = new Interpreter(frame, path.Nodes[operation.NodeIndex].CallStackTrace);
                BinaryOperationHandler?.Invoke(this, new InstructionInterpreterBinaryOperationEventArgs(interpreter, operation.Operator, operation.Left, operation.Right));
            }
            component.CurrentIndex = path.Nodes.Count - 1;
            foreach (var node in path.Nodes)
                if (!nodes.Contains(node))
                    nodes.Add(node);
            for (int i = 0; i < executionPackages.Count; i++) executionPackages[i].AfterExecution(component, executionData[i]);
            for (int i = 0; i < pathPackages.Count; i++) pathPackages[i].AfterRun(component, runData[i]);
            pathContainer.DisposeComponents();
        }

        public void Finish()
        {
            for (int i = 0; i < explorationPackages.Count; i++) explorationPackages[i].AfterExploration(this, explorationData[i]);
            container.DisposeComponents();
        }

        public void Dispose() { }
    }
}
