using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing.Design;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// Value is settable so an event handler can replace the value being read or written.
/// </summary>
public class PropertySpecEventArgs : EventArgs
{
	private PropertySpec m_property;
	private object m_val;
	public PropertySpecEventArgs(PropertySpec property, object val)
	{
		m_property = property;
		m_val = val;
	}

	public PropertySpec Property {get{return m_property;}}
	public object Value {get{return m_val;} set{m_val = value;}}
}

/// <summary>
/// Property bag that keeps its values in a table.
/// </summary>
   
public class PropertyTable : PropertyBag
	{
		/// <summary>
		/// Keyed by property name, so two specs with the same name share one entry. A missing key
		/// reads as null.
		/// </summary>
		private Hashtable propValues;

		public PropertyTable()
		{
			propValues = new Hashtable();
		}
		public object this[string key]
		{
			set {propValues[key] = value;}
			get {return propValues[key];}
		}

		/// <summary>
		/// The stored value is placed first and the handlers are raised after, so a handler can
		/// replace it.
		/// </summary>
		public override void OnGetValue(PropertySpecEventArgs e)
		{
			e.Value = propValues[e.Property.Name];
			RaiseGetValue(this, e);
		}

		/// <summary>
		/// The value is stored before the handlers run, so they see it already in the table.
		/// </summary>
		public override	void OnSetValue(PropertySpecEventArgs e)
		{
			propValues[e.Property.Name] = e.Value;
			RaiseSetValue(this, e);
		}
	}


	public class PropertySpecDescriptor
			: PropertyDescriptor
		{
			private PropertyBag bag;
			private PropertySpec item;

			public PropertySpecDescriptor(PropertySpec item, PropertyBag bag,
				string name, Attribute[] attrs)
				: base(name, attrs)
			{
				this.bag = bag;
				this.item = item;
			}

			public override Type ComponentType
			{
				// Reports the PropertySpec type, not the bag, as the component type.
				get {return item.GetType();}
			}

			public override bool IsReadOnly
			{
				// True only when ReadOnlyAttribute.Yes is among the attributes given to the
				// constructor.
				get {return Attributes.Matches(ReadOnlyAttribute.Yes); }
			}
			
			public override Type PropertyType
			{
				get
				{
					// Type.GetType returns null for a name it cannot resolve. Types outside
					// mscorlib and the calling assembly need an assembly-qualified name.
					return Type.GetType(item.DummyTypeName);
				}
			}

			public string StringValue
			{
				set {item.StringValue = value;}
				get {return item.StringValue;}
			}

			/// <summary>
			/// Returns true only when a default exists and the current value differs from it.
			/// </summary>
			public override bool CanResetValue(object component)
			{
				PropertySpec spec = (PropertySpec)item;
				if (spec.DefaultValue == null) 
					return false;
				return !object.Equals(GetValue(component), spec.DefaultValue);
			}

			/// <summary>
			/// The component argument is ignored. The value always comes from the bag.
			/// </summary>
			public override object GetValue(object component)
			{
				PropertySpecEventArgs e = new PropertySpecEventArgs(item, null);
				bag.OnGetValue(e);
				return e.Value;
			}

			public override void ResetValue(object component)
			{
				SetValue(component, item.DefaultValue);
			}

			public override void SetValue(object component, object value)
			{
				PropertySpecEventArgs e = new PropertySpecEventArgs(item, value);
				bag.OnSetValue(e);
			}

			/// <summary>
			/// A null default with a null value needs no serialization. Otherwise any difference
			/// from the default does.
			/// </summary>
			public override bool ShouldSerializeValue(object component)
			{
				object val =GetValue(component);
				PropertySpec spec = (PropertySpec)item;
				if (spec.DefaultValue == null && val == null)
					return false;
				return !object.Equals(val, spec.DefaultValue);	
			}
		}
///<summary>
/// Image editor that also records the chosen file name on the edited property.
/// </summary>
public class ImageEditorWithFileName : ImageEditor
{
	/// <summary>
	/// The base editor runs its dialog first. The chosen file name is then read from ImageEditor's
	/// private "fileDialog" field by reflection, so this depends on that field's name.
	/// </summary>
	public override object EditValue(ITypeDescriptorContext context, 
		IServiceProvider provider, object value)
	{
		PropertySpecDescriptor psd;
		//We are editing an item... We should update the property accordingly.
		System.Object image = base.EditValue (context, provider, value);
		string dir = null;

		//Forcefull calling the Type name "fileDialog"
		object [] param = new object[0];
		object fileDialog = typeof(ImageEditor).InvokeMember (
			"fileDialog",	//This is the name of the member in the private storage.
			BindingFlags.NonPublic | BindingFlags.GetField | BindingFlags.Instance,
			null, this, param, null);
		// If the field is null, the name stays null and null is written to StringValue.
		if(fileDialog != null)
			dir = (fileDialog as FileDialog).FileName;

		// Only properties shown through PropertySpecDescriptor receive the file name.
		psd = context.PropertyDescriptor as PropertySpecDescriptor;
		if (psd != null)
			psd.StringValue = dir;
		return image;
	}
}
/// <summary>
/// Exception from the CreateDelegateBridge method.
/// </summary>
[Serializable()]
public class CreateDelegateBridgeException : ApplicationException
{
	/// <summary>
	/// Constructs a new instance of this class with a specified error 
	/// message and a reference to the inner exception that is the cause of this exception. 
	/// </summary>
	public CreateDelegateBridgeException(string message, Exception inner)
		: base(message, inner)
	{}

