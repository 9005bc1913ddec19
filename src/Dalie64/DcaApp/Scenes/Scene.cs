/*
 * Models one scene of a device controller: a list of scene items that each target a group or an
 * ECG, a colour fade time, and a scene number in 1..64. Changes to the item list are relayed as
 * item-added and item-removed events and mark the scene dirty. A private ignore flag suppresses
 * that marking while the scene loads from XML or refreshes its active state. The dirty state also
 * raises the parent's HasDirtyScene flag and feeds CanExecute, which together with the parent's
 * ActiveScene decides whether the scene can be run. The scene round-trips through XML, and a
 * separate reader for the older format maps its fade times onto the current enum.
 */
using Dalie64.Localization;
using static Dalie64.DcaApp.ETSParameters;
using Knx.Ets.Sdk.Api;
using Knx.Ets.Sdk.Api.Communication;
using Knx.Ets.Sdk.AddIns.AddInViews;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Xml;
using WpfColorPicker.Base;
using Dalie64.DcaApp.Templates;

namespace Dalie64.DcaApp.Scenes
{
    public class Scene : ControllerItem
    {
        public delegate void ItemAddedHandler(Scene theScene, SceneItem theItem);
        public delegate void ItemRemovedHandler(Scene theScene, SceneItem theItem);

        private ColourFadeIn mColorFadeTime;
        private byte mKnxSceneNumber;

        /// <summary>
        /// While true, collection changes and the IsDirty setter leave the dirty state alone; it is
        /// set during XML loading and during the IsActive notifications.
        /// </summary>
        private bool mIgnoreDirtyEvents;
        private bool mIsDirty;

        public Scene(DeviceWrapper theDevice, Int32 index)
            : base (theDevice, index)
        {
            Items = new ObservableCollectionEx<SceneItem>();
            // Scene numbers are one-based, so index 0 gets 1 and index 63 gets 64; the setter
            // rejects anything past 64, so an index of 64 or more leaves the number at 0.
            KnxSceneNumber = index + 1;
            // Subscribed after the collection is created and before any item is added, so every
            // later change marks the scene dirty unless suppressed.
            Items.CollectionChanged += Items_CollectionChanged;
            mIsDirty = false;
        }

        public event ItemRemovedHandler OnItemRemoved;
        public event ItemAddedHandler OnItemAdded;

        /// <summary>
        /// Relays collection changes to the scene's own events and to ShowHasItems, then marks the
        /// scene dirty.
        /// </summary>
        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (SceneItem theNewItem in e.NewItems)
                {
                    // Each added item raises its own event, even when several arrive in one
                    // change.
                    OnItemAdded?.Invoke(this, theNewItem);
                }

                // NewItems matching the whole count means the list was empty before this add,
                // which is the only add that turns ShowHasItems from Hidden to Visible.
                if (e.NewItems.Count == Items.Count)
                {
                    NotifyPropertyChanged("ShowHasItems");
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (SceneItem theOldItem in e.OldItems)
                {
                    OnItemRemoved?.Invoke(this, theOldItem);
                }

                if (Items.Count == 0)
                {
                    NotifyPropertyChanged("ShowHasItems");
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // A reset, such as Clear, reports no individual items, so listeners get one
                // removal event whose null item stands for the whole list.
                OnItemRemoved?.Invoke(this, null);
                NotifyPropertyChanged("ShowHasItems");
            }

            if (!mIgnoreDirtyEvents)
            {
                IsDirty = true;
            }
        }

        public override string Name 
        {
            get
            {
                // The shown name is always built from the one-based index and a localized format,
                // so index 2 gives "Scene 3" with the fallback format; a value assigned through
                // the setter goes to the base but is not shown here.
                return string.Format(XmlLangDictionary.Get("SCENE_NAME_FORMAT", "Scene {0}"), (Index + 1));
            }

            set
            {
                base.Name = value;
            }
        }

        public ObservableCollection<SceneItem> Items
        {
            get; private set;
        }

        public ColourFadeIn ColorFadeTime
        {
            get
            {
                return mColorFadeTime;
            }

            set
            {
                mColorFadeTime = value;

                NotifyPropertyChanged("ColorFadeTime");
            }

        }

        public override string DisplayName 
        {
            get
            {
                // The description is appended only when it is set and the scene is not active,
                // giving "Scene 3 (5) (Hall)" when inactive and "Scene 3 (5)" when active.
                bool bShowDescription = !string.IsNullOrEmpty(Description) && !IsActive;
                return Name + " (" + KnxSceneNumber + ")" + (bShowDescription ? " (" + Description + ")" : "");
            }
        }

        public bool IsActive
        {
            get
            {
                return (Parent != null) && (this == Parent.ActiveScene);
            }

            // The assigned value is ignored, because activity comes from the parent's ActiveScene
            // and the setter only tells bindings to re-read it. The ignore flag keeps anything
            // listeners do during these notifications from marking the scene dirty.
            set
            {
                mIgnoreDirtyEvents = true;
                NotifyPropertyChanged("IsActive");
                NotifyPropertyChanged("DisplayName");
                mIgnoreDirtyEvents = false;
            }
        }

