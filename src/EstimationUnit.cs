using System;
using System.Collections;
using System.Data.SqlClient;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	/// <summary>
	/// Единица расчета свободного пространства на файловой группе, предназначенной для использования 
	/// при реализации операции секционирования.
	/// </summary>
	public class EstimationUnit : IEstimationUnit
	{
		private IFileGroup m_filegroup;
		private long       m_requiredSpace;
		private long       m_availableSpace;
		private IList      m_disksForGrowth;

		// for partitioned tables and indexes
		private ISchemaScopedObject		m_schemaScopedObject;
		private PartitionFunctionTypes	m_functionType;
		private IColumn					m_column;
		private Boundary				m_boundary1;
		private Boundary				m_boundary2;

		// for partition scheme
		private IPartitionScheme		m_scheme;

		/// <summary>
		/// Событие генерируется при формировании очередного оператора Transact-SQL.
		/// </summary>
		public event EventHandler SqlCmdChanged;

		/// <summary>
		/// Создает экземпляр, описывающий единицу расчета свободного пространства на файловой группе,
		/// предназначенной для использования при реализации операции секционирования табллицы или индекса.
		/// </summary>
		/// <param name="filegroup">Файловая группа.</param>
		/// <param name="schemaScopedObject">Таблица или индекс.</param>
		/// <param name="functionType">Тип функции.</param>
		/// <param name="column">Столбец, по которому выполняется секционирование.</param>
		/// <param name="b1">Первый бордюр.</param>
		/// <param name="b2">Второй бордюр.</param>
		public EstimationUnit(IFileGroup filegroup, ISchemaScopedObject schemaScopedObject, 
			PartitionFunctionTypes functionType, IColumn column, Boundary b1, Boundary b2)
		{
			// -1 marks the required space as not yet computed. InitRequiredSpace treats any value
			// above -1, including 0, as already known.
			m_requiredSpace = -1;
			m_filegroup = filegroup;
			m_schemaScopedObject = schemaScopedObject;
			m_functionType = functionType;
			m_column = column;
			m_boundary1 = b1;
			m_boundary2 = b2;
		}

		/// <summary>
		/// Создает экземпляр, описывающий единицу расчета свободного пространства на файловой группе,
		/// предназначенной для использования при реализации операции секционирования схемы секционирования.
		/// </summary>
		/// <param name="filegroup">Файловая группа.</param>
		/// <param name="scheme">Схема секционирования.</param>
		/// <param name="b1">Первый бордюр.</param>
		/// <param name="b2">Второй бордюр.</param>
		public EstimationUnit(IFileGroup filegroup, IPartitionScheme scheme, Boundary b1, Boundary b2)
		{
			// Same marker as in the table/index constructor. This unit is estimated from the
			// scheme's tables and indexes.
			m_requiredSpace = -1;
			m_filegroup = filegroup;
			m_scheme = scheme;
			m_boundary1 = b1;
			m_boundary2 = b2;
		}

		/// <summary>
		/// Возвращает файловую группу.
		/// </summary>
		public IFileGroup Filegroup 
		{
			get
			{
				return m_filegroup;
			}
		}

		/// <summary>
		/// Требуемый объем свободного пространства. Если значение свойства не было установлено, то
		/// делается расчет требуемого объема свободного пространства и полученное значение возвращается.
		/// В противном случае возвращается установленное значение.
		/// </summary>
		public long RequiredSpace 
		{
			get
			{
				InitRequiredSpace();
				return m_requiredSpace;
			}
			set
			{
				m_requiredSpace = value;
			}
		}
		
		/// <summary>
		/// Возвращает общий объем доступного свободного пространства на файловой группе.
		/// </summary>
		public long AvailableSpace 
		{
			get
			{
				return m_availableSpace;
			}
			set
			{
				// Negative values are clamped, so setting -5 stores 0.
				m_availableSpace = value >= 0 ? value : 0;
			}
		}
		
		/// <summary>
		/// Перечисление используемых для расширения файловой группы свободных мест на физических дисках, 
		/// с одной стороны, и на существующих на этих дисках файлах, с другой стороны. 
		/// </summary>
		public IList DisksForGrowth 
		{
			get
			{
				// Created on first access so the getter never returns null.
				if (m_disksForGrowth == null)
				{
					m_disksForGrowth = new ArrayList();
				}
				return m_disksForGrowth;
			}
			set
			{
				// A null value is ignored. Otherwise the items are copied, so later changes to the
				// passed list do not reach this unit.
				if (value != null)
				{
					DisksForGrowth.Clear();
					foreach (object item in value)
					{
						DisksForGrowth.Add(item);
					}
				}
			}
		}

		/// <summary>
		/// Computes the required space at most once. A scheme unit takes precedence over the
		/// table/index fields. If neither path applies, the value stays -1.
		/// </summary>
		public void InitRequiredSpace()
		{
			if (m_requiredSpace > -1)
			{
				return;
			}

			if (m_scheme != null)
			{
				// Every table and index of the scheme is sized with the type of the scheme's own
				// function, between the same two boundaries.
				PartitionFunction function = m_scheme.Function as PartitionFunction;
				double totalSize = 0;
				foreach (Table t in m_scheme.Tables)
				{
					// Forwards SQL statements built while sizing. The finally block detaches the
					// handler so repeated calls do not stack handlers on the table.
					t.SqlCmdChanged += new EventHandler(tbl_SqlCmdChanged);
					try
					{
						totalSize += t.GetPartTableSize(function.Type, t.PartitionedColumn, m_boundary1, m_boundary2);
					}
					finally
					{
						t.SqlCmdChanged -= new EventHandler(tbl_SqlCmdChanged);
					}
				}
				foreach (Index i in m_scheme.Indexes)
				{
					totalSize += i.GetPartIndexSize(function.Type, i.PartitionedColumn, m_boundary1, m_boundary2);
				}
				// Convert.ToInt64 rounds to the nearest value with ties to even, so 2.5 becomes 2
				// and 3.5 becomes 4. The casts below drop the fraction instead.
				m_requiredSpace = Convert.ToInt64(totalSize);
				return;
			}
			if (m_schemaScopedObject is ITable)
			{
				Table t = m_schemaScopedObject as Table;
				t.SqlCmdChanged += new EventHandler(tbl_SqlCmdChanged);
				try
				{
					m_requiredSpace = (long) t.GetPartTableSize(m_functionType, m_column, m_boundary1, m_boundary2);
				}
				finally
				{
					t.SqlCmdChanged -= new EventHandler(tbl_SqlCmdChanged);
				}
			}
			else if (m_schemaScopedObject is IIndex)
			{
				Index i = m_schemaScopedObject as Index;
				m_requiredSpace = (long) i.GetPartIndexSize(m_functionType, m_column, m_boundary1, m_boundary2);
			}
		}

		private void tbl_SqlCmdChanged(object sender, EventArgs e)
		{
			if (SqlCmdChanged != null)
			{
				// The original sender (the table) is passed on, not this unit.
				SqlCmdChanged(sender, e);
			}
		}
	}
}