	/// <summary>
	/// Constructs a new instance of this class with a specified error message.
	/// </summary>
	public CreateDelegateBridgeException(string message)
		: base(message)
	{}

	/// <summary>
	/// Constructs a new instance of this class.
	/// </summary>
	public CreateDelegateBridgeException()
		: base()
	{}
}
/// <summary>
/// Exception provided by the Instantiate method.
/// </summary>
[Serializable()]
public class InstantiateDelegateBridgeException : ApplicationException
{

	/// <summary>
	/// Constructs a new instance of this class with a specified error 
	/// message and a reference to the inner exception that is the cause of this exception. 
	/// </summary>
	public InstantiateDelegateBridgeException(string message, Exception inner)
		: base(message, inner)
	{}

	/// <summary>
	/// Constructs a new instance of this class with a specified error message.
	/// </summary>
	public InstantiateDelegateBridgeException(string message)
		: base(message)
	{}

	/// <summary>
	/// Constructs a new instance of this class.
	/// </summary>
	public InstantiateDelegateBridgeException()
		: base()
	{}
}
/// <summary>
/// Holds PropertySpecs and shows them to a PropertyGrid as properties, each through a
/// PropertySpecDescriptor; the values are read and written through OnGetValue and OnSetValue.
/// </summary>
public class PropertyBag : ICustomTypeDescriptor
{
	private ArrayList m_properties = new ArrayList();

	public event PropertySpecEventHandler GetValue;
	public event PropertySpecEventHandler SetValue;

	public ArrayList Properties
	{
		get {return m_properties;}
	}

	protected void RaiseGetValue(object sender, PropertySpecEventArgs e)
	{
		if (GetValue != null)
			GetValue(sender, e);
	}

	protected void RaiseSetValue(object sender, PropertySpecEventArgs e)
	{
		if (SetValue != null)
			SetValue(sender, e);
	}

	public virtual void OnGetValue(PropertySpecEventArgs e)
	{
		RaiseGetValue(this, e);
	}

	public virtual void OnSetValue(PropertySpecEventArgs e)
	{
		RaiseSetValue(this, e);
	}

	public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
	{
		ArrayList descriptors = new ArrayList();
		foreach (PropertySpec spec in m_properties)
		{
			ArrayList attrs = new ArrayList();
			if (spec.Description != null)
				attrs.Add(new DescriptionAttribute(spec.Description));
			if (spec.DefaultValue != null)
				attrs.Add(new DefaultValueAttribute(spec.DefaultValue));
			if (spec.EditorTypeName != null)
				attrs.Add(new EditorAttribute(spec.EditorTypeName, typeof(UITypeEditor)));
			if (spec.ConverterTypeName != null)
				attrs.Add(new TypeConverterAttribute(spec.ConverterTypeName));
			if (spec.Attributes != null)
				attrs.AddRange(spec.Attributes);
			descriptors.Add(new PropertySpecDescriptor(spec, this, spec.Name, (Attribute[])attrs.ToArray(typeof(Attribute))));
		}
		return new PropertyDescriptorCollection((PropertyDescriptor[])descriptors.ToArray(typeof(PropertyDescriptor)));
	}

	public PropertyDescriptorCollection GetProperties()
	{
		return GetProperties(new Attribute[0]);
	}

	public AttributeCollection GetAttributes() {return TypeDescriptor.GetAttributes(this, true);}
	public string GetClassName() {return TypeDescriptor.GetClassName(this, true);}
	public string GetComponentName() {return TypeDescriptor.GetComponentName(this, true);}
	public TypeConverter GetConverter() {return TypeDescriptor.GetConverter(this, true);}
	public EventDescriptor GetDefaultEvent() {return TypeDescriptor.GetDefaultEvent(this, true);}
	public PropertyDescriptor GetDefaultProperty() {return null;}
	public object GetEditor(Type editorBaseType) {return TypeDescriptor.GetEditor(this, editorBaseType, true);}
	public EventDescriptorCollection GetEvents(Attribute[] attributes) {return TypeDescriptor.GetEvents(this, attributes, true);}
	public EventDescriptorCollection GetEvents() {return TypeDescriptor.GetEvents(this, true);}
	public object GetPropertyOwner(PropertyDescriptor pd) {return this;}
}
