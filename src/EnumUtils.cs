/*
 * Returns the DescriptionAttribute text of an enum value, or the value's name when its field
 * carries none.
 */
using System.Reflection;
using System.ComponentModel;
using System;
namespace Dataglot
{
	public class EnumUtils
	{

		private EnumUtils()
		{
		}

		public static string GetDescription(Enum value)
		{
			// GetField finds no field for a value that isn't a single named member, such as an
			// undefined number or combined flags, and the fallback text is returned.
			FieldInfo fi = value.GetType().GetField(value.ToString());
			if (fi == null)
				return "Null FieldInfo, Invalid enumeration";

			DescriptionAttribute[] attributes = (DescriptionAttribute[]) fi.GetCustomAttributes(typeof(DescriptionAttribute), false);
			if (attributes.Length > 0 && attributes[0] == null)
				return "Invalid enumeration";

			return (attributes.Length > 0) ? attributes[0].Description : value.ToString();
		}
	}

}
