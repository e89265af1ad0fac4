/*
 * Declares the contracts through which the partitioning code sees a SQL Server database. A
 * database exposes its tables, views, partition functions and schemes. Tables and indexes share
 * the partitioned-object members: scheme, partitions, data space and aligned objects. A scheme
 * ties one function to its filegroups. Units of work are gathered as typed operations in an
 * operation collection, and events report each one with an exception slot and a cancel flag. A
 * database can estimate, from such a collection, the space each filegroup needs.
 */
using System;
using System.Collections;

namespace Quest.DBAdmin.MsSql.TablePartitioning
{
	public interface IBase
	{
		void Refresh();
	}

	public interface IServer
	{
		IToadInteroperate ToadInteroperate { get; }
	}

	/// <summary>
	/// Handed in by the host tool: scripts a table like an existing one.
	/// </summary>
	public interface IToadInteroperate
	{
		string GetCreateLikeTableScript(string database, string sourceSchema, string sourceName, string newSchema, string newName);
	}

	public interface IConnection
	{
		string ConnectionString { get; }
		string Database { get; }
		ITransaction BeginTransaction();
	}

	public interface ITransaction
	{
		void Commit();
		void Rollback();
	}

	public interface IDatabase : IBase
	{
		string Name { get; }
		bool IsEnabled { get; }
		ITableCollection Tables { get; }
		IViewCollection Views { get; }
		IViewCollection PartitionedViews { get; }
		IPartitionFunctionCollection Functions { get; }
		IPartitionSchemeCollection Schemes { get; }
		ITableCollection GetPartitionedTables();
		ITableCollection GetUnpartitionedTables();
		ITable GetTable(string tableName, string ownerName);
		ITable GetPartitionedTable(string name);
		IView GetView(string viewName, string ownerName);
		/// <summary>
		/// The type arguments mirror IColumn's DatatypeName, Length, Precision and Scale, and they
		/// come alongside a partition count and a RANGE LEFT or RIGHT choice.
		/// </summary>
		IPartitionFunctionCollection GetPartitionFunctions(int partitionNumber, PartitionFunctionTypes pfType, string sqlType, int length, int precision, int scale);
		bool PartitionFunctionExists(string name);
		bool PartitionSchemeExists(string name);
		/// <summary>
		/// Estimation takes a whole operation list and returns a plain IList. CancelEstimation is
		/// the only member declared for stopping it, and IEstimationUnit below pairs a filegroup's
		/// required and available space.
		/// </summary>
		IList GetEstimationUnits(IOperationCollection operations);
		void CancelEstimation();
	}

	public interface ISchemaScopedObject : IBase
	{
		string Name { get; }
		string Schema { get; }
		string FullName { get; }
	}

	public interface IIndexedObject : ISchemaScopedObject
	{
		int ObjectID { get; }
		IColumnCollection Columns { get; }
		IIndexCollection Indexes { get; }
		IIndexCollection GetPartitionedIndexes();
		IIndexCollection GetUnpartitionedIndexes();
		IIndex GetIndex(string name);
	}

	public interface IPartitionedObject : IBase
	{
		/// <summary>
		/// IsPartitioned and PartitionScheme are the only settable members here, and ITable and
		/// IIndex both inherit them, so a table and an index can be handled through the same
		/// members.
		/// </summary>
		bool IsPartitioned { get; set; }
		IColumn PartitionedColumn { get; }
		IPartitionCollection Partitions { get; }
		IPartitionScheme PartitionScheme { get; set; }
		/// <summary>
		/// In SQL Server an object's data space is either a filegroup or a partition scheme;
		/// IFileGroup is the extension of IDataspace declared here.
		/// </summary>
		IDataspace Dataspace { get; }
		IPartitionedObjectCollection AlignedObjects { get; }
	}

	/// <summary>
	/// A table is both an indexed object (columns, indexes) and a partitioned object, and
	/// GetNumRecords asks for one partition's row count.
	/// </summary>
	public interface ITable : IIndexedObject, IPartitionedObject
	{
		bool IsNew { get; }
		int GetNumRecords(int partition);
	}

	public interface IView : IIndexedObject
	{
	}

	public interface IPartitionedView : IView
	{
		string Script { get; }
		ITableCollection Tables { get; }
		ITable ConvertToPartitionedTable(IColumn selectedColumn);
	}

	public interface IIndex : ISchemaScopedObject, IPartitionedObject
	{
		bool IsNew { get; }
		bool IsClustered { get; }
		bool IsUnique { get; }
		bool IsPad { get; }
		bool IgnoreDuplicate { get; }
		bool NoRecompute { get; }
		int FillFactor { get; }
		IColumnCollection Columns { get; }
		IColumnCollection IncludedColumns { get; }
		/// <summary>
		/// Parent is typed IIndexedObject, so an index can belong to a table or to a view, both of
		/// which implement it.
		/// </summary>
		IIndexedObject Parent { get; }
	}

	public interface IColumn : IBase
	{
		string Name { get; }
		IDataType Datatype { get; }
		string DatatypeName { get; }
		string Collation { get; }
		int Length { get; }
		int Precision { get; }
		int Scale { get; }
		bool IsKey { get; }
		bool IsDescending { get; }
		string TypeDisplayName { get; }
	}

	public interface IDataType : IBase
	{
		string Name { get; }
		int MaxLength { get; }
		bool IsBaseType { get; }
		IDataType SystemDataType { get; }
		int SystemTypeID { get; }
	}

