// Stand-in for Crestron's SDK (Crestron.DeviceDrivers.SDK.EntityModel): driver entities, their property table,
// change notification to the host, sub-controllers and managed devices.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
	public interface IComponentLogger
	{
	}

	public static class BaseDevice
	{
	}

	// a property the host reads by calling its getter
	public class DelegatePropertyInstance
	{
		private readonly DriverEntityPropertyDefinition definition;
		private readonly DriverEntityPropertyMetadata metadata;
		private readonly Func<object, EntityTypeLookup, DriverEntityValue?> getValue;

		public DelegatePropertyInstance(DriverEntityPropertyDefinition definition, DriverEntityPropertyMetadata metadata, Func<object, EntityTypeLookup, DriverEntityValue?> getValue)
		{
			this.definition = definition;
			this.metadata = metadata;
			this.getValue = getValue;
		}

		internal DriverEntityValue? GetValue(object instance)
		{
			return this.getValue(instance, null);
		}
	}

	// what the host sees of an entity: the value of each of its properties
	public class DriverEntityState
	{
		internal DriverEntityState(IDictionary<string, DriverEntityValue> propertyValues)
		{
			PropertyValues = propertyValues;
		}

		public IDictionary<string, DriverEntityValue> PropertyValues { get; private set; }
	}

	public class BatchedPropertyTransactionScope : IDisposable
	{
		private Action end;

		internal BatchedPropertyTransactionScope(Action end)
		{
			this.end = end;
		}

		public void Dispose()
		{
			Interlocked.Exchange(ref this.end, null)?.Invoke();
		}
	}

	// holds back property notifications while a batch is open and hands them to the host when the last batch closes
	public class EntityPropertyChangeTracker
	{
		private readonly object sync = new object();
		private readonly Action<string, DriverEntityValue?> deliver;
		private readonly List<KeyValuePair<string, DriverEntityValue?>> pending = new List<KeyValuePair<string, DriverEntityValue?>>();
		private int depth;
		private bool startAsyncThread;

		internal EntityPropertyChangeTracker(Action<string, DriverEntityValue?> deliver)
		{
			this.deliver = deliver;
		}

		public BatchedPropertyTransactionScope StartBatchedUpdate(bool startAsyncThread = true)
		{
			lock (this.sync)
			{
				if (this.depth++ == 0) this.startAsyncThread = startAsyncThread;
			}
			return new BatchedPropertyTransactionScope(this.end);
		}

		internal void Notify(string name, DriverEntityValue? value)
		{
			lock (this.sync)
			{
				if (this.depth > 0)
				{
					this.pending.Add(new KeyValuePair<string, DriverEntityValue?>(name, value));
					return;
				}
			}
			this.deliver(name, value);
		}

		private void end()
		{
			List<KeyValuePair<string, DriverEntityValue?>> batch;
			bool background;
			lock (this.sync)
			{
				if (--this.depth > 0) return;
				batch = this.pending.ToList();
				this.pending.Clear();
				background = this.startAsyncThread;
			}
			if (background) ThreadPool.QueueUserWorkItem(state => flush(batch));
			else flush(batch);
		}

		private void flush(List<KeyValuePair<string, DriverEntityValue?>> batch)
		{
			foreach (KeyValuePair<string, DriverEntityValue?> change in batch) this.deliver(change.Key, change.Value);
		}
	}

	public class BaseDriverEntity : IDisposable
	{
		private readonly object sync = new object();
		private readonly Dictionary<string, KeyValuePair<object, DelegatePropertyInstance>> properties = new Dictionary<string, KeyValuePair<object, DelegatePropertyInstance>>();
		private readonly Dictionary<string, DriverEntityValue> published = new Dictionary<string, DriverEntityValue>();

		// host side: (controller id, property id, value)
		public event Action<string, string, DriverEntityValue?> PropertyChanged;

		// host side: (controller id) the properties/actions of the entity changed and are to be read again
		public event Action<string> DefinitionChanged;

		public BaseDriverEntity(string controllerId)
		{
			ControllerId = controllerId;
			PropertyChangeTracker = new EntityPropertyChangeTracker((name, value) => PropertyChanged?.Invoke(ControllerId, name, value));
		}

		public string ControllerId { get; private set; }

		public EntityPropertyChangeTracker PropertyChangeTracker { get; private set; }

		// instance: what the property's getter is called with
		public void AddProperty(object instance, string name, DelegatePropertyInstance property)
		{
			lock (this.sync) this.properties[name] = new KeyValuePair<object, DelegatePropertyInstance>(instance, property);
		}

		public void RemoveProperty(string name)
		{
			lock (this.sync)
			{
				this.properties.Remove(name);
				this.published.Remove(name);
			}
		}

		// the values published for the entity's properties, and the current value of each added property (read through its getter)
		public virtual DriverEntityState GetState()
		{
			Dictionary<string, DriverEntityValue> values;
			List<KeyValuePair<string, KeyValuePair<object, DelegatePropertyInstance>>> added;
			lock (this.sync)
			{
				values = new Dictionary<string, DriverEntityValue>(this.published);
				added = this.properties.ToList();
			}
			foreach (KeyValuePair<string, KeyValuePair<object, DelegatePropertyInstance>> property in added)
			{
				DriverEntityValue? value = property.Value.Value.GetValue(property.Value.Key);
				if (value.HasValue) values[property.Key] = value.Value;
			}
			return new DriverEntityState(values);
		}

		public void NotifyPropertyChanged(string name, DriverEntityValue? value)
		{
			lock (this.sync)
			{
				if (value.HasValue) this.published[name] = value.Value;
				else this.published.Remove(name);
			}
			PropertyChangeTracker.Notify(name, value);
		}

		// applies a list change to the published list; unpublished lists are read whole through their getter
		public void NotifyPropertyChanged(string name, DriverEntityValueUpdate update)
		{
			DriverEntityValue? value = null;
			bool isPublished, isAdded;
			KeyValuePair<object, DelegatePropertyInstance> property;
			lock (this.sync)
			{
				isPublished = this.published.TryGetValue(name, out DriverEntityValue current);
				if (isPublished) value = update.ApplyTo(current);
				isAdded = this.properties.TryGetValue(name, out property);
			}
			if (!isPublished) value = isAdded ? property.Value.GetValue(property.Key) : update.ApplyTo(null);
			NotifyPropertyChanged(name, value);
		}

		public void RaiseDefinitionChangedEvent()
		{
			DefinitionChanged?.Invoke(ControllerId);
		}

		public virtual void Dispose()
		{
			lock (this.sync)
			{
				this.properties.Clear();
				this.published.Clear();
			}
		}
	}

	public class ReflectedAttributeDriverEntity : BaseDriverEntity
	{
		// host side: the sub-controllers (paired devices) added and the ids of those removed
		public event Action<List<ConfigurableDriverEntity>, List<string>> SubControllersUpdated;

		public ReflectedAttributeDriverEntity(string controllerId) : base(controllerId)
		{
		}

		// adds the current values of the [EntityProperty] properties
		public override DriverEntityState GetState()
		{
			DriverEntityState state = base.GetState();
			foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
			{
				EntityPropertyAttribute attribute = property.GetCustomAttribute<EntityPropertyAttribute>();
				if (attribute == null || !property.CanRead) continue;
				state.PropertyValues[attribute.Id ?? property.Name] = new DriverEntityValue(property.GetValue(this));
			}
			return state;
		}

		protected DriverEntityValue CreateValueForEntries<T>(IDictionary<string, T> entries)
		{
			return new DriverEntityValue((object) entries);
		}

		protected void UpdateSubControllers(List<ConfigurableDriverEntity> added, List<string> removedIds)
		{
			SubControllersUpdated?.Invoke(added, removedIds);
		}
	}

	// a paired sub-device: its entity and configuration controller
	public class ConfigurableDriverEntity
	{
		public ConfigurableDriverEntity(string controllerId, ReflectedAttributeDriverEntity entity, IDriverConfigurationController controller)
		{
			ControllerId = controllerId;
			Entity = entity;
			Controller = controller;
		}

		public string ControllerId { get; private set; }

		public ReflectedAttributeDriverEntity Entity { get; private set; }

		public IDriverConfigurationController Controller { get; private set; }
	}

	public class PlatformManagedDevice
	{
		private readonly Enum uxCategory;
		private readonly string name;
		private readonly string manufacturer;
		private readonly string model;
		private readonly string serialNumber;

		// uxCategory: the driver's device category enum
		public PlatformManagedDevice(Enum uxCategory, string name, string manufacturer, string model, string serialNumber)
		{
			this.uxCategory = uxCategory;
			this.name = name;
			this.manufacturer = manufacturer;
			this.model = model;
			this.serialNumber = serialNumber;
		}

		public override string ToString()
		{
			return string.Format("{0} ({1}: {2} {3}, serial {4})", this.name, this.uxCategory, this.manufacturer, this.model, this.serialNumber);
		}
	}

	// serial transport: Send works once the host has handed an implementation (channel id, payload) to the controller
	public class DriverEntityTransportTxChannel
	{
		private Action<string, string> send;
		private string channelId;

		public void SetTransportImplementation(Action<string, string> send)
		{
			this.send = send;
		}

		public void UnsetTransportImplementation()
		{
			this.send = null;
		}

		public void SetChannelId(string channelId)
		{
			this.channelId = channelId;
		}

		public void Send(string payload)
		{
			Action<string, string> send = this.send;
			if (send == null) throw new InvalidOperationException("No transport implementation set");
			send(this.channelId, payload);
		}
	}
}
