/*
 * Keeps a push-button input's button count and instance count in step with its ETS parameters, its
 * XML form and the item list mItems. Counts arrive from ETS parameters (AddParameter,
 * InitProperties, the change handler), from a packed byte or from XML. The first three paths end
 * in AdjustInstanceCount, and XML rebuilds the list directly. The list holds instances × buttons ×
 * 2 items, laid out key-major, so slot = key × instances + instance. The old counts kept by the
 * setters tell AdjustInstanceCount how to move commissioned items when the instance count changes,
 * and it does nothing until InitProperties has run once.
 */
using System;
using System.Xml;
using Knx.Ets.Sdk.Project;
using IO = global::System.IO;

namespace Dalie64.DcaApp {
    public class BtnInput: EtsInputController {

        private BtnInput() : base(null, 0) {}

        public BtnInput(DeviceWrapper theParent, int index) : base(theParent, index) {}

		#region Constants

        /// <summary>
        /// MAX_BTN_FOLD caps the fold attribute accepted by InitWithXml; the two derived limits
        /// double it twice, 4 → 8 → 16.
        /// </summary>
        public static readonly UInt16 MAX_BTN_FOLD  = 4;
        public static readonly UInt16 MAX_BTN_COUNT = (UInt16)(2 * MAX_BTN_FOLD);
		public static readonly UInt16 MAX_BTN_NAMES = (UInt16)(2 * MAX_BTN_COUNT);
		/// <summary>
		/// Used by InitWithXml when no button count is set yet and the fold attribute is missing or
		/// invalid.
		/// </summary>
		public static readonly UInt16 DEFAULT_BTN_FOLD = MAX_BTN_FOLD;

		#endregion

		#region Public properties of image

        public string ImagePath { get { return String.Format("{0}/png/pushbutton.png", ControllerItem.IMAGE_RESOURCE_PATH); } }

		#endregion

		#region Private / Protected

		/// <summary>
		/// Set once by the first InitProperties call; until then AdjustInstanceCount returns
		/// without touching the list. Init does not clear it.
		/// </summary>
		private bool mInitialized;

        // Parameters
        private int mNumberOfButtons = 0;
        /// <summary>
        /// Old counts hold the value before the last accepted change, or 1 when that value was 0.
        /// AdjustInstanceCount compares them with the current counts. WriteBackEtsParameter and the
        /// first InitProperties set them equal to the current counts.
        /// </summary>
        private int mOldNumberOfButtons = 0;
        private int mNumberOfInstances = 0;
        private int mOldNumberOfInstances = 0;

		/// <summary>
		/// Same acceptance rule as NumberOfButtons but with no resize and no notification, so
		/// SetCodedInstanceCount can change both counts and then adjust the list only once.
		/// </summary>
		private int InternNumOfButtons {
			get { return mNumberOfButtons; }
			set {
				if (value > 0 && value != mNumberOfButtons ) {
					mOldNumberOfButtons = (mNumberOfButtons > 0) ? mNumberOfButtons : 1;
					mNumberOfButtons = value;
				}
			}
		}

		private int InternNumOfInstances {
			get { return mNumberOfInstances; }
			set {
				if (value > 0 && value != mNumberOfInstances ) {
					mOldNumberOfInstances = (mNumberOfInstances > 0) ? mNumberOfInstances : 1;
					mNumberOfInstances = value;
				}
			}
		}

        // Avoid updates result of parameter value change
        private bool mIgnoreParameterChanging;

        #endregion

        #region Public properties

        /// <summary>
        /// Zero, negative and unchanged values are ignored. Otherwise the previous count becomes
        /// the old count before AdjustInstanceCount runs, because the resize needs both.
        /// </summary>
        public int NumberOfButtons {
            get { return mNumberOfButtons; }
            set {
                if (value > 0 && value != mNumberOfButtons) {
                    mOldNumberOfButtons = (mNumberOfButtons > 0) ? mNumberOfButtons : 1;
                    mNumberOfButtons = value;
					AdjustInstanceCount();
					NotifyPropertyChanged("NumberOfButtons");
                }
            }
        }

