/*
 * Wraps one entity value of type T with its label and, optionally, a numeric range, a list of
 * allowed strings, persistence and a sequence action. Range and allowed values are normally set
 * before establishProperties, which publishes the label, range and list, plus a value property
 * bound to them. updateRange and updateAvailable later republish those and rebuild the value
 * property so its bindings change. Values set through the published action pass through
 * handleValue, which stores, publishes, persists and then raises onValueChanged, while setValue
 * stores the same way without raising it.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIValue<T>  : CPLLCSDKExtensionUIBase
    {
        #region Constants
        public const int totalIDs = 1;
        #endregion
        #region Events
        public Action<T> onValueChanged;
        #endregion

        #region Construction
        /// <summary>
        /// The element type serves as the initial sequence name and label until either is changed.
        /// </summary>
        public CPLLCSDKExtensionUIValue(ICPLLCOwner owner, String type, Int32 id, String prefix)
        {
            this.setOwner(owner);
            this.setElementType(type);
            this.setElementId(id);
            Prefix = prefix;
            this.SequenceName = type;
            this.Label = type;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Written only by this class and its subclasses, through storeValue, establishAttributes
        /// or retrieveAttributes.
        /// </summary>
        public T Value
        {
            get
            {
                return this.mValue;
            }
            protected set
            {
                this.mValue = value;
            }
        }

        private T mValue;
        public String Label
        {
            get
            {
                return this.mLabel;
            }
            set
            {
                this.mLabel = value;
            }
        }

        private String mLabel = String.Empty;
        public String Units
        {
            get
            {
                return this.mUnits;
            }
            set
            {
                this.mUnits = value;
            }
        }

        private String mUnits;
        public String SequenceName
        {
            get
            {
                return this.mSequenceName;
            }
            set
            {
                this.mSequenceName = value;
            }
        }

        private String mSequenceName;
        public Boolean hasSequence
        {
            get
            {
                return this.mHasSequence;
            }
            set
            {
                this.mHasSequence = value;
            }
        }

        /// <summary>
        /// Sequence and persistence are both on by default; turn them off before establishActions
        /// or establishAttributes respectively to skip them.
        /// </summary>
        private Boolean mHasSequence = true;
        public Boolean hasSave
        {
            get
            {
                return this.mHasSave;
            }
            set
            {
                this.mHasSave = value;
            }
        }

        private Boolean mHasSave = true;
        public String prLabel
        {
            get
            {
                return this.pr(sfLabel);
            }
        }
        public String prValue
        {
            get
            {
                return this.pr(sfValue);
            }
        }
        public String prRange
        {
            get
            {
                return this.pr(sfRange);
            }
        }
        public String prAvailable
        {
            get
            {
                return this.pr(sfAvailable);
            }
        }
        /// <summary>
        /// The sequence action is keyed by the element's Id.
        /// </summary>
        public String acSequence
        {
            get
            {
                return this.Id;
            }
        }
        /// <summary>
        /// The persistence key combines Prefix and element id: Prefix "TS" with element id 7 gives
        /// "TS_save_id7".
        /// </summary>
        public String ioSave
        {
            get
            {
                return String.Format("{1}_save_id{0}", getElementId(), this.Prefix);
            }
        }
        #endregion
        #region Protected Properties
        /// <summary>
        /// Set by setRange; nothing in this class clears it.
        /// </summary>
        protected Boolean _hasRange
        {
            get
            {
                return this.mHasRange;
            }
            set
            {
                this.mHasRange = value;
            }
        }

        private Boolean mHasRange;
        /// <summary>
        /// True only while the last list passed to setAvailable was non-empty.
        /// </summary>
        protected Boolean _hasAvailable
        {
            get
            {
                return this.mHasAvailable;
            }
            set
            {
                this.mHasAvailable = value;
            }
        }

        private Boolean mHasAvailable;
        protected T _min
        {
            get
            {
                return this.mMin;
            }
            set
            {
                this.mMin = value;
            }
        }

        private T mMin;
        protected T _max
        {
            get
            {
                return this.mMax;
            }
            set
            {
                this.mMax = value;
            }
        }

        private T mMax;
        protected T _step
        {
            get
            {
                return this.mStep;
            }
            set
            {
                this.mStep = value;
            }
        }
        private T mStep;
        protected List<String> _available
        {
            get
            {
                return this.mAvailable;
            }
            set
            {
                this.mAvailable = value;
            }
        }

        private List<String> mAvailable = new List<String>();
        #endregion
        #region Base Methods

        public override void Dispose()
        {
            onConsole?.Invoke(Id + " --> [" + getElementType() + "] [Dispose]");
        }

        /// <summary>
        /// Stores the range locally only; call it before establishProperties, or use updateRange
        /// afterwards to publish it.
        /// </summary>
        public void setRange(T min, T max, T step)
        {
            this.onConsole?.Invoke(String.Format("{0} --> [{1}] [setRange] min = {2} max = {3} step = {4}", this.Id, this.getElementType(), min, max, step));
            this._hasRange = true;
            this._min = min;
            this._max = max;
            this._step = step;
        }

        /// <summary>
        /// Publishes the new range. If the value property exists, it is removed and re-added so it
        /// binds to the new range (and to the list when one is set), and the current Value is
        /// restored onto it.
        /// </summary>
        public void updateRange(T min, T max, T step)
        {
            this.onConsole?.Invoke(String.Format("{0} --> [{1}] [updateRange] min = {2} max = {3} step = {4}", this.Id, this.getElementType(), min, max, step));
            this.setRange(min, max, step);
            this.setProperty<DriverEntityValueRange>(this.prRange, this.createRange());
            if (!this.getOwner().Properties.ContainsKey(this.prValue))
            {
                return;
            }
            this.removeProperty(this.prValue);
            this.addProperty<T>(this.prValue, this.prRange, this._hasAvailable ? this.prAvailable : null).Value = this.Value;
        }

        /// <summary>
        /// Copies the values, so later changes to the caller's collection have no effect; an empty
        /// list turns the available binding off.
        /// </summary>
        public void setAvailable(IEnumerable<String> values)
        {
            this.onConsole?.Invoke(this.Id + " --> [" + this.getElementType() + "] [setAvailable]");
            this._available = new List<String>(values);
            this._hasAvailable = this._available.Count != 0;
        }

        /// <summary>
        /// Publishes only if establishProperties added the available property, which needs a
        /// non-empty list at that time; otherwise only local state changes. Each string becomes
        /// both value and label, and the value property is then rebuilt as in updateRange.
        /// </summary>
        public void updateAvailable(IEnumerable<String> values)
        {
            this.onConsole?.Invoke(this.Id + " --> [" + this.getElementType() + "] [updateAvailable]");
            this.setAvailable(values);
            if (!this.getOwner().Properties.ContainsKey(this.prAvailable))
            {
                return;
            }
            List<DriverEntityAvailableValue> list = new List<DriverEntityAvailableValue>();
            foreach (String availableValue in this._available)
            {
                list.Add(CPLLCIO.CreateAvailableValue(availableValue, availableValue));
            }
            this.setProperty<IEnumerable<DriverEntityAvailableValue>>(this.prAvailable, list);
            if (!this.getOwner().Properties.ContainsKey(this.prValue))
            {
                return;
            }
            this.removeProperty(this.prValue);
            this.addProperty<T>(this.prValue, this._hasRange ? this.prRange : null, this.prAvailable).Value = this.Value;
        }

        #endregion
        #region Establish Methods
        /// <summary>
        /// Uses the current Value, default(T) unless already set, as the starting value.
        /// </summary>
        public override void establishAttributes()
        {
            this.onConsole?.Invoke(this.Id + " --> [" + this.getElementType() + "] [establishAttributes]");
            this.establishAttributes(this.Value);
        }
        /// <summary>
        /// With hasSave on, registers the saved entry with start as its default so
        /// retrieveAttributes can read it back.
        /// </summary>
        public virtual void establishAttributes(T start)
        {
            this.onConsole?.Invoke(String.Format("{0} --> [{1}] [establishAttributes] start = {2} hasSave = {3}", this.Id, this.getElementType(), start, this.hasSave));
            this.Value = start;
            if (this.hasSave)
            {
                this.addSaved<T>(this.ioSave, start);
            }
        }
        /// <summary>
        /// Replaces Value with the saved entry and falls back to the current Value.
        /// </summary>
        public override void retrieveAttributes()
        {
            this.onConsole?.Invoke(String.Format("{0} --> [{1}] [retrieveAttributes] {2}", this.Id, this.getElementType(), this.hasSave));
            if (this.hasSave)
            {
                this.Value = this.getSaved<T>(this.ioSave, this.Value);
            }
        }

        /// <summary>
        /// Range and available properties are added before the value property so the value can bind
        /// to their names; each binding stays null when its feature is off.
        /// </summary>
        public override void establishProperties()
        {
            this.onConsole?.Invoke(String.Format("{0} --> [{1}] [establishProperties] hasRange = {2} hasAvailable = {3}", this.Id, this.getElementType(), this._hasRange, this._hasAvailable));
            base.establishProperties();
            this.addProperty<String>(this.prLabel, null, null);
            String range = null;
            String available = null;
            if (this._hasRange)
            {
                range = this.prRange;
                this.addProperty<DriverEntityValueRange>(this.prRange, null, null).Value = this.createRange();
            }
            if (this._hasAvailable)
            {
                available = this.prAvailable;
                List<DriverEntityAvailableValue> list = new List<DriverEntityAvailableValue>();
                foreach (String availableValue in this._available)
                {
                    list.Add(CPLLCIO.CreateAvailableValue(availableValue, availableValue));
                }
                this.addProperty<IEnumerable<DriverEntityAvailableValue>>(this.prAvailable, null, null).Value = list;
            }
            this.addProperty<T>(this.prValue, range, available);
        }

        /// <summary>
        /// Double values pass through as they are; every other T goes through Convert.ToInt64, so
        /// Int32 values 0, 100 and 5 give a range of 0 to 100 in steps of 5. A T that Convert
        /// cannot handle throws.
        /// </summary>
        private DriverEntityValueRange createRange()
        {
            this.onConsole?.Invoke(this.Id + " --> [" + this.getElementType() + "] [createRange]");
            if (typeof(T) == typeof(Double))
            {
                return new DriverEntityValueRange(new Double?(Convert.ToDouble(this._min)), new Double?(Convert.ToDouble(this._max)), new Double?(Convert.ToDouble(this._step)));
            }
            return new DriverEntityValueRange(new Double?(Convert.ToInt64(this._min)), new Double?(Convert.ToInt64(this._max)), new Double?(Convert.ToInt64(this._step)));
        }
        /// <summary>
        /// The sequence action is removed first, so calling this again re-adds it or leaves it off
        /// according to the current hasSequence.
        /// </summary>
        public override void establishActions()
        {
            this.onConsole?.Invoke(String.Format("{0} --> [{1}] [establishActions] {2}", this.Id, this.getElementType(), this.hasSequence));
            this.addSetAction<T>(this.prValue, this.handleValue);
            this.removeAction(this.acSequence);
            if (this.hasSequence)
            {
                this.establishSequence();
            }
        }
        /// <summary>
        /// Binds the sequence to the range and available names only when those features are on, and
        /// passes Units.
        /// </summary>
        protected virtual void establishSequence()
        {
            this.onConsole?.Invoke(this.Id + " --> [" + this.getElementType() + "] [establishSequence] " + this.SequenceName);
            this.addSequenceAction<T>(this.acSequence, this.SequenceName, this.getElementType(), this.handleValue, this.Units, this._hasRange ? this.prRange : null, this._hasAvailable ? this.prAvailable : null);
        }
        #endregion
        #region UI
        public override void initializeUI()
        {
            this.onConsole?.Invoke(String.Format("{0} --> [{1}] [initializeUI] label = {2} value = {3}", this.Id, this.getElementType(), this.Label, this.Value));
            this.setProperty<String>(this.prLabel, this.Label);
            this.setProperty<T>(this.prValue, this.Value);
        }
        /// <summary>
        /// Sets Label before pushing both the label and value properties.
        /// </summary>
        public virtual void initializeUI(String label)
        {
            this.onConsole?.Invoke(this.Id + " --> [" + this.getElementType() + "] [initializeUI] " + label);
            this.Label = label;
            this.initializeUI();
        }
        /// <summary>
        /// Unlike initializeUI, only the label property is pushed.
        /// </summary>
        public void setLabel(String label)
        {
            this.onConsole?.Invoke(this.Id + " --> [" + this.getElementType() + "] [setLabel] " + label);
            this.Label = label;
            this.setProperty<String>(this.prLabel, this.Label);
        }
        #endregion
        #region State
        /// <summary>
        /// Stores and persists like handleValue but skips the isActive check and does not raise
        /// onValueChanged.
        /// </summary>
        public virtual void setValue(T value)
        {
            this.onConsole?.Invoke(String.Format("{0} --> [{1}] [setValue] value = {2}", this.Id, this.getElementType(), value));
            this.storeValue(value);
        }
        #endregion
        #region Privates
        /// <summary>
        /// Handles values set through the published action or sequence. The value is ignored while
        /// inactive; otherwise storing and the onValueChanged callback run inside one batched
        /// property update, and the callback receives the stored Value.
        /// </summary>
        protected virtual void handleValue(T value)
        {
            this.onConsole?.Invoke(String.Format("{0} --> [{1}] [handleValue] value = {2}", this.Id, this.getElementType(), value));
            if (!this.isActive)
            {
                return;
            }
            using (getOwner().Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                this.storeValue(value);
                onValueChanged?.Invoke(this.Value);
            }
        }
        /// <summary>
        /// The single place where Value changes at runtime: the property is updated first, then
        /// persisted when hasSave is on.
        /// </summary>
        protected virtual void storeValue(T value)
        {
            this.onConsole?.Invoke(String.Format("{0} --> [{1}] [storeValue] value = {2} hasSave = {3}", this.Id, this.getElementType(), value, this.hasSave));
            this.Value = value;
            this.setProperty<T>(this.prValue, this.Value);
            if (this.hasSave)
            {
                this.storeSaved<T>(this.ioSave, this.Value);
            }
        }
        #endregion
    }


}
