/*
 * Describes pending split or merge actions on boundary values. Each subclass constructor sets
 * m_type, so callers can check PreActionType before casting to the concrete class.
 */
namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	/// <summary>
	/// Summary description for PreActionBase.
	/// </summary>
	public abstract class PreActionBase
	{
		protected PreActionTypes m_type;
		public PreActionTypes PreActionType
		{
			get
			{
				return m_type;
			}
		}

		
	}

	public class PreActionSplit:PreActionBase
	{
		//data
		protected object m_boundaryValue;
		protected IFileGroup m_fileGroup;

		/// <summary>
		/// A split carries the new boundary value together with the filegroup that was passed in.
		/// </summary>
		public PreActionSplit(object boundaryValue,IFileGroup fileGroup)
		{
			m_type=PreActionTypes.Split;
			m_boundaryValue=boundaryValue;
			m_fileGroup=fileGroup;
		}

		public object BoundaryValue
		{
			get
			{
				return m_boundaryValue;
			}
		}
		
		public IFileGroup FileGroup
		{
			get {return m_fileGroup;}
		}		
	}

	public class PreActionMerge:PreActionBase
	{
		
		//data
		protected object m_boundaryValue;

		/// <summary>
		/// A merge needs only the boundary value being merged.
		/// </summary>
		public PreActionMerge(object boundaryValue)
		{
			m_type=PreActionTypes.Merge;
			m_boundaryValue=boundaryValue;
		}

		public object BoundaryValue
		{
			get
			{
				return m_boundaryValue;
			}
		}
		
	}
}
