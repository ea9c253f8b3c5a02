/*
 * Declares the attributes and base class that describe a parsed packet for display. A part class
 * carries a display name, and each field carries a name, an offset within its part and optional
 * size and formatting hooks named by method. The packet viewer reads these by reflection to build
 * its detail list.
 */
using System;

namespace NdisMonitor
{
	/// <summary>
	/// Definition of packet parts.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public class PartInfoAttribute : Attribute
	{
		protected string _name = "";
		public PartInfoAttribute(string name) { _name = name; }
		public string Name { get { return _name; } }
	}

	[AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
	public class FieldInfoAttribute : Attribute
	{
		/// <summary>
		/// Size -1 means unset, so the viewer falls back to FieldSizeFn or to the field value's own
		/// type.
		/// </summary>
		protected string _name = ""; protected int _offset = 0, _size = -1; protected string _printFn = null, _fieldSizeFn = null;
		public FieldInfoAttribute(string name, int offset)
		{
			_name = name; _offset = offset; 
		}
		public string Name { get { return _name; } }
		public int Offset { get { return _offset; } }
		public int Size { get { return _size; } set { _size = value; } }
		public string PrintFn { get { return _printFn; } set { _printFn = value; } }
		public string FieldSizeFn { get { return _fieldSizeFn; } set { _fieldSizeFn = value; } }
	}

	public abstract class Packet_Part
	{
		public int _length = 0;
		protected Packet_Part(int defLength) { _length = defLength; }
	}
} //End of namespace