        public bool IsDirty
        {
            get
            {
                return mIsDirty;
            }

            set
            {
                if (!mIgnoreDirtyEvents)
                {
                    // Only a real change notifies, and CanExecute is re-raised with it because
                    // CanExecute depends on IsDirty.
                    if (mIsDirty != value)
                    {
                        mIsDirty = value;
                        NotifyPropertyChanged("IsDirty");
                        NotifyPropertyChanged("CanExecute");
                        // Invalidate CanExecute on RunSceneCommand (commands exist only once the view
                        // has handed over its dispatcher)
                        if (UIAction.Dispatcher != null) InvalidateRequerySuggested();
                    }

                    // Clearing the dirty flag leaves the parent's HasDirtyScene untouched; only a
                    // dirty scene raises it.
                    if ((mIsDirty) && (!Parent.HasDirtyScene))
                    {
                        Parent.HasDirtyScene = true;
                    }
                }
            }
        }

        /// <summary>
        /// Kept out of the IsDirty setter and called only with a view, so that editing a scene
        /// needs no WPF input types where they are missing (the tests under Mono).
        /// </summary>
        private static void InvalidateRequerySuggested()
        {
            CommandManager.InvalidateRequerySuggested();
        }

        public int KnxSceneNumber
        {
            get
            {
                return mKnxSceneNumber;
            }

            set
            {
                // Values outside 1..64 and unchanged values are ignored without notice, which
                // keeps the byte cast below in range.
                if ((value > 0) && (value <= 64) && (value != mKnxSceneNumber))
                {
                    mKnxSceneNumber = (byte)value;
                    NotifyPropertyChanged("KnxSceneNumber");
                    NotifyPropertyChanged("DisplayName");
                }
            }
        }

        public Visibility ShowHasItems
        {
            get
            {
                // Hidden rather than Collapsed, so the element keeps its layout space when the
                // list is empty.
                return (Items.Count > 0) ? Visibility.Visible : Visibility.Hidden;
            }
        }
        
        public bool CanExecute
        {
            get
            {
                // The scene is runnable only when it is the parent's active scene, has at least
                // one item and has no unsaved changes.
                return (Parent.ActiveScene == this) && (Items.Count > 0) && (!IsDirty);
            }
        }

