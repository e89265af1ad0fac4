/*
 * Static helpers that read a string from the assembly's embedded resources and test whether a
 * database value is null.
 */
using System;
using System.Data.SqlTypes;
using System.Resources;
using System.Reflection;
using System.IO;


namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	/// <summary>
	/// Summary description for Utils.
	/// </summary>
	public class Utils
	{
          /// <summary>
          /// Looks for a resource named after the executing assembly plus ".Resources.resources".
          /// Returns null when that stream is missing, the key is absent, or the value is not a
          /// string.
          /// </summary>
          public static string GetStringFromResources(String _sResourceName)
          {
               Assembly executingAssembly = Assembly.GetExecutingAssembly();
               String resourcefileUsed = null;
               string resourceName = executingAssembly.GetName().Name + ".Resources.resources";
               Stream manifestResourceStream = executingAssembly.GetManifestResourceStream(resourceName);
               if (manifestResourceStream != null)
               {
                    ResourceSet resourceSet = new ResourceSet(manifestResourceStream);
                    resourcefileUsed = resourceSet.GetObject(_sResourceName) as String;
               }
               return resourcefileUsed; 
          }

        /// <summary>
        /// True for a null reference, DBNull.Value, or a SqlTypes value whose IsNull is set, so
        /// SqlInt32.Null counts as null while 0 does not.
        /// </summary>
        public static bool ValueIsNull(object value)
        {
            if (value == null) return true;
            if (value == DBNull.Value) return true;

            System.Data.SqlTypes.INullable nullible = value as System.Data.SqlTypes.INullable;
            
            return nullible != null && nullible.IsNull;
        }

	}
}
