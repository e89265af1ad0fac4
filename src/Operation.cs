/*
 * Records one scripted step of a partitioning job: target object name, operation type, script text
 * and space estimations. Each new Operation takes the next value of a static counter shared by all
 * instances, so IDs count up from 1 across the process. Status starts as Active and changes only
 * through the internal StatusInt setter; Transactable and RequiresSpace are derived from the type
 * alone.
 */
using System;
using System.Data.SqlClient;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	public class Operation : IOperation
	{
		private string m_objectName;
		private int m_id;
		private OperationTypes m_type;
		private OperationStatuses m_status;
		private string m_script;	
		
		private IEstimationUnitCollection m_estimations;
		/// <summary>
		/// Post-increment hands the current value to the new instance: the first Operation gets 1,
		/// the second 2.
		/// </summary>
		private static int s_next_id = 1;
		
		#region IOperation implementation
		
		public Operation(string objectName, OperationTypes type, string script, IEstimationUnitCollection estimations)
		{
			m_objectName = objectName;
			m_id = s_next_id++;
			m_type = type;
			m_status = OperationStatuses.Active;
			m_script = script;
			m_estimations = estimations;
		}
		
		public string ObjectName
		{
			get		
			{
				return m_objectName;
			}
		}
		public int ID
		{
			get		
			{
				return m_id;
			}
		}

		public OperationTypes Type
		{
			get
			{
				return m_type;
			}
		}
		public OperationStatuses Status
		{
			get
			{
				return m_status;
			}
		}
		
		/// <summary>
		/// False for the four un-partition, un-align and align-via-drop types; every other type
		/// counts as transactable.
		/// </summary>
		public bool Transactable
		{
			get
			{
				return m_type != OperationTypes.UnPartition && m_type!=OperationTypes.UnPartitionViaUnalign
					&& m_type!=OperationTypes.UnAlign && m_type != OperationTypes.AlignViaDrop;
				
			}
		} 		
		/// <summary>
		/// True for exactly six types: temp-table creation or CTAS, index CTAS or creation,
		/// disabling, and align-via-temp.
		/// </summary>
		public bool RequiresSpace
		{
			get
			{
				return m_type == OperationTypes.TempTableCreate ||
					m_type == OperationTypes.TempTableCtas ||
					m_type == OperationTypes.IndexCtas ||
					m_type == OperationTypes.IndexCreate ||
					m_type == OperationTypes.Disable ||
					m_type == OperationTypes.AlignViaTemp;
					
			}
		}

		#endregion

		#region Internal members
		
		internal string Script
		{
			get
			{
				return m_script;
			}
		}

		internal OperationStatuses StatusInt
		{
			get
			{
				return m_status;
			}
			set
			{
				m_status = value;
			}
		}
		/// <summary>
		/// True whenever the operation was constructed with a non-null object name.
		/// </summary>
		internal bool IsUI
		{
			get
			{
				return m_objectName!=null;
			}
		}
		internal IEstimationUnitCollection Estimations
		{
			get
			{
				return m_estimations;
			}
		}
		#endregion Internal members

	}
}