        /// <summary>
        /// Same rule as NumberOfButtons; a change here is what makes AdjustInstanceCount remap
        /// existing items.
        /// </summary>
        public override int NumberOfInstances {
            get { return mNumberOfInstances; }
            set {
				if (value > 0 && value != mNumberOfInstances) {
					mOldNumberOfInstances = (mNumberOfInstances > 0) ? mNumberOfInstances : 1;
					mNumberOfInstances = value;
					AdjustInstanceCount();
					NotifyPropertyChanged("NumberOfInstances");
				}
            }
        }

        public override int Type { get { return ETS_INPUT_PB; } }

        #endregion

        #region Methods

        /// <summary>
        /// Starts with both counts at zero and not initialized, so the first InitProperties takes
        /// the parameter values without any remapping.
        /// </summary>
        public BtnInput(DeviceWrapper theParent, int theIndex, string theName) : this(theParent, theIndex) {
            mNumberOfButtons = 0;
			mNumberOfInstances = 0;
			mInitialized = false;
            mIgnoreParameterChanging = false;Name = theName;
        }

		/// <summary>
		/// Add ETS Parameter
		/// </summary>
		/// <param name="theName">Parameter name</param>
		/// <param name="theParameter">Parameter instance</param>
		public override ParameterInstanceRef AddParameter(string theName, ParameterInstanceRef theParameter, DeviceWrapper theDevice = null) {
			ParameterInstanceRef result = null;

			if (theParameter != null) {

                result = ETSParameter.Add(theName, theParameter);

                // Values are applied only when the parameter is active and named, and Add returned
                // null or this same instance. Any other returned instance leaves the counts
                // untouched.
                if (theParameter.IsActive &&
                    !String.IsNullOrEmpty(theName) &&
                    (result == null || result == theParameter)) {

                    // Init EtsInputController instance
                    if (theName.Equals(ETSParameters.NORM_PARAM_DESCRIPTION)) {
                        if (theParameter.Value != null) Description = theParameter.Value as String;
                    }
                    else if (theName.Equals(ETSParameters.NORM_PARAM_PB_NUMBUTTONS)) {
                        // Goes through the public setter, so before InitProperties has run the
                        // count is stored but the list is not resized.
                        if (theParameter.Value != null) NumberOfButtons = Convert.ToInt32(theParameter.Value);
                    }
                    else if (theName.Equals(ETSParameters.NORM_PARAM_PB_NUMINST)) {
                        if (theParameter.Value != null) NumberOfInstances = Convert.ToInt32(theParameter.Value);
                    }
                }
			}
			return result;
		}

		/// <summary>
		/// Get the item index according to the ETS default order (KNXProd XML)
		/// </summary>
		/// <param name="theItemsNum">Current item number</param>
		/// <returns>Return the instance index</returns>
		public override int EtsInstanceNumber(int theItemsNum) {
			// Items are key-major, so the instance is the item number modulo the instance count:
			// with 3 instances, item 7 gives 1. With 0 or 1 instance every item maps to 0.
			return (NumberOfInstances > 1) ? theItemsNum % NumberOfInstances : 0;
		}

        public override void InitProperties() {
            var parameter = ETSParameter[ETSParameters.NORM_PARAM_DESCRIPTION];
            if (parameter != null && parameter.IsActive && parameter.Value != null) {
				Description = parameter.Value as String;
			}

            parameter = ETSParameter[ETSParameters.NORM_PARAM_PB_NUMBUTTONS];
            if (parameter != null && parameter.IsActive && parameter.Value != null) {
                NumberOfButtons = Convert.ToInt32(parameter.Value);
			}

            parameter = ETSParameter[ETSParameters.NORM_PARAM_PB_NUMINST];
            if (parameter != null && parameter.IsActive && parameter.Value != null) {
                NumberOfInstances = Convert.ToInt32(parameter.Value);
			}

			// On the first call the old counts are made equal to the current ones.
			// AdjustInstanceCount then skips its remap branch and only pads the list with
			// unassigned items. The setter calls above did nothing to the list because
			// mInitialized was still false.
			if (!mInitialized) {
                mInitialized = true;
                mOldNumberOfButtons = mNumberOfButtons;
                mOldNumberOfInstances = mNumberOfInstances;
                this.AdjustInstanceCount();
			}
		}

