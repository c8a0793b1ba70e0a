using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// A `SOLNOTECPropertyList` is a list of items, all of which are all of the same type.
    /// 
    /// `SOLNOTECPropertyList`s may be modified dynamically as items are **added**, **removed**, or **replaced**.
    /// These changes may each be detected by the client through the CGS-DE Virtual Device.
    /// 
    /// `SOLNOTECPropertyList`s are persistently stored in the `Device State` and can be set through the `Control System`'s `SetState` function.
    /// 
    /// Supported types are:
    /// 
    /// * `string`
    /// * All `enum` types
    /// * All `struct` types that contain only other supported types
    ///    * All required fields must be non-nullable
    ///    * All fields that correspond with optional JSON properties must be nullable
    /// * `SOLNOTECProperty<>`
    /// * `SOLNOTECPropertyList<>`
    /// </summary>
    public class SOLNOTECPropertyList<T> : ICPLLCProperty
    {
        /// <summary>
        /// A function to receive verbose console messages
        /// </summary>
        /// <remarks>
        /// When testing is disabled, console messages (including errors) are invisible to the user.
        /// You can use the `onConsole` function to help debug problems while testing.
        /// 
        /// Set it to `console` or to a function
        /// 
        /// ~~~~
        /// property.onConsole = console
        /// ~~~~
        /// </remarks>
        public Action<string> onConsole
        {
            // Messages pass only while the owner reports testing, or while no owner is set yet.
            // During the first Link call the owner is still unset, so its opening message is
            // always delivered.
            get { return (owner?.isTesting ?? true) ? _onConsole : null; }
            set { _onConsole = value; }
        }
        private Action<string> _onConsole;
        /// <summary>
        /// A function to receive exceptions
        /// </summary>
        /// <remarks>
        /// Use `onException` to be notified of errors as they occur.
        /// If `onException` is unset, these errors will bubble up as exceptions to S2 and will likely stop execution.
        /// It is recommended to set `onException` before throwing any other exception
        /// which may interrupt execution while an S2 lock is held.
        /// 
        /// Set it to `console` or to a function
        /// 
        /// ~~~~
        /// property.onException = console
        /// ~~~~
        /// </remarks>
        public Action<string, Exception> onException;

        /// <summary>
        /// The property's name
        /// </summary>
        /// <remarks>
        /// The `Name` property is typically handled by `Link`.
        /// 
        /// ~~~~
        /// SOLNOTECProperty property;
        /// void Main(...)
        /// {
        /// 	property = new SOLNOTECProperty(driver, "My Property", //...);
        /// 
        /// 	console.WriteLine("Property name is " + property.Name)
        /// 	// => "Property name is My Property"
        /// }
        /// ~~~~
        /// </remarks>
        public string Name { get; set; }
        /// <summary>
        /// @exclude
        /// </summary>
        internal ICPLLCOwner owner { get; set; }
        /// <summary>
        /// @exclude
        /// </summary>
        internal ReflectedAttributeDriverEntity entity { get; set; }
        /// <summary>
		/// @exclude
		/// </summary>
		public override string ToString()
        {
            // With T = string and 3 items this gives "String[](3)".
            return String.Format("{0}[]({1})", typeof(T).Name, Count);
        }

        /// <summary>
        /// All reads and writes of the list lock syncRoot, because Add, Insert, RemoveAt and
        /// Replace can run on different threads.
        /// </summary>
        private readonly List<T> list = new List<T>();
        private readonly object syncRoot = new Object();

        /// <summary>
        /// @exclude
        /// </summary>
        public SOLNOTECPropertyList()
        {
        }
        /// <summary>
        /// Create a new SOLNOTECPropertyList and bind it to the driver.
        /// </summary>
        /// <param name="owner">
        /// Pass "`this`".  The driver presents itself to the SOLNOTECProperty as an object that implements
        /// the [ICPLLCProperty interface](IICPLLCProperty.md)
        /// </param>
        /// <param name="name">
        /// The property will be presented as this name to the client.
        /// </param>
        /// <param name="itemTypeRef">
        /// A reference to the item type definition if it can not be automatically detected.
        ///  It should usually not be required, except if _T_ is `SOLNOTECObject`.
        /// </param>
        /// <remarks>
        /// 
        /// `SOLNOTECPropertyList`s are bound to their parent Driver at creation time.  To create a `SOLNOTECPropertyList`,
        /// use the following form:
        /// 
        /// ~~~~
        /// SOLNOTECPropertyList myProperty;
        /// void Main(...)
        /// {
        /// 	myProperty = new SOLNOTECPropertyList(driver, "My Property", //...);
        /// }
        /// ~~~~
        /// </remarks>
        public SOLNOTECPropertyList(ICPLLCOwner owner, string name, string itemTypeRef = null)
        {
            // The same binding is also reachable later through the public Link overload, for lists
            // made with the parameterless constructor.
            Link(owner, name, itemTypeRef);
        }

        /// <summary>
        /// @exclude
        /// </summary>
        public void Link(ICPLLCOwner owner, string name, string range = null, string avail = null, string units = null, string typeref = null, bool prog = false, bool ui = true, bool refresh = false, string itemTypeRef = null)
        {
            // Only owner, name and itemTypeRef are used here; range, avail, units, typeref, prog,
            // ui and refresh have no effect on a list.
            Link(owner, name, itemTypeRef);
        }

        private void Link(ICPLLCOwner owner, string name, string itemTypeRef)
        {
            try
            {
                // owner may still be the previous value here, so this message follows the old
                // owner's testing flag, or always shows on the first link.
                onConsole?.Invoke("SOLNOTECPropertyList " + name + " (" + typeof(T).Name + ") ->" + itemTypeRef);

                this.owner = owner;
                Name = name;
                this.entity = this.owner?.Entity;

                // itemType and itemRef are detected from T. itemRef is the fallback when no
                // explicit itemTypeRef is passed.
                SOLNOTECEntityConvert.describe(typeof(T), out var itemType, out _, out var itemRef, out _);

                // implicitly define the type for structs (but not the primitives).
                if (this.owner != null && itemTypeRef == null)
                    SOLNOTECTypeDefinition.FromType(this.owner, typeof(T));

                // support explicit typedef reference
				// support input descriptions from typeref
				this.itemTypeReference = itemTypeRef ?? itemRef;

				// The metadata is left empty; the entity sees only the name and the list type.
				var itemPropertyMetadata = new DriverEntityLocalizedString();

                // The list is declared as a List whose items have itemType. The reference used is
                // the explicit one if given, otherwise the detected one.
                var listTypeDefinition = new DriverEntityTypeDefinition
                (
                    DriverEntityValueType.List,
                    itemType,
                    this.itemTypeReference,
                    null,
                    null,
                    null,
                    null
                );

				var propertyDefinition = new DriverEntityPropertyDefinition
                (
                    itemPropertyMetadata,
                    null,
                    listTypeDefinition, 
                    null,
                    null,
                    null,
                    null
                );

                // Clients pull the value through getValue, so a read always converts the current
                // contents rather than a cached copy.
                this.delegatePropertyInstance = new DelegatePropertyInstance
                (
                    propertyDefinition,
                    null,
                    getValue
                );
                
                // With no owner there is no entity, so the property is built but never published.
                entity?.AddProperty(entity, Name, this.delegatePropertyInstance);
            }
            catch (Exception e)
            {
                // With no onException handler the exception goes back to the caller. Otherwise it
                // is only reported and linking stops part way.
                if (onException == null) throw;
                onException?.Invoke("SOLNOTECPropertyList " + name + " link", e);
            }
        }

        /// <summary>
        /// Set by Link to the explicit item type reference or the one detected from T; it stays
        /// null if neither exists.
        /// </summary>
        internal string itemTypeReference { get; set; }
        internal DelegatePropertyInstance delegatePropertyInstance { get; set; }

        /// <summary>
        /// The number of items in the list
        /// </summary>
        public int Count
        {
            get
            {
                // The lock is reentrant, so Add can read Count while it already holds syncRoot.
                lock (this.syncRoot)
                {
                    return this.list.Count;
                }
            }
        }
        /// <summary>
        /// Get an item in the list.
        /// </summary>
		/// <param name="index">
		/// The index of the item to get
		/// </param>
        public T this [int index]
        {
            get
            {
                lock (this.syncRoot)
                {
                    // An out-of-range index throws ArgumentOutOfRangeException. This indexer has
                    // no onException handling.
                    return this.list[index];
                }
            }
        }

        /// <summary>
        /// All in the list as an enumerable
        /// </summary>
        /// <remarks>
        /// Setting the property value replaces all the items with new items.  It is ***much*** more efficient
        /// to create all the items up front and to replace the whole list at once, especially if you are building
        /// the the list from a larger number of items.
        /// 
        /// When replacing all the items it is ***MUCH*** more efficient to create all the items up front and to do a bulk operation.
        /// eg.
        /// 
        /// ~~~~
        ///  myPropertyList.Value = aBunchOfItems.ToList();
        /// ~~~~
        /// </remarks>
        public IEnumerable<T> Value
        {
            get
            {
                lock (this.syncRoot)
                {
                    // A copy is returned, so callers can enumerate it while other threads change
                    // the list.
                    return new List<T>(this.list);
                }
            }
            set
            {
                try
                {
                    onConsole?.Invoke("SOLNOTECPropertyList " + Name + " SetAll");
                    lock (this.syncRoot)
                    {
                        // A null value leaves the list empty rather than throwing.
                        this.list.Clear();

                        if (value != null)
                            this.list.AddRange(value);
                    }
                    // Sent after the lock is released. A full-list update is sent instead of
                    // per-item changes, which is why bulk replacement is cheaper.
                    entity?.NotifyPropertyChanged(Name, listToValue());
                }
                catch (Exception e)
                {
                    if (onException == null) throw;
                    onException?.Invoke("SOLNOTECPropertyList " + Name + " SetAll", e);
                }
            }
        }

        /// <summary>
        /// Retrieve the zero-based index of the specified item in the list.
        /// </summary>
		/// <param name="item">
		/// The item to search for
		/// </param>
        public int IndexOf(T item)
        {
            lock (this.syncRoot)
            {
                return this.list.IndexOf(item);
            }
        }

        /// <summary>
        /// Add an item to the end of the list.
        /// </summary>
		/// <param name="item">
		/// The item to add
		/// </param>
        public void Add(T item)
        {
            onConsole?.Invoke("SOLNOTECPropertyList " + Name + " Add");
            lock (this.syncRoot)
            {
                // Count and Insert run under the same held lock, so no other writer can change the
                // length between reading it and inserting.
                this.Insert(Count, item);
            }
        }

        /// <summary>
        /// Insert an item at the specified zero-based index in the list.
        /// </summary>
		/// <param name="index">
		/// The zero based position in the list to insert the item
		/// </param>
		/// <param name="item">
		/// The item to insert
		/// </param>
        public void Insert(int index, T item)
        {
            try
            {
                onConsole?.Invoke(String.Format("SOLNOTECPropertyList {0} Insert -> {1}", Name, index));
                lock (this.syncRoot)
                {
                    this.list.Insert(index, item);
                }
                // Only the inserted item is converted and sent, not the whole list. A bad index
                // throws before any notification goes out.
                notifyPropertyChanged(DriverEntityValueUpdate.CreateListInsertion(index, itemToValue(item)));
            }
            catch (Exception e)
            {
                if (onException == null) throw;
                onException?.Invoke("SOLNOTECPropertyList " + Name + " Insert error", e);
            }
        }

        /// <summary>
        /// Remove the item at the specified zero-based index from the list.
        /// </summary>
		/// <param name="index">
		/// The zero based position in the list of the item to remove
		/// </param>
        public void RemoveAt(int index)
        {
            try
            {
                onConsole?.Invoke(String.Format("SOLNOTECPropertyList {0} RemoveAt -> {1}", Name, index));
                lock (this.syncRoot)
                {
                    this.list.RemoveAt(index);
                }

                // Only the index is sent. Clients must apply deletions in the same order to stay
                // in step.
                notifyPropertyChanged(DriverEntityValueUpdate.CreateDeletion(index));
            }
            catch (Exception e)
            {
                if (onException == null) throw;
                onException?.Invoke("SOLNOTECPropertyList " + Name + " RemoveAt error", e);
            }
        }
        /// <summary>
        /// Replace an item in the list at the specified zero-based index.
        /// </summary>
		/// <param name="index">
		/// The zero based position in the list of the item to replace
		/// </param>
		/// <param name="item">
		/// The new value for the item
		/// </param>
        public void Replace(int index, T item)
        {
            try
            {
                onConsole?.Invoke(String.Format("SOLNOTECPropertyList {0} Replace -> {1}", Name, index));
                lock (this.syncRoot)
                {
                    // Replacing does not change Count; an index equal to Count throws instead of
                    // appending.
                    this.list[index] = item;
                }
                notifyPropertyChanged(DriverEntityValueUpdate.Create(index, itemToValue(item)));
            }
            catch (Exception e)
            {
                if (onException == null) throw;
                onException?.Invoke("SOLNOTECPropertyList " + Name + " Replace error", e);
            }
        }
        /// <summary>
        /// Remove all items from the list.
        /// </summary>
        public void Clear()
        {
            onConsole?.Invoke("SOLNOTECPropertyList " + Name + " Clear");
            // Going through the Value setter sends one full-list update rather than one deletion
            // per item.
            this.Value = new List<T>();
        }

        private void notifyPropertyChanged(DriverEntityValueUpdate valueUpdate)
        {
			onConsole?.Invoke("SOLNOTECPropertyList " + Name + " notifyPropertyChanged");
            // The single change is wrapped in a one-element batch, which is the form the entity
            // expects for partial updates.
            this.entity?.NotifyPropertyChanged(this.Name, DriverEntityValueUpdate.Create(new[] { valueUpdate }));
        }

        private DriverEntityValue itemToValue(T item)
        {
            return SOLNOTECEntityConvert.toValue(item, SOLNOTECEntityConvert.lookupFor(this.owner));
        }

        private DriverEntityValue listToValue()
        {
            // The snapshot is taken under the lock, but conversion runs outside it, so slow
            // conversion does not block writers.
            List<T> localValue;
            lock (this.syncRoot)
            {
                localValue = new List<T>(this.list);
            }

            return SOLNOTECEntityConvert.toValue(localValue, SOLNOTECEntityConvert.lookupFor(this.owner));
        }

        /// <summary>
        /// @exclude
        /// </summary>
        protected DriverEntityValue? getValue(Object o, EntityTypeLookup l)
        {
            // Count takes the lock on its own, so the logged count may differ from the snapshot
            // returned below.
            onConsole?.Invoke(String.Format("SOLNOTECPropertyList getValue {0} -> {1}", Name, Count));

            return listToValue();
        }

        /// <summary>
        /// @exclude
        /// 
		/// Only valid at runtime. 
        /// </summary>
        public void Remove()
        {
            // Only the published property is removed; the items stay in memory and Link can
            // publish them again.
            entity?.RemoveProperty(Name);
        }
    }
}
