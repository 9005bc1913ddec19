// STAND-IN for the ETS host SDK, not the real thing: the add-in contract (the interfaces that the
// add-in's main class implements) and the initialization context that the host hands to it,
// written from the add-in's main class and its call sites only. Members with WPF types
// (FrameworkElement) are left out on purpose: this library must not reference PresentationFramework.

using System.Collections.Generic;
using System.Xml;
using Knx.Ets.Sdk.AddIns.AddInViews;
using Knx.Ets.Sdk.Project;

namespace Knx.Ets.Sdk.AddIns
{
    /// <summary>
    /// An add-in that offers a device configuration view. The member that returns the view
    /// (GetDcaUi, a WPF element) is not declared here; a host calls it on the add-in class itself.
    /// </summary>
    public interface IDeviceConfigurationAddIn
    {
    }

    /// <summary>
    /// The life cycle of an add-in as the host drives it: initialization with a context, project
    /// notifications, configuration documents and disposal. Members with WPF types are not declared.
    /// </summary>
    public interface IEts4AddInV2 : System.IDisposable
    {
        /// <summary>The add-in's id.</summary>
        string AppId { get; }

        /// <summary>The add-in's configuration document.</summary>
        XmlDocument Configuration { get; }

        /// <summary>The add-in's per-user configuration document.</summary>
        XmlDocument UserConfiguration { get; }

        /// <summary>Called once after loading, with the context of the open project.</summary>
        /// <param name="theInitializationContext">The context.</param>
        void Initialize(IInitializationContext theInitializationContext);

        /// <summary>Called when a project was opened.</summary>
        /// <param name="theOpenedProject">The project.</param>
        void OnProjectOpened(Knx.Ets.Sdk.Project.Project theOpenedProject);

        /// <summary>Called before a project closes.</summary>
        /// <param name="theClosingProject">The project.</param>
        /// <param name="theChangesSinceProjectOpened">Whether the project changed since it was opened.</param>
        void OnProjectClosing(Knx.Ets.Sdk.Project.Project theClosingProject, bool theChangesSinceProjectOpened);

        /// <summary>Called when a toolbar item of the add-in was clicked.</summary>
        /// <param name="theItemIdentifier">The item's id.</param>
        void ToolbarItemClick(string theItemIdentifier);

        /// <summary>Called when the selection in the host changed.</summary>
        /// <param name="theSelectedObjects">The selected objects.</param>
        void Ets4SelectionChanged(IEnumerable<DomObject> theSelectedObjects);

        /// <summary>Asks the add-in to show its configuration dialog.</summary>
        /// <param name="theConfiguration">The configuration document.</param>
        /// <param name="theUserConfiguration">The per-user configuration document.</param>
        /// <returns>True when the user confirmed changes.</returns>
        bool ShowConfigurationDialog(XmlDocument theConfiguration, XmlDocument theUserConfiguration);
    }
}

namespace Knx.Ets.Sdk.AddIns.AddInViews
{
    /// <summary>Services of the host that an add-in may call.</summary>
    public interface IHostNotification
    {
        /// <summary>Asks the host to show the add-in's help.</summary>
        void ShowAppHelp();
    }

    /// <summary>What the host hands to an add-in when initializing it.</summary>
    public interface IInitializationContext
    {
        /// <summary>The open project.</summary>
        Knx.Ets.Sdk.Project.Project Project { get; }

        /// <summary>The add-in's configuration document (may be null).</summary>
        XmlDocument Configuration { get; }

        /// <summary>The add-in's per-user configuration document (may be null).</summary>
        XmlDocument UserConfiguration { get; }

        /// <summary>The host's services.</summary>
        IHostNotification HostNotification { get; }
    }

    /// <summary>A plain initialization context that a host fills and hands to an add-in.</summary>
    public class InitializationContext : IInitializationContext
    {
        /// <summary>Creates a context.</summary>
        /// <param name="theProject">The open project.</param>
        /// <param name="theConfiguration">The configuration document (may be null).</param>
        /// <param name="theUserConfiguration">The per-user configuration document (may be null).</param>
        /// <param name="theHostNotification">The host's services (null gives a <see cref="SilentHostNotification"/>).</param>
        public InitializationContext(Knx.Ets.Sdk.Project.Project theProject,
                                     XmlDocument theConfiguration = null,
                                     XmlDocument theUserConfiguration = null,
                                     IHostNotification theHostNotification = null)
        {
            Project = theProject;
            Configuration = theConfiguration;
            UserConfiguration = theUserConfiguration;
            HostNotification = theHostNotification ?? new SilentHostNotification();
        }

        /// <inheritdoc/>
        public Knx.Ets.Sdk.Project.Project Project { get; }

        /// <inheritdoc/>
        public XmlDocument Configuration { get; }

        /// <inheritdoc/>
        public XmlDocument UserConfiguration { get; }

        /// <inheritdoc/>
        public IHostNotification HostNotification { get; }
    }

    /// <summary>Host services that do nothing (there is no help to show here).</summary>
    public class SilentHostNotification : IHostNotification
    {
        /// <inheritdoc/>
        public void ShowAppHelp()
        {
        }
    }
}