        /// <summary>
        /// Zeros both counts but leaves the old counts, mInitialized and mItems as they are.
        /// </summary>
        public override void Init() {
            base.Init();
            mNumberOfButtons = 0;
			mNumberOfInstances = 0;
			NotifyPropertyChanged("NumberOfButtons");
			NotifyPropertyChanged("NumberOfInstances");
		}

		public override XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc) {

			var el = base.ToXml(theDevice, doc);

			int fold = 0;
            fold = mNumberOfButtons;
			var attr = doc.CreateAttribute("fold");
			attr.Value = fold.ToString();
			el.Attributes.Append(attr);

            attr = doc.CreateAttribute("noi");
			attr.Value = mNumberOfInstances.ToString();
			el.Attributes.Append(attr);

			XmlElement ifaces = doc.CreateElement("Instances");
			// At most instances × buttons × 2 items are written, e.g. 16 for 2 instances and 4
			// buttons. Null slots are skipped, so fewer may appear.
			var linms = Math.Min(mItems.Count, mNumberOfInstances * mNumberOfButtons * 2);
			for (int i = 0; i < linms; ++i) {
				var instance = mItems[i];
				if (instance != null) {
					ifaces.AppendChild(instance.ToXml(theDevice, doc));
				}
			}
			el.AppendChild(ifaces);

			return el;
		}

		public override void InitWithXml(DeviceWrapper theDevice, XmlElement theElement) {

			// Fallbacks for a missing or invalid attribute: the current instance count or 1, and
			// the current button count or DEFAULT_BTN_FOLD.
			var inst = (mNumberOfInstances == 0) ? 1 : mNumberOfInstances;
			var fold = (mNumberOfButtons   == 0) ? DEFAULT_BTN_FOLD : mNumberOfButtons;

			base.InitWithXml(theDevice, theElement);

			var attr = theElement.Attributes["fold"];
			UInt16 tmpUInt16; 
			// fold is accepted only from 1 to MAX_BTN_FOLD.
			if (attr != null && !String.IsNullOrEmpty(attr.Value) && 
				UInt16.TryParse(attr.Value, out tmpUInt16) && tmpUInt16 > 0 && tmpUInt16 <= MAX_BTN_FOLD) {
				fold = tmpUInt16;
			}

			attr = theElement.Attributes["noi"];
			UInt16  value; 
			if (attr != null && !String.IsNullOrEmpty(attr.Value) && 
				UInt16.TryParse(attr.Value, out value) && value > 0 && value < MAX_ETS_INSTANCES) {
				inst = value;
			}

			// Fields are set directly, so the old counts stay as they were and AdjustInstanceCount
			// does not run. WriteBackEtsParameter at the end syncs the old counts for each
			// parameter it finds.
			mNumberOfInstances = inst;
			mNumberOfButtons = fold;

            int i=0, maxItems = inst * fold * 2;

            // Controller instances
            foreach (XmlElement el in theElement.ChildNodes) {
				if (el.Name.Equals("Instances", StringComparison.InvariantCultureIgnoreCase) &&
                    el.HasChildNodes) {

                    // Instances definition
                    foreach (XmlElement el2 in el.SelectNodes("EtsInstance")) {
                        // Existing items are reinitialized in place by position, and new ones are
                        // added only while the list is below maxItems. The counter i keeps running
                        // across several Instances elements.
                        if (mItems.Count > i) {
                            mItems[i].InitWithXml(theDevice, el2);
                        }
                        else if (mItems.Count < maxItems) {
                            mItems.Add(new EtsInstance(theDevice, el2, this));
                        }
                        ++i;
                    }
				}
			}
            // The list always ends at exactly maxItems; missing items are created fresh and
            // numbered by their position.
            while (mItems.Count > maxItems) { mItems.RemoveAt(mItems.Count-1); }
            while (mItems.Count < maxItems) {
                mItems.Add(new EtsInstance(this, mItems.Count, DevInputInstance.InstanceEnumType.PushButton));
            }

			NotifyPropertyChanged("NumberOfInstances");
			NotifyPropertyChanged("NumberOfButtons");

            // Update ETS parameter
            WriteBackEtsParameter();
		}
        
