using System;
using Reflector;
using Reflector.CodeModel;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Msagl.GraphViewerGdi;
using QuickGraph;
using Reflector.Graph;
using System.Windows.Forms;
using Microsoft.Msagl.Drawing;
using Reflector.Graph.Graphs;
using MethodSeqGenerator;



/// <summary>
/// Reflector add-in entry point; most state is static so visitors and the code search can reach it,
/// and each run of a button resets only part of it.
/// </summary>
class SeqGenerator  : IPackage
{
    private Reflector.ICommandBarManager commandbarManager = null;
    private Reflector.ICommandBarButton menuBarButton = null;
    private Reflector.ICommandBarButton menuBarPreprocessButton = null;
    private Reflector.ICommandBarSeparator menuBarSeparator = null;
    private EventHandler evtSearch = null;
    private EventHandler evtSearchPreprocess = null;
    private IAssemblyManager assemblyManager = null;

   
    private IWindowManager windowManager;
	private IServiceProvider serviceProvider;
	private ITranslatorManager translatorManager;

    /// <summary>
    /// Cleared at the start of every AnalyzeMethodDeclaration call, so it holds nodes for one
    /// method at a time.
    /// </summary>
    public static Hashtable methodNodes = new Hashtable();
    public static StreamWriter swSequenceOutput = null;
    public static StreamWriter swLogging = null;

    public static HashSet<string> primitiveDataTypes = null;
    public GViewer graphViewer;
    public Graph graphDrawing = null;
    public static HashSet<string> newSearchStrings = null;
    /// <summary>
    /// Caps the search-expand loop in StartProcess; with 5, strings found in the fifth pass are
    /// reported as unknown rather than searched.
    /// </summary>
    public static int NUM_ITERATIONS = 5; // Number of times we need to the cycle of loading.

    // Specify the path to input DLLs
    // Currently, all dlls at the given location are taken as the input
    public static string DLL_LOCATION_DIR = @"C:\Work\MicrosoftPex\NETReflectorAddins\Source\MethodSeqGenerator\DLLInputs";

    public static string FACTORY_OUTPUT_DIR = @"C:\Work\MicrosoftPex\NETReflectorAddins\Source\MethodSeqGenerator\Factories";
    
    // This is the file that defines the target methods.
    public static string INP_CLASS_FILENAME = "InpClasses.txt";

    // output of the preprocessing step is stored here    
    public static string PRE_PROCESSOR_FILENAME = "PreprocessorOut.txt";

    /// <summary>
    /// Provides the list of DLLs that needs to be ignored while USER is browsing Types
    /// </summary>
    public static string IGNORE_DLLS = "IgnoreDLLs.txt";
    public static HashSet<string> ignoreDLLSet = null;
    public static List<string> searchStringList = null;
    public static List<string> alreadySearchedStringList = null;
    public static string currentDLL = "";
    public static string currentMethodName = "";
    public static string currentTypeDeclarationName = "";
    public static Hashtable centralSequenceStore = null;
    // stores the search strings and the corresponding nodes in the graph.
    public static Hashtable searchStringToNodes = null;

    // stores the list of namespaces for which sequences are to be generated.
    public static HashSet<string> targetNamespaces = null; 


