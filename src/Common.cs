/*
 * Holds a GO batch-separator line and an error message, and escapes text for T-SQL by
 * bracket-quoting identifiers and doubling single quotes inside string literals.
 */
#region Using Directives

using System;

#endregion

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	/// <summary>
	/// Various string operations.
	/// </summary>
	internal class Common
	{
		public static string STR_GO    = "\r\nGO\r\n\r\n";
		public static string ERR_NEW_ONLY = "This property is writable only on new object.";

		public static string EscapeName( string name ) 
		{
			// Doubling ] keeps a closing bracket in the name from ending the quoted identifier, so
			// a]b becomes [a]]b].
			return "[" + name.Replace( "]", "]]" ) + "]";
		}
		
		public static string EscapeString( string s ) 
		{
			return s.Replace("'", "''");
		}
	}
}