        /// <summary>
        /// Matches the argument's Equals against each scene item's target; a null argument returns
        /// false without scanning.
        /// </summary>
        public Boolean ContainsItem(ControllerItem theItem)
        {
            if (theItem != null)
            {
                foreach (SceneItem theSceneItem in Items)
                {
                    if (theItem.Equals(theSceneItem.Item))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The scene's own property carries only the fade time, as the enum's byte value, while
        /// each SceneItem builds its own SceneItemValue.
        /// </summary>
        public virtual SceneAssign ToProperty()
        {
            return new SceneAssign()
            {
                FadeTime = (byte)ColorFadeTime
            };
        }

        public virtual byte[] ToPropertyBytes()
        {
            return Utils.ToByteArray(ToProperty());
        }

        /// <summary>
        /// Writes the current dirty state; ToExtendedXml lets a caller store a different one.
        /// </summary>
        public override XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            return ToExtendedXml(theDevice, doc, IsDirty);
        }

        /// <summary>
        /// Extends the base element with isDirty as True or False, fadeTime as the enum's numeric
        /// byte, knxScene, and one child per scene item, all of which InitWithXml reads back.
        /// </summary>
        public XmlElement ToExtendedXml(DeviceWrapper theDevice, XmlDocument doc, bool isDirtyState)
        {
            XmlElement theElem = base.ToXml(theDevice, doc);

            XmlAttribute theAttrib = doc.CreateAttribute("isDirty");
            theAttrib.Value = isDirtyState.ToString();
            theElem.Attributes.Append(theAttrib);

            theAttrib = doc.CreateAttribute("fadeTime");
            theAttrib.Value = ((byte)(this.ColorFadeTime)).ToString();
            theElem.Attributes.Append(theAttrib);

            theAttrib = doc.CreateAttribute("knxScene");
            theAttrib.Value = KnxSceneNumber.ToString();
            theElem.Attributes.Append(theAttrib);

            foreach (SceneItem theItem in Items)
            {
                theElem.AppendChild(theItem.ToXml(theDevice, doc));
            }

            return theElem;
        }

        public override void InitWithXml(DeviceWrapper theDevice, XmlElement element)
        {
            InitWithXml(theDevice, element, false);
        }

        /// <summary>
        /// With isSingleImport, the element's index attribute must match this scene's Index. A
        /// mismatch skips the base data and the scene number but still loads the fade time and the
        /// items, and a missing or unparsable index counts as a match.
        /// </summary>
        public void InitWithXml(DeviceWrapper theDevice, XmlElement element, bool isSingleImport)
        {
            bool isValidSceneId = true;
            // Suppresses dirty marking while properties are set and items are rebuilt, so loading
            // alone does not dirty the scene.
            mIgnoreDirtyEvents = true;
            if (isSingleImport)
            {
                //Verify it is the same scene
                XmlAttribute attrib = element.Attributes["index"];
                if ((attrib != null) && !string.IsNullOrEmpty(attrib.Value))
                {
                    var theIndex = 0;
                    if (Int32.TryParse(attrib.Value, out theIndex))
                    {
                        isValidSceneId = (theIndex == this.Index);
                    }
                }
            }

            if (isValidSceneId)
            {
                base.InitWithXml(theDevice, element);

                XmlAttribute theAttrib = element.Attributes["knxScene"];
                if ((theAttrib != null) && !string.IsNullOrEmpty(theAttrib.Value))
                {
                    var theKnxSceneId = 0;
                    if (Int32.TryParse(theAttrib.Value, out theKnxSceneId))
                    {
                        KnxSceneNumber = theKnxSceneId;
                    }
                }
            }

            //Fade time
            XmlAttribute theTime = element.Attributes["fadeTime"];
            if ((theTime != null) && !string.IsNullOrEmpty(theTime.Value))
            {
                ColourFadeIn theFadeTime;
               // Enum.TryParse accepts the numeric string written by ToExtendedXml as well as a
               // member name; an unparsable value keeps the current fade time.
               if (Enum.TryParse(theTime.Value, false, out theFadeTime))
                {
                    ColorFadeTime = theFadeTime;
                }
            }
            

            // Items whose target cannot be resolved on this device come back with a null Item and
            // are dropped, so a loaded scene may hold fewer items than the XML.
            UIAction.DoInvoke(new Action(() =>
            {
                this.Items.Clear();
                foreach (XmlElement theNode in element.ChildNodes)
                {
                    if (theNode.Name == typeof(SceneItem).Name)
                    {
                        SceneItem theItem = new SceneItem();
                        theItem.InitWithXml(theDevice, theNode);

                        if (theItem.Item != null)
                        {
                            Items.Add(theItem);
                        }
                    }
                }
            }));

            
            mIgnoreDirtyEvents = false;

            theTime = element.Attributes["isDirty"];
            
            bool theState;
            // The stored dirty state is restored only when at least one item was loaded.
            // Otherwise, or when the attribute is missing or unparsable, the scene ends clean.
            if ((Items.Count > 0) && (theTime != null) && !string.IsNullOrEmpty(theTime.Value) && bool.TryParse(theTime.Value, out theState))
            {
                IsDirty = theState;
                return;
            }

            IsDirty = false;
        }
      
        // Used for old import compatibility
        internal void InitWithOldXml(DeviceWrapper theDevice, XmlElement element)
        {
            base.InitWithXml(theDevice, element);

            // The scene number comes from the base data read just above; values outside 1..64
            // leave it unchanged.
            KnxSceneNumber = Number;

            //Fade time
            XmlAttribute theTime = element.Attributes["dimmTime"];
            if ((theTime != null) && !string.IsNullOrEmpty(theTime.Value))
            {
                TimeSpanEnum theFadeTime;
                if (Enum.TryParse(theTime.Value, false, out theFadeTime))
                {
                    // TimeSpan0 maps to CFadeIn1, TimeSpan10, 20 and 30 map to CFadeIn10, 20 and
                    // 30, TimeSpan40 to TimeSpan60 map to CFadeIn60, and every other member maps
                    // to CFadeIn90.
                    switch (theFadeTime)
                    {
                        case TimeSpanEnum.TimeSpan0:
                            ColorFadeTime = ColourFadeIn.CFadeIn1;
                            break;

                        case TimeSpanEnum.TimeSpan10:
                            ColorFadeTime = ColourFadeIn.CFadeIn10;
                            break;

                        case TimeSpanEnum.TimeSpan20:
                            ColorFadeTime = ColourFadeIn.CFadeIn20;
                            break;

                        case TimeSpanEnum.TimeSpan30:
                            ColorFadeTime = ColourFadeIn.CFadeIn30;
                            break;

                        case TimeSpanEnum.TimeSpan40:
                        case TimeSpanEnum.TimeSpan50:
                        case TimeSpanEnum.TimeSpan60:
                            ColorFadeTime = ColourFadeIn.CFadeIn60;
                            break;

                        default:
                            ColorFadeTime = ColourFadeIn.CFadeIn90;
                            break;
                    }
                }
            }

            // The ignore flag is not set in this reader, so these collection changes already mark
            // the scene dirty.
            UIAction.DoInvoke(new Action(() =>
            {
                this.Items.Clear();

                foreach (XmlElement theNode in element.ChildNodes)
                {
                    if (theNode.Name == typeof(SceneItem).Name)
                    {
                        SceneItem theItem = new SceneItem();
                        theItem.InitWithOldXml(theDevice, theNode);

                        if (theItem.Item != null)
                        {
                            Items.Add(theItem);
                        }
                    }
                }
            }));

            // An old-format import always ends dirty, which also raises the parent's
            // HasDirtyScene.
            IsDirty = true;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
