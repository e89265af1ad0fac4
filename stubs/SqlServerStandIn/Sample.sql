-- Stand-in for SQL Server: the sample database Sales, its catalog (sys), msdb and master, in SQLite.
-- Columns carry SQL Server's types; {data} is the stand-in's data folder.

create table sys.databases(name sysname, database_id int, state tinyint, state_desc nvarchar(60));
insert into sys.databases values ('master', 1, 0, 'ONLINE'), ('tempdb', 2, 0, 'ONLINE'), ('msdb', 4, 0, 'ONLINE'),
  ('Sales', 5, 0, 'ONLINE'), ('SalesArchive', 6, 6, 'OFFLINE');

create table sys.schemas(name sysname, schema_id int, principal_id int);
insert into sys.schemas values ('dbo', 1, 1), ('sys', 4, 4);

create table sys.types(name sysname, system_type_id tinyint, user_type_id int, schema_id int, max_length smallint,
  precision tinyint, scale tinyint, collation_name sysname, is_nullable bit, is_user_defined bit);
insert into sys.types values
  ('image', 34, 34, 4, 16, 0, 0, null, 1, 0), ('text', 35, 35, 4, 16, 0, 0, 'SQL_Latin1_General_CP1_CI_AS', 1, 0),
  ('uniqueidentifier', 36, 36, 4, 16, 0, 0, null, 1, 0), ('tinyint', 48, 48, 4, 1, 3, 0, null, 1, 0),
  ('smallint', 52, 52, 4, 2, 5, 0, null, 1, 0), ('int', 56, 56, 4, 4, 10, 0, null, 1, 0),
  ('smalldatetime', 58, 58, 4, 4, 16, 0, null, 1, 0), ('real', 59, 59, 4, 4, 24, 0, null, 1, 0),
  ('money', 60, 60, 4, 8, 19, 4, null, 1, 0), ('datetime', 61, 61, 4, 8, 23, 3, null, 1, 0),
  ('float', 62, 62, 4, 8, 53, 0, null, 1, 0), ('sql_variant', 98, 98, 4, 8016, 0, 0, null, 1, 0),
  ('ntext', 99, 99, 4, 16, 0, 0, 'SQL_Latin1_General_CP1_CI_AS', 1, 0), ('bit', 104, 104, 4, 1, 1, 0, null, 1, 0),
  ('decimal', 106, 106, 4, 17, 38, 38, null, 1, 0), ('numeric', 108, 108, 4, 17, 38, 38, null, 1, 0),
  ('smallmoney', 122, 122, 4, 4, 10, 4, null, 1, 0), ('bigint', 127, 127, 4, 8, 19, 0, null, 1, 0),
  ('varbinary', 165, 165, 4, 8000, 0, 0, null, 1, 0), ('varchar', 167, 167, 4, 8000, 0, 0, 'SQL_Latin1_General_CP1_CI_AS', 1, 0),
  ('binary', 173, 173, 4, 8000, 0, 0, null, 1, 0), ('char', 175, 175, 4, 8000, 0, 0, 'SQL_Latin1_General_CP1_CI_AS', 1, 0),
  ('timestamp', 189, 189, 4, 8, 0, 0, null, 0, 0), ('nvarchar', 231, 231, 4, 8000, 0, 0, 'SQL_Latin1_General_CP1_CI_AS', 1, 0),
  ('nchar', 239, 239, 4, 8000, 0, 0, 'SQL_Latin1_General_CP1_CI_AS', 1, 0), ('xml', 241, 241, 4, -1, 0, 0, null, 1, 0),
  ('sysname', 231, 256, 4, 256, 0, 0, 'SQL_Latin1_General_CP1_CI_AS', 0, 0),
  ('PhoneNumber', 167, 257, 1, 20, 0, 0, 'SQL_Latin1_General_CP1_CI_AS', 1, 1);

create table sys.objects(name sysname, object_id int, principal_id int, schema_id int, parent_object_id int,
  type char(2) collate rtrim, type_desc nvarchar(60));
