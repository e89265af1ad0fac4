/*
 * Holds one partition boundary value, renders it as a T-SQL literal, and orders two boundaries
 * with the > and < operators. ToString writes DateTime values as quoted digit strings, decimals
 * with a period separator whatever the current culture, strings quoted through
 * Common.EscapeString, and anything else through the value's own ToString. Both operators go
 * through one private compare, which picks its rule from the runtime type of the left value and
 * ranks null above any non-null value.
 */
using System;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	/// <summary>
	/// Summary description for Boundary.
	/// </summary>
	public class Boundary: IBoundary
	{
		private Object	m_value;

		public Boundary(Object val)
		{
			m_value = val;
		}

		#region IBoundary implementation
		public Object Value
		{
			get
			{
				return m_value;
			}
			set
			{
				m_value = value;
			}
		}
		#endregion

		#region Object overrides

		public override string ToString()
		{
            //Check for NULL
            if (m_value == null)
                return String.Empty;

			if(m_value.GetType() == Type.GetType("System.DateTime"))
			{
				DateTime d = (DateTime)m_value;
                
                // Year, month and day are zero-padded to 4, 2 and 2 digits with no separators,
                // then time to milliseconds, so the literal does not depend on the current
                // culture's date format.
                return String.Format("'{0:0000}{1:00}{2:00} {3:00}:{4:00}:{5:00}.{6:000}'",  
                                                d.Year,
                                                d.Month,
                                                d.Day,
                                                d.Hour,
                                                d.Minute,
                                                d.Second,
                                                d.Millisecond);
			}
			else if(m_value.GetType() == Type.GetType("System.Decimal"))
			{
				// The current culture is cloned because it can be read-only; changing the clone
				// leaves the thread's culture untouched.
				System.Globalization.CultureInfo cultureInfo = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.CurrentCulture.Clone();
				cultureInfo.NumberFormat.NumberDecimalSeparator = ".";

				return string.Format(cultureInfo, "{0}", m_value);
			}
			else if(m_value.GetType() == Type.GetType("System.String"))
			{
				return string.Format("'{0}'", Common.EscapeString((string)m_value));
			}
			return m_value.ToString();
		}

		/// <summary>
		/// Hides Object.GetType and reports the wrapped value's type, so it throws
		/// NullReferenceException when Value is null.
		/// </summary>
		public Type GetType()
		{
			return m_value.GetType();
		}
		#endregion

		#region Comparation operators overloading
		public static bool operator > (Boundary b1, Boundary b2)
		{
			return compare(b1.Value, b2.Value) > 0;
		}
		public static bool operator < (Boundary b1, Boundary b2)
		{
			return compare(b1.Value, b2.Value) < 0;
		}

		/// <summary>
		/// Returns 1 when only value1 is null and -1 when only value2 is null, so null sorts last.
		/// Integers are widened to long, e.g. short 5 against int 7 gives -1. Strings compare
		/// ignoring case, so "abc" equals "ABC". The branch is chosen by value1 alone and value2 is
		/// converted to the same kind. Two nulls or an unlisted type return 0.
		/// </summary>
		private static int compare(object value1, object value2)
		{
			int retval = 0;

			if(value1 == null && value2 != null)
				return 1;
			if(value1 != null && value2 == null)
				return -1;

			if(value1 is short || value1 is int || value1 is long)
			{
				long int64Value1 = Convert.ToInt64(value1);
				long int64Value2 = Convert.ToInt64(value2);
				retval = int64Value1 > int64Value2 ? 1 : int64Value1 < int64Value2 ? -1 : 0;
			}
			else if(value1 is string)
			{
				string str1 = value1.ToString();
				string str2 = value2.ToString();
				retval = string.Compare(str1, str2, true);
			}
			else if(value1 is DateTime)
			{
				DateTime dt1 = Convert.ToDateTime(value1);
				DateTime dt2 = Convert.ToDateTime(value2);
				retval = dt1 > dt2 ? 1 : dt1 < dt2 ? -1 : 0;
			}
			else if(value1 is decimal || value1 is double || value1 is float)
			{
				double d1 = Convert.ToDouble(value1);
				double d2 = Convert.ToDouble(value2);
				retval = d1 > d2 ? 1 : d1 < d2 ? -1 : 0;
			}
			return retval;
		}
		#endregion

		#region IBase implementation
		/// <summary>
		/// A boundary caches nothing, so there is nothing to reload.
		/// </summary>
		public void Refresh()
		{
		}
		#endregion
    }
}
