/*
 * Describes one property for a property grid: its name, type name, description, default value,
 * editor and converter type names, extra attributes, a direction and a free string value.
 * PropertyBag.GetProperties turns each spec into attributes and a PropertySpecDescriptor, the
 * descriptor reports its PropertyType from DummyTypeName, and ImageEditorWithFileName stores the
 * chosen file name in StringValue.
 */
using System;
using System.ComponentModel;

public class PropertySpec  
	{
		private Attribute[] m_attributes;
		private object m_defaultValue;
		private string m_description;
		private string m_editor;
		private string m_name;		
		private string m_type;
		private string m_dummyType;		//This is a fields type that we will return as a dummy type.
		private string m_typeConverter;
		private Direction m_direction;
		private string m_stringValue;

		/// <summary>
		/// Leaves the dummy type unset and the direction at its default, In.
		/// </summary>
		public PropertySpec (string name, string type, string description,
			object defaultValue, string editor, string typeConverter)
		{
			m_name = name;		
			m_type = type;
			m_description = description;
			m_defaultValue = defaultValue;
			m_attributes = null;
			m_editor = editor;
			m_typeConverter = typeConverter;
		}

		/// <summary>
		/// Note the different argument order from the other constructor; editor and converter stay
		/// null, so GetProperties adds no EditorAttribute or TypeConverterAttribute.
		/// </summary>
		public PropertySpec (string name, string type, string dummyType, 
			object defaultValue, string description, Direction dir)
		{
			m_name = name;		
			m_type = type;
			m_dummyType = dummyType;
			m_description = description;
			m_defaultValue = defaultValue;
			m_attributes = null;
			m_direction = dir;
		}

		public Attribute[] Attributes
		{
			set {m_attributes = value;}
			get {return m_attributes;}
		}

		public string ConverterTypeName
		{
			set {m_typeConverter = value;}
			get {return m_typeConverter;}
		}

		public object DefaultValue
		{
			set {m_defaultValue = value;}
			get {return m_defaultValue;}
		}

		public string Description
		{
			set {m_description = value;}
			get {return m_description;}
		}

		public string EditorTypeName
		{
			set {m_editor = value;}
			get {return m_editor;}
		}

		public string Name
		{
			set {m_name = value;}
			get {return m_name;}
		}

		public string TypeName
		{
			set {m_type = value;}
			get {return m_type;}
		}

		public string DummyTypeName
		{
			
			set {m_dummyType = value;}
			// The first read copies TypeName into the dummy type, so a later TypeName change is
			// not seen once this has been read with a non-null type.
			get 
			{	
				//If this has not been set, assume it is a solo.
				if(m_dummyType == null)
					m_dummyType = m_type;
				return m_dummyType;
			}
		}

		/// <summary>
		/// There is no setter; only the second constructor sets this.
		/// </summary>
		public Direction Direction
		{
			get { return m_direction;}
		}

		public string StringValue
		{
			set {m_stringValue = value;}
			get {return m_stringValue;}
		}
}

/// <summary>
/// How a parameter shown in the property grid passes its value.
/// </summary>
public enum Direction
{
	In,
	Out,
	InOut
}