    /// <summary>
    /// The menu item is attached automatically to Reflectors menubar once the addin is loaded
    /// It requires the knowledge of DLLInput folder -- Folder containing the collection of DLLs for which we can generate the data, the file name gets picked up automatically in the program
    /// It requires the knowledge of FactoryOutput folder -- Folder where the factories need to be written for Reflector to consume and display on its UI.
    /// </summary>    
    /// <param name="serviceProvider"></param>
	public void Load(IServiceProvider serviceProvider)
    {        
        this.serviceProvider = serviceProvider;
		this.windowManager = (IWindowManager)serviceProvider.GetService(typeof(IWindowManager));
		this.commandbarManager = (ICommandBarManager)serviceProvider.GetService(typeof(ICommandBarManager));	
		this.translatorManager = (ITranslatorManager)serviceProvider.GetService(typeof(ITranslatorManager));
		this.assemblyManager = (IAssemblyManager)serviceProvider.GetService(typeof(IAssemblyManager));


        // Environment variable overrides the compiled-in default; if unset the method returns
        // early, so no menu items, log writers or ignore list are created and Unload then has
        // nothing to remove.
        DLL_LOCATION_DIR = Environment.GetEnvironmentVariable("MSeqGen_DLLInput");
        if (DLL_LOCATION_DIR == null)
        {
            windowManager.ShowMessage("Environment variable MSeqGen_DLLInput is not set. Please set this variable to folder where input dlls are located");
            return;
        }

        FACTORY_OUTPUT_DIR = Environment.GetEnvironmentVariable("MSeqGen_FactoryOutput");
        if (FACTORY_OUTPUT_DIR == null)
        {
            windowManager.ShowMessage("Environment variable FACTORY_OUTPUT_DIR is not set. Please set this variable to folder where factory methods can be written");
            return;
        }

        // Throws if IgnoreDLLs.txt is missing from the working directory, before any menu item
        // or log file exists.
        loadIgnoreDLLs();

        // Handlers are built after both folders are known so the buttons never appear without
        // them.
        evtSearch = new EventHandler(SequenceGenButton_Click);
        evtSearchPreprocess = new EventHandler(PreprocessDLLButton_Click);

        // Add the addin to the menu
        menuBarSeparator = commandbarManager.CommandBars["Tools"].Items.AddSeparator();
        menuBarButton = commandbarManager.CommandBars["Tools"].Items.AddButton("Generate Sequence", null, evtSearch);
        menuBarPreprocessButton = commandbarManager.CommandBars["Tools"].Items.AddButton("Preprocess DLLs", null, evtSearchPreprocess);


        // Logging Files
        swSequenceOutput = new StreamWriter(new FileStream("Sequences.txt", FileMode.Create, FileAccess.Write));
        swLogging = new StreamWriter(new FileStream("Logging.txt", FileMode.Create, FileAccess.Write));

        graphViewer = new GViewer();
        graphDrawing = new Graph("graph for visualization");
        
        // Must run before any search, since SeqGenUtil.IsPrimitiveType is used during
        // preprocessing and searching.
        LoadPrimitiveTypes();

        // Seeded with "System"; LoadSearchStrings adds the first namespace segment of each input
        // line, and these decide which discovered strings are searched again.
        targetNamespaces = new HashSet<string>();
        targetNamespaces.Add("System");
    }

	public void Unload()
	{
		// When Load returned early nothing was added or opened.
		if (this.menuBarButton == null)
			return;
		this.commandbarManager.CommandBars["Tools"].Items.Remove(this.menuBarButton);
        this.commandbarManager.CommandBars["Tools"].Items.Remove(this.menuBarPreprocessButton);
        this.commandbarManager.CommandBars["Tools"].Items.Remove(this.menuBarSeparator);

        swSequenceOutput.Close();
        swLogging.Close();
    }


    /// <summary>
    /// Generates a list of Class and Interface definitions obtained from the given DLL Path.
    /// This list can be useful for quick retrieval of the classes that are part of third-party dlls
    /// or core .NET framework
    /// </summary>
    private void PreprocessDLLButton_Click(object sender, EventArgs e)
    {
        // The constructor resets the static result sets, so each click produces a fresh report.
        DLLPreprocessor preProcessor = new DLLPreprocessor(serviceProvider, translatorManager);
        preProcessor.AnalyzeDll();

        // Sections are written in a fixed order with marker lines so the file can be split back by
        // header.
        StreamWriter sw = new StreamWriter(new FileStream(PRE_PROCESSOR_FILENAME, FileMode.Create, FileAccess.Write));
        sw.WriteLine("################External Classes################");                
        foreach (string externalClass in DLLPreprocessor.externalClassList)
        {
            sw.WriteLine(externalClass);
        }

        sw.WriteLine("################Internal Classes################");
        foreach (string internalClass in DLLPreprocessor.declaredClassList)
        {
            sw.WriteLine(internalClass);
        }


        sw.WriteLine("################Internal Interfaces################");
        foreach (string internalInterface in DLLPreprocessor.declaredInterfaceList)
        {
            sw.WriteLine(internalInterface);
        }
        
        sw.Close();
    }




