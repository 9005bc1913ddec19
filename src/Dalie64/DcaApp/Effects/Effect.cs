using System;
using System.Collections.ObjectModel;
using System.Xml;

namespace Dalie64.DcaApp.Effects
{
    /// <summary>
    /// A light effect of a channel: its mode (EFX_Mode) and its ordered steps (EFX_Step, each step
    /// tagged with the effect's index), saved to and loaded from the channel snapshot.
    /// </summary>
    public class Effect : ControllerItem
    {
        #region Members
        private byte mMode;
        #endregion

        #region Constructor
        /// <summary>
        /// Creates an empty effect.
        /// </summary>
        /// <param name="theDevice">The channel the effect belongs to.</param>
        /// <param name="theIndex">Effect index, 0..MAX_EFFECTS-1.</param>
        public Effect(DeviceWrapper theDevice, int theIndex)
            : base(theDevice, theIndex)
        {
            Steps = new ObservableCollectionEx<EffectStep>();
        }
        #endregion

        #region Properties
        /// <summary>
        /// The steps of the effect in the order the gateway runs them.
        /// </summary>
        public ObservableCollection<EffectStep> Steps { get; private set; }

        /// <summary>
        /// The effect's mode as the gateway stores it in EFX_Mode.
        /// </summary>
        public byte Mode
        {
            get { return mMode; }
            set
            {
                if (value != mMode)
                {
                    mMode = value;
                    NotifyPropertyChanged("Mode");
                }
            }
        }
        #endregion

        #region Device properties
        /// <summary>
        /// The effect's entry of EFX_Mode; the steps give their EFX_Step entries through
        /// EffectStep.ToPropertyBytes(Index).
        /// </summary>
        public virtual byte[] ToPropertyBytes()
        {
            return Utils.ToByteArray(new ETSParameters.EffectModeProp() { Mode = mMode });
        }
        #endregion

        #region Xml
        public override XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            XmlElement theElement = base.ToXml(theDevice, doc);

            XmlAttribute theAttrib = doc.CreateAttribute("mode");
            theAttrib.Value = mMode.ToString();
            theElement.Attributes.Append(theAttrib);

            foreach (EffectStep theStep in Steps)
            {
                theElement.AppendChild(theStep.ToXml(theDevice, doc));
            }
            return theElement;
        }

        /// <summary>
        /// Loads mode, description and steps; steps whose target cannot be resolved are dropped,
        /// as scenes drop their items.
        /// </summary>
        public override void InitWithXml(DeviceWrapper theDevice, XmlElement element)
        {
            base.InitWithXml(theDevice, element);

            XmlAttribute theAttrib = element.Attributes["mode"];
            if ((theAttrib != null) && byte.TryParse(theAttrib.Value, out byte theMode))
            {
                Mode = theMode;
            }

            LoadSteps(theDevice, element, false);
        }

        /// <summary>
        /// Loads an effect of the old (V1.xx) snapshot. There a pause was a step of its own
        /// ("Delay", without target); its time becomes the delay of the step before it.
        /// </summary>
        internal void InitWithOldXml(DeviceWrapper theDevice, XmlElement element)
        {
            base.InitWithXml(theDevice, element);
            LoadSteps(theDevice, element, true);
        }

        /// <summary>
        /// Rebuilds the steps from the element's EffectStep children, dropping those whose target
        /// cannot be resolved; in the old snapshot a pause step gives its time to the step before it.
        /// </summary>
        private void LoadSteps(DeviceWrapper theDevice, XmlElement element, bool isOld)
        {
            // The step collection is bound to the UI, so it is rebuilt on the UI thread.
            UIAction.DoInvoke(new Action(() =>
            {
                Steps.Clear();
                foreach (XmlNode theNode in element.ChildNodes)
                {
                    if (theNode.Name == typeof(EffectStep).Name)
                    {
                        var theStep = new EffectStep();
                        if (isOld)
                        {
                            theStep.InitWithOldXml(theDevice, (XmlElement)theNode);
                        }
                        else
                        {
                            theStep.InitWithXml(theDevice, (XmlElement)theNode);
                        }
                        if (theStep.Item != null)
                        {
                            Steps.Add(theStep);
                        }
                        else if (isOld && (Steps.Count > 0) && ((XmlElement)theNode).GetAttribute("itemtype").EndsWith("Delay"))
                        {
                            Steps[Steps.Count - 1].Delay = theStep.Delay;
                        }
                    }
                }
            }));
        }
        #endregion

        /// <summary>
        /// Empties the effect: no steps, mode 0, no description.
        /// </summary>
        internal void Clear()
        {
            UIAction.DoInvoke(new Action(() => Steps.Clear()));
            Mode = 0;
            Description = string.Empty;
        }
    }
}
