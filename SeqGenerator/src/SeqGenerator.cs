/*
 * Adds a "Generate Sequence" entry to the host's Tools menu. Load takes the host services from the
 * service provider and stores them in fields. Unload uses those fields to remove the menu items.
 * Clicking the button runs SequenceGenButton_Click, which shows a message box.
 */
using System;
using Reflector;
using Reflector.CodeModel;

internal class SeqGenerator : IPackage
{
    public void Load(IServiceProvider serviceProvider)
    {
        this.serviceProvider = serviceProvider;
        this.windowManager = (IWindowManager)serviceProvider.GetService(typeof(IWindowManager));
        this.commandbarManager = (ICommandBarManager)serviceProvider.GetService(typeof(ICommandBarManager));
        this.translatorManager = (ITranslatorManager)serviceProvider.GetService(typeof(ITranslatorManager));
        this.assemblyManager = (IAssemblyManager)serviceProvider.GetService(typeof(IAssemblyManager));

        this.evtSearch = new EventHandler(SequenceGenButton_Click);

        // The returned separator and button are kept in fields so Unload can remove the same
        // instances.
        this.menuBarSeparator = this.commandbarManager.CommandBars["Tools"].Items.AddSeparator();
        this.menuBarButton = this.commandbarManager.CommandBars["Tools"].Items.AddButton("Generate Sequence", null, this.evtSearch);
    }

    public void Unload()
    {
        // Unload needs Load to have run first, since commandbarManager is null until Load assigns
        // it.
        this.commandbarManager.CommandBars["Tools"].Items.Remove(this.menuBarButton);
        this.commandbarManager.CommandBars["Tools"].Items.Remove(this.menuBarPreprocessButton);
        this.commandbarManager.CommandBars["Tools"].Items.Remove(this.menuBarSeparator);
    }
    private void SequenceGenButton_Click(object sender, EventArgs e)
    {
        // Shows a fixed message and ignores the sender and event arguments.
        windowManager.ShowMessage("Unloading HelloWorld!");
    }

    private IWindowManager windowManager;
    private IServiceProvider serviceProvider;
    private ITranslatorManager translatorManager;
    private ICommandBarManager commandbarManager = null;
    private ICommandBarButton menuBarButton = null;
    private ICommandBarButton menuBarPreprocessButton = null;
    private ICommandBarSeparator menuBarSeparator = null;
    private EventHandler evtSearch = null;
    private EventHandler evtSearchPreprocess = null;
    private IAssemblyManager assemblyManager = null;
}