    /// <summary>
    /// Generate sequences based on the search strings (target methods). Once these search strings
    /// are assigned, StartProcess can be called.
    /// </summary>
    private void SequenceGenButton_Click(object sender, EventArgs e)
    {
        
        DateTime workStart = DateTime.Now;

        swLogging.WriteLine("Starting time: (" + workStart.Date + ") " + workStart.Hour + " : " + workStart.Minute + " : " + workStart.Second + " : " + workStart.Millisecond);

        // Per-run state is recreated here; StartProcess and the visitors assume these are
        // non-null.
        newSearchStrings = new HashSet<string>();
        
        centralSequenceStore = new Hashtable();
        searchStringToNodes = new Hashtable();

        alreadySearchedStringList = new List<string>();

        LoadSearchStrings();

        StartProcess();
        DateTime workEnd = DateTime.Now;

        // Calculate work duration
        TimeSpan workTime = workEnd - workStart;

        swLogging.WriteLine("Ending time: (" + workEnd.Date + ") " + workEnd.Hour + " : " + workEnd.Minute + " : " + workEnd.Second + " : " + workEnd.Millisecond);
        swLogging.WriteLine("Total time taken: " + workTime.Hours + " : " + workTime.Minutes + " : " + workTime.Seconds + " : " + workTime.Milliseconds);
        swLogging.Flush();
    }


    /// <summary>
    /// Starting Point for sequence scan tool. 
    /// Using MCodeSearch we get the seed inputs for all classes/constructors
    /// </summary>
    public void StartProcess()
    {
        
        // this list marks search strings that have already been searched
        // and not to search for them again.
        MCodeSearch mcs = new MCodeSearch();

        // loop till the searchStrings are not found or number of Iterations has been reached	
        int iteration = 0;

        // Seed strings are recorded first so later passes do not queue them again.
        foreach (string searchString in searchStringList)
        {
            alreadySearchedStringList.Add(searchString);
        }

        CodeGenerator factoryGenerator = new CodeGenerator("facebook.Factories");

        // Stops when a pass finds nothing new or after NUM_ITERATIONS passes, whichever comes
        // first.
        while (searchStringList.Count != 0 && iteration < NUM_ITERATIONS)
        {
            // loads the searchStrings with the initial set of string values which match
            // given input classes/constructors
            // The MCodeSearch class is sumply passed around the DLLS, the actual work of loading the 
            // graphs is done in SeqGenStatementGraphVertexPopulatorVisitor
            // MCodeSearch will stop working on the given DLL after searchStrings for this dll are empty;
            mcs.SearchInTheCode(searchStringList, serviceProvider, this);
            // Cleared after searching so only strings found in this pass feed the next one.
            searchStringList.Clear();

            // Incorporates the strings found so far in the list of searchStrings
            // Removes dllenames and other string that might consume unnecessary time
            foreach (string newSearchString in newSearchStrings)
            {
                // Keeps only names whose first segment is a target namespace; e.g.
                // "System.IO.Stream" keeps "System", while a name with no period or starting with
                // "." is dropped.
                int firstPeriod = newSearchString.IndexOf(".");
                if (firstPeriod != -1)
                    if (firstPeriod != 0)
                    {
                        string nsName = newSearchString.Substring(0, firstPeriod);
                        if (targetNamespaces.Contains(nsName))
                        {
                            searchStringList.Add(newSearchString);      
                            alreadySearchedStringList.Add(newSearchString);
                        }
                    }
            }

            newSearchStrings.Clear();

            // Counts the total number of iterations
            iteration += 1;

            swLogging.WriteLine("Iteration Number: " + iteration);
            foreach (string searchString in searchStringList)
            {
                swLogging.WriteLine(searchString);
            }

            // Code is generated per pass and the store cleared, so each pass writes only the
            // sequences it found.
            factoryGenerator.GenerateCode(centralSequenceStore);
            centralSequenceStore.Clear();
        }

		// Whatever remains after the loop ended on the iteration cap is listed as unresolved.
		if (searchStringList.Count > 0)
		{
			swSequenceOutput.WriteLine("Unknown Types::::");
			foreach (string searchString in searchStringList)
			{
				swSequenceOutput.WriteLine(searchString);
			}
		}
        swSequenceOutput.Flush();
        swLogging.Flush();
    }