insert into sys.objects values
  ('Orders', 1001, null, 1, 0, 'U ', 'USER_TABLE'), ('Events', 1002, null, 1, 0, 'U ', 'USER_TABLE'),
  ('Customers', 1003, null, 1, 0, 'U ', 'USER_TABLE'), ('OrdersStaging', 1004, null, 1, 0, 'U ', 'USER_TABLE'),
  ('Shipments', 1005, null, 1, 0, 'U ', 'USER_TABLE'), ('Orders2011', 1006, null, 1, 0, 'U ', 'USER_TABLE'),
  ('Orders2012', 1007, null, 1, 0, 'U ', 'USER_TABLE'), ('vOrders', 1008, null, 1, 0, 'V ', 'VIEW'),
  ('PK_Orders', 1101, null, 1, 1001, 'PK', 'PRIMARY_KEY_CONSTRAINT'),
  ('PK_Customers_1', 1102, null, 1, 1003, 'PK', 'PRIMARY_KEY_CONSTRAINT');
create view sys.tables as select name, object_id, principal_id, schema_id, parent_object_id, type, type_desc from objects where type = 'U';
create view sys.views as select name, object_id, principal_id, schema_id, parent_object_id, type, type_desc from objects where type = 'V';

create table sys.columns(object_id int, name sysname, column_id int, system_type_id tinyint, user_type_id int,
  max_length smallint, precision tinyint, scale tinyint, collation_name sysname, is_nullable bit, is_computed bit);
insert into sys.columns values
  (1001, 'OrderID', 1, 56, 56, 4, 10, 0, null, 0, 0), (1001, 'OrderDate', 2, 61, 61, 8, 23, 3, null, 0, 0),
  (1001, 'CustomerID', 3, 56, 56, 4, 10, 0, null, 1, 0), (1001, 'Amount', 4, 106, 106, 9, 10, 2, null, 1, 0),
  (1002, 'EventID', 1, 56, 56, 4, 10, 0, null, 0, 0), (1002, 'Name', 2, 231, 231, 100, 0, 0, 'SQL_Latin1_General_CP1_CI_AS', 1, 0),
  (1003, 'CustomerID', 1, 56, 56, 4, 10, 0, null, 0, 0), (1003, 'Name', 2, 231, 231, 200, 0, 0, 'Latin1_General_CI_AS', 1, 0),
  (1003, 'Phone', 3, 167, 257, 20, 0, 0, 'SQL_Latin1_General_CP1_CI_AS', 1, 0),
  (1004, 'OrderID', 1, 56, 56, 4, 10, 0, null, 0, 0), (1004, 'OrderDate', 2, 61, 61, 8, 23, 3, null, 0, 0),
  (1004, 'CustomerID', 3, 56, 56, 4, 10, 0, null, 1, 0), (1004, 'Amount', 4, 106, 106, 9, 10, 2, null, 1, 0),
  (1005, 'ShipmentID', 1, 56, 56, 4, 10, 0, null, 0, 0), (1005, 'ShipDay', 2, 175, 175, 8, 0, 0, 'SQL_Latin1_General_CP1_CI_AS', 0, 0),
  (1006, 'OrderID', 1, 56, 56, 4, 10, 0, null, 0, 0), (1006, 'OrderDate', 2, 61, 61, 8, 23, 3, null, 0, 0),
  (1006, 'CustomerID', 3, 56, 56, 4, 10, 0, null, 1, 0), (1006, 'Amount', 4, 106, 106, 9, 10, 2, null, 1, 0),
  (1007, 'OrderID', 1, 56, 56, 4, 10, 0, null, 0, 0), (1007, 'OrderDate', 2, 61, 61, 8, 23, 3, null, 0, 0),
  (1007, 'CustomerID', 3, 56, 56, 4, 10, 0, null, 1, 0), (1007, 'Amount', 4, 106, 106, 9, 10, 2, null, 1, 0),
  (1008, 'OrderID', 1, 56, 56, 4, 10, 0, null, 0, 0), (1008, 'OrderDate', 2, 61, 61, 8, 23, 3, null, 0, 0),
  (1008, 'CustomerID', 3, 56, 56, 4, 10, 0, null, 1, 0), (1008, 'Amount', 4, 106, 106, 9, 10, 2, null, 1, 0);
create view sys.all_columns as select * from columns;
create table sys.foreign_key_columns(constraint_object_id int, constraint_column_id int, parent_object_id int,
  parent_column_id int, referenced_object_id int, referenced_column_id int);

