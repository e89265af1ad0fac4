/*
 * Overrides the view-creating Add so that any fill through this collection, FillFromQuery
 * included, produces PartitionedView items.
 */
using System.Data.SqlClient;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	/// <summary>
	/// Summary description for PartitionedViewCollection.
	/// </summary>
	internal class PartitionedViewCollection:ViewCollection,IViewCollection
	{

		public PartitionedViewCollection(Connection connection):base(connection)
		{
		}

		public override IView Add(int object_id,string name,string owner)
		{
			PartitionedView view=new PartitionedView (m_connection,object_id,name,owner);
			List.Add(view);
			return view;
		}

	}
}
