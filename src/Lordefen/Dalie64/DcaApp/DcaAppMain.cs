using Dalie64.Localization;
using System;
using System.AddIn;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Xml;
using Lordefen.Dalie64.DcaApp;
using Knx.Ets.Sdk.AddIns;
using Knx.Ets.Sdk.AddIns.AddInViews;
using Knx.Ets.Sdk.Project;
using Knx.Ets.Sdk;
using Dalie64.DcaApp;


namespace Lordefen.Dalie64.DcaApp
{
    [AddIn("DALI2 Gateway IC01D03DAL", Publisher = "Lordefen SpA", Version = "2.2.1.1")]
    public class DcaAppMain : IDeviceConfigurationAddIn, IEts4AddInV2
    {
        #region Lifecycle

        /// <summary>
        /// Constructor of <see cref="T:Lordefen.Dalie64.DcaApp.DcaAppMain" />.
        /// </summary>
        public DcaAppMain()
        {
            // Reads the first AssemblyProductAttribute, searching inherited attributes too. When
            // the assembly carries none, the fixed fallback title below is used instead.
            object[] customAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), true);
            bool flag = customAttributes != null && customAttributes.Length != 0;

            if (flag)
            {
                Title = ((AssemblyProductAttribute)customAttributes[0]).Product;
            }
            else
            {
                Title = "DALIControl e64 Pro";
            }
        }

        #endregion

        #region Unutilized

        /// <summary>
        /// Is called when an item on the toolbar is clicked.
        /// </summary>
        /// <param name="itemIdentifier">The id of the item.</param>
        public void ToolbarItemClick(string itemIdentifier)
        {
            // No toolbar button. No need to implement this.
        }

        /// <summary>
        /// Called when an new project is opened.
        /// </summary>
        /// <param name="openedProject">The opened project.</param>
        public void OnProjectOpened(Project openedProject)
        {
            // Fully managed internally by ETS. No need to implement this.
        }

        /// <summary>
        /// Called when the current project is about to close.
        /// </summary>
        /// <param name="closingProject">The current project.</param>
        /// <param name="changesSinceProjectOpened">Indicates if there have been any changes since the project has been opened. Forn information only.</param>
        public void OnProjectClosing(Project closingProject, bool changesSinceProjectOpened)
        {
            // Fully managed internally by ETS. No need to implement this.
        }

        /// <summary>
        /// Returns a sidebar property control if desired.
        /// </summary>
        /// <returns>A <c>System.Windows.FrameworkElement</c>.</returns>
        public FrameworkElement GetAddInUI()
        {
            // AddIn doesn't use GAO mechanism. No need to implement this.
            return null;
        }

        /// <summary>
        /// Event handler for if the selected objects have changed.
        /// </summary>
        /// <param name="selectedObjects"></param>
        public void Ets4SelectionChanged(IEnumerable<DomObject> selectedObjects)
        {
            // No sidebar configuration required. No need to implement this.
        }

        /// <summary>
        /// Returns a sidebar property control if desired.
        /// </summary>
        /// <param name="selectedObjects">An Enumerable of thecurrently selected DOM objects.</param>
        /// <returns>A <c>System.Windows.FrameworkElement</c>.</returns>
        public FrameworkElement GetSidebarProperties(IEnumerable<object> selectedObjects)
        {
            // No sidebar configuration required. No need to implement this.
            return null;
        }

        /// <summary>
        /// Get the UI (DCA) for the project and devices (see also DeviceConfigurationAddIn attribute below). 
        /// This method is called for devices for which the ETS shall display the project specific device configuration.
        /// </summary>
        /// <param name="devices">An Enumerable of the devices an Add-in can be applied to.</param>
        /// <returns>The config gui for the device</returns>
        public FrameworkElement GetDcaUi(IEnumerable<Device> devices)
        {
            try
            {
                // A null or empty device list shows no message and returns null, the same as the
                // multi-selection and error paths.
                if (devices != null && devices.Count() > 0)
                {
                    if (devices.Count() == 1)
                    {
                        // Only one configuration view exists per context. The old view model is
                        // disposed before its view, and the reference is cleared before a new view
                        // is built, so the old dialog's data cannot outlive the new selection.
                        if (mDcaContext.View != null)
                        {
                            // Invalidate previous dialog context and available data
                            var oldDialog = mDcaContext.View.DataContext as DaliDcaVM;
                            if (oldDialog != null)
                            {
                                oldDialog.Dispose();
                            }
                            mDcaContext.View.Dispose();
                            mDcaContext.View = null;
                        }


                        
                        // The title is passed as a delegate, so the view model always reads the
                        // current Title value rather than a copy taken at construction.
                        DaliDcaVM dialogContext = new DaliDcaVM(devices, mDcaContext, () => Title);
                        mDcaContext.View = new MainDialog()
                        {
                            DataContext = dialogContext
                        };
                        mDcaContext.View.IsVisibleChanged += DcaPanel_IsVisibleChanged;
                        mDcaContext.View.Unloaded += DcaPanel_Unloaded;
                        
                        // This runs after the view has its DataContext, so the device sees a fully
                        // wired view model when it initializes.
                        dialogContext.ActiveDevice.Initialize(dialogContext);

                        return mDcaContext.View;
                    } 
                    else
                    {
                        // A selection of two or more devices is refused with a message. Only a
                        // single device can be configured at once.
                        MessageBox.Show($"{XmlLangDictionary.Get("DCA_MULTIPLE_SELECTION", "DALI DCA configuration cannot handle multiple selected devices.")}",
                                    $"{XmlLangDictionary.Get("DIALOG_CAPTION_INFO", "Information")}", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure while building the view is shown to the user and swallowed. The
                // caller then receives null instead of an exception.
                MessageBox.Show($"{e.Message}",
                                $"{XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Fatal Error")}", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            // Null is returned for an empty selection, a multiple selection and any exception
            // alike.
            return null;
        } 

        #endregion

        #region Used by ETS

        /// <summary>
        /// Initializes the DCA.
        /// Called when it is loaded by ETS.
        /// </summary>
        public void Initialize(IInitializationContext initializationContext)
        {
            try
            {
                // A null context is ignored silently and leaves mDcaContext unchanged.
                if (initializationContext != null)
                {
                    // It is enough to happens just ONE time!
                    var newContextItem = DcaContext.Add(initializationContext);
                    // DcaContext.Add returning null is treated as a broken state. The exception is
                    // caught below and shown as a message.
                    if (newContextItem == null)
                    {
                        throw new Exception($"Illegal DcaContext state.");
                    }
                    else
                    {
                        // A new context!
                        // Must be 'null' if DCAApp wasn't binded yet to any ETS project!
                        if (this.mDcaContext == null)
                        {
                            // The first context bound here is kept. A later context is accepted
                            // only if it equals this one, which ties the instance to a single
                            // project.
                            this.mDcaContext = newContextItem;
                        }
                        else if (!newContextItem.Equals(this.mDcaContext))
                        {
                            // Project.Name is read without a null check. The "other" fallback
                            // applies only when mDcaContext itself is null, which cannot happen in
                            // this branch.
                            throw new Exception($"DcaContext already bound to project {this.mDcaContext?.Project.Name ?? "other"}");
                        }
                    }

                    // Always refresh DcaTitle setting for latest localization.
                    SetTitle(UserConfiguration);
                }
            }
            catch (Exception e)
            {
                // Initialization errors are reported in a message box and not rethrown, so loading
                // carries on without a bound context.
                MessageBox.Show($"{e.Message}",
                                $"{XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Fatal Error")}", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        } 

        #region IDisposable Support

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion

        #endregion

        #region IDisposable Support

        protected virtual void Dispose(bool disposing)
        {
            if (!mIsDisposed)
            {
                // The flag is set before any cleanup, so a second Dispose call, or one re-entered
                // from the view model's disposal, does nothing.
                mIsDisposed = true;

                // Manage dialog deletion before destroying the context..
                if (disposing)
                {
                    if (mDcaContext?.View != null)
                    {
                        // The view model is disposed through UIAction.DoInvoke, and this happens
                        // before the context is removed below. The view model must therefore still
                        // be able to reach its context while it shuts down.
                        UIAction.DoInvoke(() => (mDcaContext.View.DataContext as DaliDcaVM).Dispose());
                    }
                }

                // Disposal is blocked for one second before the context is removed, on whatever
                // thread calls Dispose.
                Thread.Sleep(1000);

                if (mDcaContext != null)
                {
                    // Removing the context and clearing the field means a later Configuration or
                    // UserConfiguration read falls back to a fresh document.
                    mDcaContext.Remove();
                    mDcaContext = null;
                }
            }
        }

        #endregion

        /// <summary>
        /// Shortcut to languaging manager.
        /// </summary>
        /// <param name="theItem"></param>
        /// <param name="theDefault"></param>
        /// <returns></returns>
        public static string BindTranslation(string theItem, string theDefault)
        {
            return XmlLangDictionary.Get(theItem, theDefault);
        }

        #region Data
        private ContextItem mDcaContext;


        private bool mIsDisposed;
        #endregion

        public static string Id => "M006C-A01B3";
        public string AppId => Id;

        public XmlDocument Configuration
        {
            // Without a bound context, each read returns a new document holding only the root
            // element, so any changes made to it are not kept.
            get { return mDcaContext?.Configuration ?? CreateDoc(); }
        }

        public XmlDocument UserConfiguration
        {
            get
            {
                // When no stored user configuration exists, a default one is built containing an
                // AppTitle element with the current Title. For example, with Id "M006C-A01B3" this
                // gives <M006C-A01B3><AppTitle>…</AppTitle></M006C-A01B3>.
                XmlDocument doc = mDcaContext?.UserConfiguration;
                if (doc == null)
                {
                    doc = CreateDoc();
                    // The root element is named after AppId, so this XPath finds the node just
                    // created by CreateDoc.
                    var node = doc.SelectSingleNode($"//{AppId}");
                    if (node != null)
                    {
                        XmlElement child = doc.CreateElement(string.Empty, "AppTitle", string.Empty);
                        child.InnerText = Title;
                        node.AppendChild(child);
                    }
                }
                return doc;
            }
        }




        /// <summary>
        /// Create an XML document
        /// </summary>
        /// <returns>An XML document with unique identifier of the ADD-Ins</returns>
        private XmlDocument CreateDoc()
        {
            var doc = new XmlDocument();
            // DocumentElement is still null on a new document, so InsertBefore with a null
            // reference appends the declaration. The root element is then added after it.
            var xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            var docEle = doc.DocumentElement;
            doc.InsertBefore(xmldecl, docEle);

            // The element name comes from AppId. This requires Id to remain a valid XML name,
            // which "M006C-A01B3" is.
            var element1 = doc.CreateElement(string.Empty, AppId, string.Empty);
            doc.AppendChild(element1);
            return doc;
        }

        private string Title { get; set; }

        private void SetTitle(XmlDocument userConfiguration)
        {
            var node = userConfiguration.SelectSingleNode($"//{AppId}/AppTitle");
        }


        #region Droplets

        public FrameworkElement GetSidebarControl(IEnumerable<object> selectedObjects)
        {
            return null;
        }

        public bool ShowConfigurationDialog(XmlDocument configuration, XmlDocument userConfiguration)
        {
            return false;
        }

        #endregion

        #region Events 

        /// <summary>
        /// Event raised by the UI when View visibility switches off, entering hide state. Just before it would be destroyed...
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DcaPanel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender != null)
            {
                // Only the view currently held by the context reacts. Events from an older,
                // replaced view are ignored.
                if (sender == mDcaContext?.View)
                {
                    if (!mDcaContext.View.IsVisible)
                    {
                        // Data is persisted when the view becomes hidden, before it may be
                        // destroyed. This goes through UIAction, and the argument passed to
                        // PersistData is false.
                        UIAction.DoInvoke(() =>
                        {
                            (mDcaContext.View.DataContext as DaliDcaVM).ActiveDevice.PersistData(false);
                        }
                       );
                    }
                }
            }
        }
        #endregion




        private void DcaPanel_Unloaded(object sender, RoutedEventArgs e)
        {
            if (sender != null)
            {
                // mDcaContext is dereferenced here without a null check, unlike the visibility
                // handler above.
                if (sender == mDcaContext.View)
                {
                    Dispose();
                }
            }
        }

    }
}