create table sys.filegroups(name sysname, data_space_id int, type char(2) collate rtrim, type_desc nvarchar(60), is_default bit, is_read_only bit);
insert into sys.filegroups values ('PRIMARY', 1, 'FG', 'ROWS_FILEGROUP', 1, 0), ('FG2011', 2, 'FG', 'ROWS_FILEGROUP', 0, 0),
  ('FG2012', 3, 'FG', 'ROWS_FILEGROUP', 0, 0), ('FG2013', 4, 'FG', 'ROWS_FILEGROUP', 0, 0),
  ('FGArchive', 5, 'FG', 'ROWS_FILEGROUP', 0, 0), ('FGReadOnly', 6, 'FG', 'ROWS_FILEGROUP', 0, 1);
create table sys.partition_schemes(name sysname, data_space_id int, type char(2) collate rtrim, type_desc nvarchar(60), is_default bit, function_id int);
insert into sys.partition_schemes values ('PS_Orders', 65601, 'PS', 'PARTITION_SCHEME', 0, 65536),
  ('PS_Events', 65602, 'PS', 'PARTITION_SCHEME', 0, 65537);
create view sys.data_spaces as select name, data_space_id, type, type_desc, is_default from filegroups
  union all select name, data_space_id, type, type_desc, is_default from partition_schemes;
create table sys.destination_data_spaces(partition_scheme_id int, destination_id int, data_space_id int);
insert into sys.destination_data_spaces values (65601, 1, 2), (65601, 2, 3), (65601, 3, 4),
  (65602, 1, 1), (65602, 2, 2), (65602, 3, 3), (65602, 4, 4);

create table sys.partition_functions(name sysname, function_id int, type char(2) collate rtrim, type_desc nvarchar(60), fanout int, boundary_value_on_right bit);
insert into sys.partition_functions values ('PF_Orders_OrderDate', 65536, 'R ', 'RANGE', 3, 1), ('PF_Events_EventID', 65537, 'R ', 'RANGE', 4, 0);
create table sys.partition_parameters(function_id int, parameter_id int, system_type_id tinyint, max_length smallint,
  precision tinyint, scale tinyint, collation_name sysname, user_type_id int);
insert into sys.partition_parameters values (65536, 1, 61, 8, 23, 3, null, 61), (65537, 1, 56, 4, 10, 0, null, 56);
create table sys.partition_range_values(function_id int, boundary_id int, parameter_id int, value sql_variant);
insert into sys.partition_range_values values (65536, 1, 1, '2012-01-01 00:00:00.000'), (65536, 2, 1, '2013-01-01 00:00:00.000'),
  (65537, 1, 1, 100), (65537, 2, 1, 200), (65537, 3, 1, 300);

create table sys.indexes(object_id int, name sysname, index_id int, type tinyint, type_desc nvarchar(60), is_unique bit,
  data_space_id int, ignore_dup_key bit, is_primary_key bit, fill_factor tinyint, is_padded bit, is_disabled bit);
insert into sys.indexes values
  (1001, 'PK_Orders', 1, 1, 'CLUSTERED', 1, 65601, 0, 1, 0, 0, 0),
  (1001, 'IX_Orders_CustomerID', 2, 2, 'NONCLUSTERED', 0, 65601, 0, 0, 80, 1, 0),
  (1002, null, 0, 0, 'HEAP', 0, 65602, 0, 0, 0, 0, 0),
  (1003, 'PK_Customers_1', 1, 1, 'CLUSTERED', 1, 1, 0, 1, 0, 0, 0),
  (1003, 'IX_Customers_Name', 2, 2, 'NONCLUSTERED', 0, 1, 0, 0, 0, 0, 0),
  (1004, null, 0, 0, 'HEAP', 0, 2, 0, 0, 0, 0, 0),
  (1005, null, 0, 0, 'HEAP', 0, 1, 0, 0, 0, 0, 0),
  (1006, null, 0, 0, 'HEAP', 0, 2, 0, 0, 0, 0, 0),
  (1007, null, 0, 0, 'HEAP', 0, 3, 0, 0, 0, 0, 0);