		public override void Dispose() {
			base.Dispose();
		}

        /// <summary>
        /// Coded number of buttons
        /// </summary>
        public override void SetCodedInstanceCount(byte theCode) {
            // The low nibble is the button count and the high nibble is the instance count, so
            // 0x24 gives 4 buttons and 2 instances. A zero nibble or an unchanged pair leaves
            // everything as it is.
            int buttons = theCode & 0x0F;
            int instances = (theCode>>4) & 0x0F;

            if (buttons == 0 || instances == 0 || (mNumberOfButtons == buttons && mNumberOfInstances == instances)) {
                return;
            }

			// The internal setters record the old counts without resizing, so AdjustInstanceCount
			// below sees both new values at once.
			InternNumOfButtons = buttons;
            InternNumOfInstances = instances;

            // Refresh items list
            this.AdjustInstanceCount();

            NotifyPropertyChanged("NumberOfButtons");
			NotifyPropertyChanged("NumberOfInstances");
            WriteBackEtsParameter();
        }

		/// <returns>true if the changes have been permitted false otherwise (restore the parameter previous state)</returns>
		protected override bool EtsParameters_OnPropertyChanged(object sender, ValueChangedEventArgs e) {

			var param = e.Parameter;
            var paramName = Utils.ExtractParamName(param);

            // Apply new values
			if (paramName.Equals(ETSParameters.NORM_PARAM_DESCRIPTION)) {
				Description = (param.Value != null) ? param.Value.ToString() : "";

			} else if (paramName.Equals(ETSParameters.NORM_PARAM_PB_NUMBUTTONS)) {
                // Convert.ToInt32 turns a null value into 0, which the setter ignores.
                NumberOfButtons = Convert.ToInt32(param.Value);
			}
            else if (paramName.Equals(ETSParameters.NORM_PARAM_PB_NUMINST)) {
                NumberOfInstances = Convert.ToInt32(param.Value);
            }

            // Returns true in every case, so no parameter change is refused.
            return true;
		}