	public void AnalyzeMethodDeclaration(IMethodDeclaration imdObj, List<string> searchStringList)
	{
		// Both tables are shared static state filled by the vertex visitor, so they must be
		// emptied before each method is analyzed.
		methodNodes.Clear();

		searchStringToNodes.Clear();
		try
		{
			ITranslator t = this.translatorManager.CreateDisassembler(null, null);

			IMethodDeclaration imd = t.TranslateMethodDeclaration(imdObj);

			StatementGraph graph = new StatementGraph(imd);

            // Vertices are populated before edges, and the vertex visitor fills
            // searchStringToNodes, which the loop below reads.
            SeqGenStatementGraphVertexPopulatorVisitor sgvpv = new SeqGenStatementGraphVertexPopulatorVisitor(graph, searchStringList);
            sgvpv.VisitMethodDeclaration(imd);
			StatementGraphEdgePopulatorVisitor sgepv = new StatementGraphEdgePopulatorVisitor(graph);
			sgepv.VisitMethodDeclaration(imd);
			GraphAnalyzer ga = new GraphAnalyzer(graph);

			//go through the search String to find the nodes in the graph
			foreach (string searchString in searchStringToNodes.Keys)
			{
				HashSet<IStatement> startingNodes = (HashSet<IStatement>) searchStringToNodes[searchString];
				foreach (IStatement startingStatement in startingNodes)
				{
					// A failure on one starting statement is swallowed so the remaining ones are
					// still tried.
					try
					{
						ga.ExtractSequence(startingStatement, searchString);
					}
					catch (Exception e)
					{

					}
				}
			}

		}
		catch (Exception e)
		{
			swLogging.WriteLine("Failed on " + imdObj + ": " + e.Message);
		}
	}


	#region loadingAndLoggingFunctions
	public void loadIgnoreDLLs()
    {
        ignoreDLLSet = new HashSet<string>();
        StreamReader sr = new StreamReader(IGNORE_DLLS);
        
        string line;
        while ((line = sr.ReadLine()) != null)
        {
            // Lines starting with "#" are comments; blank lines are not skipped here and add an
            // empty entry.
            if (line.StartsWith("#"))
                continue;

            ignoreDLLSet.Add(line);
        }
        sr.Close();
    }


    public void LoadPrimitiveTypes()
    {
        // Both keyword and CLR names are listed because type names may appear in either form;
        // "nil" is included as well.
        primitiveDataTypes = new HashSet<string>();
        primitiveDataTypes.Add("byte");
        primitiveDataTypes.Add("System.Byte");
        primitiveDataTypes.Add("sbyte");
        primitiveDataTypes.Add("System.SByte");
        primitiveDataTypes.Add("int");
        primitiveDataTypes.Add("System.Int32");
        primitiveDataTypes.Add("uint");
        primitiveDataTypes.Add("System.UInt32");
        primitiveDataTypes.Add("short");
        primitiveDataTypes.Add("System.Int16");
        primitiveDataTypes.Add("ushort");
        primitiveDataTypes.Add("System.UInt16");
        primitiveDataTypes.Add("long");
        primitiveDataTypes.Add("System.Int64");
        primitiveDataTypes.Add("ulong");
        primitiveDataTypes.Add("System.UInt64");
        primitiveDataTypes.Add("float");
        primitiveDataTypes.Add("System.Single");
        primitiveDataTypes.Add("double");
        primitiveDataTypes.Add("System.Double");
        primitiveDataTypes.Add("char");
        primitiveDataTypes.Add("System.Char");
        primitiveDataTypes.Add("bool");
        primitiveDataTypes.Add("System.Boolean");
        primitiveDataTypes.Add("object");
        primitiveDataTypes.Add("System.Object");
        primitiveDataTypes.Add("string");
        primitiveDataTypes.Add("System.String");
        primitiveDataTypes.Add("decimal");
        primitiveDataTypes.Add("System.Decimal");
        primitiveDataTypes.Add("nil");
    }

    public void LoadSearchStrings()
    {        
        searchStringList = new List<string>();
      
        StreamReader sr = new StreamReader(INP_CLASS_FILENAME);
        string line;
        while ((line = sr.ReadLine()) != null)
        {            
            // Comment and empty lines are skipped; every other line is taken verbatim as a search
            // string.
            if (line.StartsWith("#") || line.Equals(""))
                continue;
            searchStringList.Add(line);
            int firstPeriod = line.IndexOf(".");
            // Registers the first namespace segment, e.g. "Foo.Bar.Baz" adds "Foo", so types found
            // under it are followed in later passes.
            if (firstPeriod != -1)
                targetNamespaces.Add(line.Substring(0, firstPeriod));
        }
        sr.Close();        
    }



    #endregion // load and log functions
}