create table sys.index_columns(object_id int, index_id int, index_column_id int, column_id int, key_ordinal tinyint,
  partition_ordinal tinyint, is_descending_key bit, is_included_column bit);
insert into sys.index_columns values
  (1001, 1, 1, 2, 1, 1, 0, 0), (1001, 1, 2, 1, 2, 0, 0, 0),
  (1001, 2, 1, 3, 1, 0, 0, 0), (1001, 2, 2, 4, 0, 0, 0, 1), (1001, 2, 3, 2, 0, 1, 0, 1),
  (1002, 0, 1, 1, 0, 1, 0, 0),
  (1003, 1, 1, 1, 1, 0, 0, 0), (1003, 2, 1, 2, 1, 0, 1, 0);

create table sys.partitions(partition_id bigint, object_id int, index_id int, partition_number int, hobt_id bigint, rows bigint);
insert into sys.partitions values
  (72057594040000001, 1001, 1, 1, 72057594040000001, 3), (72057594040000002, 1001, 1, 2, 72057594040000002, 4),
  (72057594040000003, 1001, 1, 3, 72057594040000003, 5), (72057594040000004, 1001, 2, 1, 72057594040000004, 3),
  (72057594040000005, 1001, 2, 2, 72057594040000005, 4), (72057594040000006, 1001, 2, 3, 72057594040000006, 5),
  (72057594040000007, 1002, 0, 1, 72057594040000007, 2), (72057594040000008, 1002, 0, 2, 72057594040000008, 1),
  (72057594040000009, 1002, 0, 3, 72057594040000009, 2), (72057594040000010, 1002, 0, 4, 72057594040000010, 2),
  (72057594040000011, 1003, 1, 1, 72057594040000011, 5), (72057594040000012, 1003, 2, 1, 72057594040000012, 5),
  (72057594040000013, 1004, 0, 1, 72057594040000013, 0), (72057594040000014, 1005, 0, 1, 72057594040000014, 4),
  (72057594040000015, 1006, 0, 1, 72057594040000015, 3), (72057594040000016, 1007, 0, 1, 72057594040000016, 4);
create table sys.allocation_units(allocation_unit_id bigint, type tinyint, type_desc nvarchar(60), container_id bigint,
  data_space_id int, total_pages bigint, used_pages bigint, data_pages bigint);
insert into sys.allocation_units select partition_id, 1, 'IN_ROW_DATA', partition_id,
  case object_id when 1001 then 1 + partition_number when 1002 then partition_number when 1004 then 2
    when 1006 then 2 when 1007 then 3 else 1 end,
  9, case when index_id < 2 then 2 + rows / 4 else 2 end, case when index_id < 2 then 1 + rows / 4 else 1 end
  from sys.partitions;

create table sys.database_files(file_id int, type tinyint, data_space_id int, name sysname, physical_name nvarchar(260),
  size int, max_size int, growth int, is_percent_growth bit);
insert into sys.database_files values
  (1, 0, 1, 'Sales', '{data}/Sales.mdf', 1024, -1, 128, 0), (2, 1, 0, 'Sales_log', '{data}/log/Sales_log.ldf', 512, 268435456, 10, 1),
  (3, 0, 2, 'Sales_2011', '{data}/Sales_2011.ndf', 256, 1280, 64, 0), (4, 0, 3, 'Sales_2012', '{data}/Sales_2012.ndf', 256, 2560, 10, 1),
  (5, 0, 4, 'Sales_2013', '{data}/Sales_2013.ndf', 256, 2560, 64, 0), (6, 0, 5, 'Sales_Archive', '{data}/Sales_Archive.ndf', 128, 1280, 64, 0),
  (7, 0, 6, 'Sales_ReadOnly', '{data}/Sales_ReadOnly.ndf', 128, 128, 0, 0);
create table sys.sql_dependencies(class tinyint, object_id int, column_id int, referenced_major_id int, referenced_minor_id int);
insert into sys.sql_dependencies values (0, 1008, 0, 1006, 1), (0, 1008, 0, 1006, 2), (0, 1008, 0, 1006, 3), (0, 1008, 0, 1006, 4),
  (0, 1008, 0, 1007, 1), (0, 1008, 0, 1007, 2), (0, 1008, 0, 1007, 3), (0, 1008, 0, 1007, 4);