        /// <summary>
        /// Scans the key's first new-instances items of the old list (from position old-instances
        /// × key) backwards for the last item not commissioned beyond NotAssigned, and returns its
        /// offset, which is the instance it keeps under the new count. Returns 255 when the start
        /// is past the end or nothing matches. The incoming instance number is overwritten.
        /// </summary>
        private int findFreeInstanceIndex(int theOldKeyNum, int theInstanceNum) {
            int result = Byte.MaxValue;

            int itemsCount = mItems.Count;
            // The old items for a key start at old instances × key. With 3 old instances, 2 new
            // and key 1, items 4 and then 3 are checked. The first one with a flag at or below
            // NotAssigned gives its offset.
            int ipi = mOldNumberOfInstances * theOldKeyNum;

            // Newold index
            if (ipi < itemsCount) {
                theInstanceNum = Math.Min(mNumberOfInstances, itemsCount - ipi);

                while (--theInstanceNum >= 0) {
                    if (mItems[ipi + theInstanceNum].CommissionFlag <= ControllerItem.CommissioningFlag.NotAssigned) {
                        result = theInstanceNum;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Only a change in instance count needs remapping. With the key-major layout, a change in
        /// button count only adds or drops keys at the tail, and the pad and trim loops below
        /// handle that.
        /// </summary>
        private void AdjustInstanceCount() {
            bool prop_changed = false;
            int itemsCount = mNumberOfInstances * mNumberOfButtons * 2;
            int oldCount = mOldNumberOfInstances * mOldNumberOfButtons * 2;

            if (mInitialized && itemsCount > 0) {

                // Check if old file is compatible
                if (oldCount > 0 && mOldNumberOfInstances != mNumberOfInstances) {
                    prop_changed = true;

                    var etmp = new IEtsInput[itemsCount];
                    for (int i=0; i<mItems.Count; ++i) {
                        var item = mItems[i];
                        // Only items commissioned beyond NotAssigned are carried over. All others
                        // are dropped here and recreated as unassigned below.
                        if (item != null && item.CommissionFlag > ControllerItem.CommissioningFlag.NotAssigned) {
                            // Old item i is key i / old instances and instance i % old instances.
                            // With 3 old and 2 new instances, item 7 is key 2, instance 1, and
                            // moves to 1 + 2 × 2 = 5. Item 8 is instance 2, so
                            // findFreeInstanceIndex picks an offset in the old list: offset 0
                            // gives slot 4.
                            var instNum  = i % mOldNumberOfInstances;
                            var keyNum = i / mOldNumberOfInstances;

                            var idx = ((instNum < mNumberOfInstances) ? instNum : findFreeInstanceIndex(keyNum, instNum)) + mNumberOfInstances * keyNum;
                            // An item whose target slot is out of range or already taken is
                            // dropped, and its linked item is unlinked first.
                            if (idx < itemsCount && etmp[idx] == null) {
                                etmp[idx] = item;
                            }
                            else {
                                // Unlink associated object if exists
                                if (item is EtsInstance && ((EtsInstance)item).LinkedItem != null) {
                                    ((EtsInstance)item).LinkedItem.Unlink();
                                }
                            }
                        }
                    }

                    // Valid addresses
                    mItems.Clear();
                    // Every slot not filled by a carried-over item gets a new unassigned item
                    // numbered by that slot.
                    for (int n=0; n<etmp.Length; ++n) {
                        if (etmp[n] == null) {
                            etmp[n] = new EtsInstance(this, n, EtsInstance.ETS_ADDR_UNASSIGNED, DevInputInstance.InstanceEnumType.PushButton);
                        }
                        mItems.Add(etmp[n]);
                    }
                }

                while (mItems.Count < itemsCount) { 
                    mItems.Add(new EtsInstance(this, mItems.Count, EtsInstance.ETS_ADDR_UNASSIGNED, DevInputInstance.InstanceEnumType.PushButton)); 
                    prop_changed = true;
                }

                // Trimming works from the end and unlinks each removed item's linked object.
                while (mItems.Count > itemsCount) {
                    // Unlink associated object if exists
                    if (mItems[mItems.Count-1] is EtsInstance && ((EtsInstance)mItems[mItems.Count-1]).LinkedItem != null) {
                        ((EtsInstance)mItems[mItems.Count-1]).LinkedItem.Unlink();
                    }
                    mItems.RemoveAt(mItems.Count-1);
                    prop_changed = true;
                }

                // Refresh new instance numbers
                if (prop_changed) {
                    // Every item is told its position may have changed, since a remap or resize
                    // can shift instance and key numbers.
                    foreach (EtsInstance i in mItems) { i.NotifyPositionChanged(); }
                }
            }
        }

        /// <summary>
        /// Pushes the current counts into the ETS parameters. For each parameter found, the old
        /// count is set equal to the current one, so the next change is compared against what was
        /// written. mIgnoreParameterChanging is raised for the duration and cleared in finally. Any
        /// exception from the writes is discarded, and the old counts it skips keep their previous
        /// values.
        /// </summary>
        private void WriteBackEtsParameter() {
			mIgnoreParameterChanging = true;
			try {
                var etsParam = ETSParameter[ETSParameters.NORM_PARAM_PB_NUMBUTTONS];
                if (etsParam != null) {
                    etsParam.Value = mNumberOfButtons;
                    mOldNumberOfButtons = mNumberOfButtons;
                }

                etsParam = ETSParameter[ETSParameters.NORM_PARAM_PB_NUMINST];
                if (etsParam != null) {
                    etsParam.Value = mNumberOfInstances;
                    mOldNumberOfInstances = mNumberOfInstances;
                }
            }
            catch { }
            finally { mIgnoreParameterChanging = false; }
		}

		#endregion

	}
}
