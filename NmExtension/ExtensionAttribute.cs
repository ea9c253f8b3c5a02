/*
 * Marks a class with a name, read back through Name; applies once per class and is not inherited.
 */
using System;

namespace NdisMonitor
{
	[AttributeUsage(AttributeTargets.Class ,
		AllowMultiple=false, Inherited=false)]
	public class ExtensionAttribute : Attribute 
	{
		protected string _name = "";

		public ExtensionAttribute(string name)
		{
			_name = name;
		}

		public string Name{ get { return _name; }  }
	}
}