-- compatibility views of the database, as tables agreeing with sys.database_files and sys.filegroups
create table dbo.sysfilegroups(groupid smallint, allocpolicy smallint, status int, groupname sysname);
insert into dbo.sysfilegroups select data_space_id, 0, case when is_read_only = 1 then 8 else 0 end, name from sys.filegroups;
create table dbo.sysfiles(fileid smallint, groupid smallint, size int, maxsize int, growth int, status int, perf int, name nchar(128), filename nchar(260));
insert into dbo.sysfiles select file_id, data_space_id, size, max_size, growth, case when is_percent_growth = 1 then 1048578 else 2 end, 0, name, physical_name
  from sys.database_files;

-- user tables
create table dbo.Orders(OrderID int, OrderDate datetime, CustomerID int, Amount decimal(10,2));
insert into dbo.Orders values
  (1, '2011-02-10 00:00:00.000', 1, 120.50), (2, '2011-06-01 00:00:00.000', 2, 80.00), (3, '2011-11-30 10:30:00.000', 1, 15.25),
  (4, '2012-01-01 00:00:00.000', 3, 200.00), (5, '2012-03-15 00:00:00.000', 4, 42.10), (6, '2012-08-20 00:00:00.000', 2, 99.99),
  (7, '2012-12-31 23:59:59.997', 5, 10.00), (8, '2013-01-01 00:00:00.000', 1, 300.00), (9, '2013-02-02 00:00:00.000', 3, 65.40),
  (10, '2013-05-05 00:00:00.000', 4, 12.00), (11, '2013-09-09 00:00:00.000', 5, 7.50), (12, '2013-12-12 00:00:00.000', 2, 150.00);
create table dbo.Events(EventID int, Name nvarchar(50));
insert into dbo.Events values (50, 'Opened'), (100, 'Stocked'), (150, 'Priced'), (250, 'Sold'), (300, 'Shipped'), (350, 'Returned'), (400, 'Closed');
create table dbo.Customers(CustomerID int, Name nvarchar(100), Phone varchar(20));
insert into dbo.Customers values (1, 'Ann', '555-0101'), (2, 'Bob', '555-0102'), (3, 'Cid', '555-0103'), (4, 'Dee', '555-0104'), (5, 'Eve', '555-0105');
create table dbo.OrdersStaging(OrderID int, OrderDate datetime, CustomerID int, Amount decimal(10,2));
create table dbo.Shipments(ShipmentID int, ShipDay char(8));
insert into dbo.Shipments values (1, '20110315'), (2, '20120704'), (3, '20121225'), (4, '20130101');
create table dbo.Orders2011(OrderID int, OrderDate datetime, CustomerID int, Amount decimal(10,2));
insert into dbo.Orders2011 select * from dbo.Orders where OrderDate < '2012-01-01 00:00:00.000';
create table dbo.Orders2012(OrderID int, OrderDate datetime, CustomerID int, Amount decimal(10,2));
insert into dbo.Orders2012 select * from dbo.Orders where OrderDate >= '2012-01-01 00:00:00.000' and OrderDate < '2013-01-01 00:00:00.000';

-- msdb and master
create table msdb.sysjobs_view(job_id nvarchar(36), name sysname, enabled tinyint, description nvarchar(512));
insert into msdb.sysjobs_view values ('6f9619ff-8b86-d011-b42d-00c04fc964ff', 'qcm_mSlWSc_Sales.dbo.Orders', 1, 'Sliding window of Sales.dbo.Orders'),
  ('6f9619ff-8b86-d011-b42d-00c04fc96500', 'Nightly backup', 1, 'Backs up all databases');
create table msdb.sysoperators(id int, name sysname, enabled tinyint, email_address nvarchar(100));
insert into msdb.sysoperators values (1, 'DBA Team', 1, 'dba@example.com'), (2, 'On-call', 1, 'oncall@example.com');
create table master.spt_values(name nvarchar(35), number int, type nchar(3) collate rtrim, low int, high int, status int);
insert into master.spt_values values (null, 1, 'E', 8192, 0, 0), ('SYSTEM TABLE', 83, 'O9T', null, null, 0);