	public interface IDataspace
	{
		string Name { get; }
	}

	public interface IFileGroup : IDataspace, IBase
	{
		bool IsNew { get; }
		IFileCollection Files { get; }
		string Script(IDatabase database);
	}

	public interface IFile : IBase
	{
		string Name { get; }
		string Location { get; }
		long FileSize { get; }
		long MaximumFileSize { get; }
		long FileGrowth { get; }
		/// <summary>
		/// FileGrowth is read through FileGrowthType: an amount in kilobytes for Kilobyte, a
		/// percentage for Percent.
		/// </summary>
		FileGrowthTypes FileGrowthType { get; }
	}

	public interface IPartitionFunction : IBase
	{
		string Name { get; set; }
		/// <summary>
		/// In SQL Server, RANGE LEFT or RANGE RIGHT decides which side of a boundary a value equal
		/// to that boundary falls on.
		/// </summary>
		PartitionFunctionTypes Type { get; }
		bool IsNew { get; }
		string Script { get; }
		IBoundaryCollection Boundaries { get; }
		IPartitionSchemeCollection Schemes { get; }
	}

	public interface IPartitionScheme : IBase
	{
		string Name { get; set; }
		bool IsAllToSameFileGroup { get; set; }
		bool IsNew { get; }
		string Script { get; }
		int NumDependants { get; }
		IPartitionFunction Function { get; }
		IFileGroupCollection FileGroups { get; }
		ITableCollection Tables { get; }
		IIndexCollection Indexes { get; }
		/// <summary>
		/// Split takes a filegroup as well as the boundary, because in SQL Server the partition a
		/// split adds is placed on the scheme's NEXT USED filegroup; a merge only removes a
		/// boundary, so it takes the value alone.
		/// </summary>
		void Split(object boundary, IFileGroup fileGroup);
		void Merge(object boundary);
	}

	public interface IPartition : IBase
	{
		int Number { get; }
		long Rows { get; }
		IBoundary LeftBoundary { get; }
		IBoundary RightBoundary { get; }
		IFileGroup FileGroup { get; }
	}

	public interface IBoundary : IBase
	{
		object Value { get; set; }
	}

	public interface IOperation
	{
		string ObjectName { get; }
		int ID { get; }
		OperationTypes Type { get; }
		OperationStatuses Status { get; }
	}

	public interface IOperationEventArgs
	{
		IOperation Operation { get; }
		Exception Exc { get; }
		/// <summary>
		/// Cancel is the only member an OperationEventHandler can write back to the sender.
		/// </summary>
		bool Cancel { get; set; }
	}

	public interface IEstimationUnit
	{
		IFileGroup Filegroup { get; }
		long RequiredSpace { get; set; }
		long AvailableSpace { get; set; }
		IList DisksForGrowth { get; set; }
	}

	public interface IScheduler
	{
		FreqTypes FreqType { get; set; }
		int FreqInterval { get; set; }
		int FreqRecurrenceFactor { get; set; }
		/// <summary>SQL Server Agent's @freq_subday_type: 0 none, 2 seconds, 4 minutes, 8 hours.</summary>
		int FreqSubdayType { get; set; }
		int FreqSubdayInterval { get; set; }
		DateTime RunDate { get; set; }
		DateTime RunTime { get; set; }
		string MailOperator { get; set; }
		string NetOperator { get; set; }
		string PageOperator { get; set; }
		AutoDropJobConditions DropJobCondition { get; set; }
	}

	// The collections are lists (CollectionBase); typed members are those called through them.
	public interface IDatabaseCollection : IList { }
	public interface ITableCollection : IList { }
	public interface IViewCollection : IList { }
	public interface IIndexCollection : IList { }
	public interface IColumnCollection : IList { }
	public interface IDataTypeCollection : IList { }
	public interface IPartitionCollection : IList { }
	public interface IBoundaryCollection : IList
	{
		/// <summary>
		/// Takes a raw value and hands back an IBoundary for it; the untyped IList Add stays
		/// available as well.
		/// </summary>
		IBoundary AddBoundaryValue(object val);
	}
	public interface IPartitionedObjectCollection : IList { }
	public interface IEstimationUnitCollection : IList { }

	public interface IFileGroupCollection : IList
	{
		/// <summary>
		/// There are two overloads: one with a dataspace_id, the number sys.filegroups gives a
		/// filegroup, and one with a name alone.
		/// </summary>
		IFileGroup Add(int dataspace_id, string name);
		IFileGroup Add(string name);
	}

	public interface IFileCollection : IList
	{
		IFile Add(string name, string location, FileGrowthTypes fileGrowthType, long fileGrowth, long fileSize, long maximumFileSize);
	}

	public interface IPartitionFunctionCollection : IList
	{
		string GenerateName(string tableName, string typeName);
	}

	public interface IPartitionSchemeCollection : IList
	{
		string GenerateName(string objectName, string typeName);
	}

	public interface IOperationCollection : IList
	{
		/// <summary>
		/// The three overloads take either an existing IOperation, or an object name, step kind and
		/// script, optionally with that step's estimation units; each returns an IOperation.
		/// </summary>
		IOperation Add(IOperation operation);
		IOperation Add(string objectName, OperationTypes type, string script);
		IOperation Add(string objectName, OperationTypes type, string script, IEstimationUnitCollection estimations);
	}
}
