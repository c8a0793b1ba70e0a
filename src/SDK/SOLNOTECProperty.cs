using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// A `SOLNOTECProperty` is a single value that is either readable, writable or read-write.
    /// 
    /// `SOLNOTECProperty`s may be bound dynamically to a Virtual Device Property or Zone Property and  value modified at run time.
    /// Changes are detected on the client through the CGS-DE Virtual Device.
    /// 
    /// `SOLNOTECProperty`s may be bound as **persistent** in which case they are read and written to `Device State` through its `GetState()` and `SetState(...)`
    /// functions.
    /// 
    /// Supported types are:
    /// 
    /// * Numerics `int`, `long`, `float`, `double`
    /// * `string`
    /// * `enum` types
    /// * `bool`
    /// * `struct` types.
    ///    * All required fields must be non-nullable.
    ///    * All fields that correspond with optional JSON properties must be nullable.
    /// * `SOLNOTECRelativeRange`, `SOLNOTECRange`, `SOLNOTECAvailableValue`
    /// </summary>
    /// <typeparam name="T">
    /// Specifies the type of the property.  Supported types are:
    /// 
    /// * Numerics `int`, `long`, `float`, `double`
    /// * `string`
    /// * `enum` types
    /// * `bool`
    /// * `struct` types.
    ///    * All required fields must be non-nullable.
    ///    * All fields that correspond with optional JSON properties must be nullable.
    /// * `SOLNOTECRelativeRange`, `SOLNOTECRange`, `SOLNOTECAvailableValue`
    /// </typeparam>
    public class SOLNOTECProperty<T> : ICPLLCProperty<T>, ICPLLCProperty
    {
        /// <summary>
        /// A function to receive verbose console messages.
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
            // Console output only goes out while the owner is testing, or when there is no owner.
            // The setter stores the action either way.
            get { return (owner?.isTesting ?? true) ? _onConsole : null; }
            set { _onConsole = value; }
        }
        private Action<string> _onConsole;
        /// <summary>
        /// A function to receive exceptions.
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
        internal bool hadConsole { get; set; }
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
        internal DelegatePropertyInstance delegatePropertyInstance { get; set; }
        /// <summary>
        /// @exclude
        /// </summary>
        internal SOLNOTECProperty<DriverEntityValueRange> rangeProperty { get; set; }
        /// <summary>
        /// @exclude
        /// </summary>
        internal PropertyTypes propertyType { get; set; }
        /// <summary>
        /// @exclude
        /// </summary>
        internal T value { get; set; }
        /// <summary>
        /// @exclude
        /// </summary>
        internal string typeRef { get; set; }
        /// <summary>
        /// @exclude
        /// </summary>
        internal string itemTypeRef { get; set; }
        /// <summary>
        /// @exclude: setting the value it already holds does not notify the clients
        /// </summary>
        internal bool blockUpdate { get; set; }
        /// <summary>
        /// @exclude
        /// </summary>
		public override string ToString()
		{
			return $"Type: [{propertyType}]  Value: [{value}]";
		}

        /// <summary>
        /// @exclude
        /// </summary>
        public SOLNOTECProperty()
        {

        }
        /// <summary>
        /// Create a new SOLNOTECProperty and bind it to the driver.
        /// </summary>
        /// <param name="owner">
        /// Pass "`this`".  The driver presents itself to the SOLNOTECProperty as an object that implements
        /// the [ICPLLCProperty interface](IICPLLCProperty.md)
        /// </param>
        /// <param name="name">
        /// The property name will be presented to the client
        /// </param>
        /// <param name="range">
        /// A reference to the definition of a `SOLNOTECRange` if the property is a ranged value.
        /// </param>
        /// <param name="avail">
        /// A reference to the definition of a `SOLNOTECAvailableValue` if the property's value is from a specific list
        /// of possible _available_ values.
        /// </param>
        /// <param name="units">
        /// A units descriptor.
        /// </param>
        /// <param name="typeref">
        /// If the type can not be inferred from _T_, a reference to the type definition.
        /// </param>
		/// <param name="prog">
		/// Programmer-only property (not visible to user)
		/// </param>
		/// <param name="ui">
		/// Hidden in user interface
		/// </param>
		/// <param name="refresh">
		/// The Event Handler will not publish events for this property unless parent Feedback "RefreshAll" feedback is triggered
		/// </param>
		/// <param name="itemTypeRef">
		/// A reference to the item type definition for list properties if it can not be automatically detected.
		///  It should usually not be required, except if _T_ is `SOLNOTECObject`.
		/// </param>
        /// <remarks>
        /// `SOLNOTECProperty`s are bound to their parent Driver at creation time.  To create a `SOLNOTECProperty`,
        /// use the following form:
        /// 
        /// ~~~~
        /// SOLNOTECProperty myProperty;
        /// void Main(...)
        /// {
        /// 	myProperty = new SOLNOTECProperty(owner, "My Property", //...);
        /// }
        /// ~~~~
        /// </remarks>
        public SOLNOTECProperty(ICPLLCOwner owner, string name, string range = null, string avail = null, string units = null, string typeref = null, bool prog = false, bool ui = true, bool refresh = false, string itemTypeRef = null, string relativeRange = null, bool blockUpdate = false)
        {
            this.blockUpdate = blockUpdate;
            Link(owner, name, range, avail, units, typeref, prog, ui, refresh, itemTypeRef, relativeRange);
        }

		/// <summary>
        /// @exclude
		/// </summary>
		public void Link(ICPLLCOwner owner, string name, string range = null, string avail = null, string units = null, string typeref = null, bool prog = false, bool ui = true, bool refresh = false, string itemTypeRef = null)
        {
			// This overload passes no relative range.
			Link( owner, name, range, avail, units, typeref, prog, ui, refresh, itemTypeRef, null );
        }

        /// <summary>
        /// @exclude
        /// </summary>
		private void Link(ICPLLCOwner owner, string name, string range, string avail, string units, string typeref, bool prog, bool ui, bool refresh, string itemTypeRef, string relativeRange )
        {
            try
            {
                // Printed before owner is assigned, so the testing check uses the previous owner,
                // or none.
                onConsole?.Invoke("SOLNOTECProperty " + name + " link");
                
                this.owner = owner;
                Name = name;
                
                if (this.owner != null)
                    this.entity = this.owner.Entity;

				this.typeRef     = typeref;
				this.itemTypeRef = itemTypeRef;
                // Captured once: setting onConsole after Link does not make conversion errors
                // print.
                this.hadConsole = (onConsole != null);

				propertyType = SOLNOTECGetType.getPropertyType<T>();
                onConsole?.Invoke(String.Format("SOLNOTECProperty {0} {1}", name, propertyType));
                
                // datatypes
                var valueType = DriverEntityValueType.Unknown;
                var itemType = DriverEntityValueType.Unknown;

				var typeRef = typeref;
				var itemTypeReference = itemTypeRef;

                DriverEntityValueRange propertyRange = null;
                System.Collections.Generic.ICollection <DriverEntityAvailableValue> propertyAvailableValues = null;

				// Int16, Int32 and Int64 all map to Int, and an enum travels as String with a type
				// reference.
				switch( propertyType )
				{
					case PropertyTypes.String:
						valueType = DriverEntityValueType.String;
						break;
					case PropertyTypes.Double:
						valueType = DriverEntityValueType.Double;
						break;
					case PropertyTypes.Int16:
						valueType = DriverEntityValueType.Int;
						break;
					case PropertyTypes.Int32:
						valueType = DriverEntityValueType.Int;
						break;
					case PropertyTypes.Int64:
						valueType = DriverEntityValueType.Int;
						break;
					case PropertyTypes.Boolean:
						valueType = DriverEntityValueType.Boolean;
						break;
					case PropertyTypes.DriverEntityValueRange:
						valueType = DriverEntityValueType.Range;
						break;
				    case PropertyTypes.DriverEntityValueRelativeRange:
						valueType = DriverEntityValueType.RelativeRange;
						break;
					// This classification is only given to lists whose items are
					// DriverEntityAvailableValue, hence List.
					case PropertyTypes.DriverEntityAvailableValue:
						valueType = DriverEntityValueType.List;
						itemType = DriverEntityValueType.AvailableValue;
						break;
					case PropertyTypes.Enum:
						valueType = DriverEntityValueType.String;
						break;
					case PropertyTypes.Object:
						valueType = DriverEntityValueType.Object;
						break;
					case PropertyTypes.Objects:
						valueType = DriverEntityValueType.List;
						break;
				}

                if (propertyType == PropertyTypes.Enum || propertyType == PropertyTypes.Object || propertyType == PropertyTypes.Objects)
                {
                    // describe supplies the type reference and, for lists, the item type and its
                    // reference.
                    SOLNOTECEntityConvert.describe(typeof(T), out var descriptorValueType, out var descriptorList, out var descriptorTypeRef, out var descriptorItemTypeRef);

                    // implicitly define the type if this is an enum or struct and no typedef reference was supplied
                    if (this.owner != null && typeRef == null && itemTypeReference == null)
                        SOLNOTECTypeDefinition.FromType(this.owner, typeof(T));

                    // support input definitions from property type
                    if (propertyType == PropertyTypes.Objects)
                    {
                        itemType = descriptorList;
                        // An item type reference from the caller takes precedence over the
                        // described one.
                        itemTypeReference = itemTypeReference ?? descriptorItemTypeRef;
					}
					else
					{ 
						// A typeref from the caller takes precedence; otherwise an enum or object
						// falls back to its type name.
						typeRef = typeRef ?? descriptorTypeRef;
					}

                    // Only enum, object and list properties reach here. Other types keep the
                    // typeref stored above.
                    this.typeRef         = typeRef;
                    this.itemTypeRef     = itemTypeReference;
                }
	

                var metadata = new DriverEntityLocalizedString();

                if (this.entity != null)
                {
                    // Range and available values are looked up by property name in the entity's
                    // current state. A name not yet present leaves them null, so the properties
                    // they refer to must be created first.
                    if (!String.IsNullOrEmpty(range) && this.entity.GetState().PropertyValues.ContainsKey(range))
                    {
                        propertyRange = this.entity.GetState().PropertyValues[range].GetValueAs<DriverEntityValueRange>();
                    }

                    if (!String.IsNullOrEmpty(avail) && this.entity.GetState().PropertyValues.ContainsKey(avail))
                        propertyAvailableValues = this.entity.GetState().PropertyValues[avail].GetValueAsList<DriverEntityAvailableValue>();
                }
                // With a type reference, no inline definition is sent, so units, range and item
                // type do not travel with it; the host resolves the type by reference.
                var valueTypeDefinition = typeRef == null ? new DriverEntityTypeDefinition
                (
                    valueType,
                    itemType,
                    itemTypeReference,
                    propertyRange,
                    units,
                    propertyAvailableValues,
                    null
				) : null;
				
                var propertyDefinition = new DriverEntityPropertyDefinition
                (
                    metadata,
					typeRef,
                    valueTypeDefinition,
                    range,
					relativeRange,
					null,
                    avail
                );

                // Metadata is sent only when at least one flag is true; ui defaults to true, so it
                // is usually present.
                var propertyMetadata = prog || ui || refresh ? new DriverEntityPropertyMetadata(prog, ui, refresh) : null;

				this.delegatePropertyInstance = new DelegatePropertyInstance
				(
					propertyDefinition,
					propertyMetadata,
					getValue
				);

				// Added last, after the definition is complete. An exception before this point
				// leaves the property unregistered.
				entity?.AddProperty(entity, Name, this.delegatePropertyInstance);
            }
            catch (Exception e)
            {
                // Without onException the exception reaches the caller. With it, Link ends quietly
                // and the property may be left unregistered.
                if (onException == null) throw;
                onException?.Invoke("SOLNOTECProperty " + name + " link", e);
            }
        }

        /// <summary>
        /// The current value of the property
        /// </summary>
        /// <remarks>
        /// Set the `Value` to change the property for external clients.
        /// 
        /// When the `Value` is changed, the new value **may then be observed** by external clients on both the C# and JavaScript interfaces.
        /// 
        /// ~~~~
        /// SOLNOTECProperty isPowered;
        /// void Main(...)
        /// {
        ///     isPowered = new SOLNOTECProperty(this, "Is Powered", SOLNOTECGetType.CValueTypes.Boolean);
        /// 
        ///     console.WriteLine("Initial state is " + isPowered.Value);
        ///     //-> false
        /// 
        ///     isPowered.Value = true;
        ///     console.WriteLine("isPowered: " + isPowered.Value);
        ///     //-> true
        /// }
        /// ~~~~
        /// </remarks>
        public T Value
        {
            get { return this.value; }
            set
            {
                try
                {
                    onConsole?.Invoke(String.Format("SOLNOTECProperty {0} set -> {1}", Name, value));
                    // With blockUpdate, an equal value returns before storing or notifying;
                    // without it, every assignment notifies. Equals compares value types and
                    // strings by value, and most classes by reference.
                    if (blockUpdate && Equals(this.value, value)) return;
                    this.value = value;
                    // A null value converts to no value, and that is what clients are notified
                    // with.
                    var property = SOLNOTECGetType.getDriverEntityValue<T>(owner, propertyType, this.value, Name, hadConsole);
                    onConsole?.Invoke(String.Format("SOLNOTECProperty {0} set -> {1}", Name, property));
                    this.entity?.NotifyPropertyChanged(Name, property);
                }
                catch (Exception e)
                {
                    if (onException == null) throw;
                    onException?.Invoke("SOLNOTECProperty " + Name + " SetAll", e);
                }
            }
        }

        /// <summary>
        /// @exclude
        /// </summary>
        protected DriverEntityValue? getValue(Object o, EntityTypeLookup l)
        {
			// format complex property values, but leave simple property values (int, string, bool) unchanged.
			onConsole?.Invoke("SOLNOTECProperty " + Name + " getValue (" + typeRef + " " + itemTypeRef + ")");

            // The stored value is converted on each read.
            return SOLNOTECGetType.getDriverEntityValue<T>(owner, propertyType, this.value, Name, hadConsole);
		}

        /// <summary>
        /// Remove the property from the client interface.
        /// 
        /// Only valid at runtime. 
        /// </summary>
        public void Remove()
        {
            // Removal goes by Name, so changing Name after Link makes this miss the registered
            // property.
            entity?.RemoveProperty(Name);
        }
    }
}
