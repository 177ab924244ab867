/*
 * Copies rows from an external source into the tables of a mapped form, then drops the temporary
 * tables the sync used. SyncBusiData2Cloud receives an entity tree holding the source rows and
 * removes source ids that the edi table already records. FillBillData then walks the tree from the
 * head down. At each level it drops ignored rows, allocates keys and bulk-inserts one DataTable
 * per physical table (the main table, then each split table). Before each insert it fills in
 * defaults, sequence, status, organization, form id and bill numbers. Children reach their
 * parent's new keys through a source-id dictionary, and the head level also writes one edi row per
 * inserted record.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.IntegrationService.IntegrationInitServer;
using Kingdee.BOS.BusinessEntity;
using Kingdee.BOS.BusinessEntity.Integration;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Transactions;


namespace Kingdee.BOS.App.IntegrationService
	{
	/// <summary>
	/// 表单映射同步
	/// </summary>
	internal partial class BillMaper: ISync
		{
		/// <summary>
		/// 释放中间表
		/// </summary>
		private void DestroyTempTables()
			{
			// Statements for tables on the external connection are collected here and run there,
			// apart from the batch run on the local database.
			List<string> sourceSqls = new List<string>();

			// The walk is post-order, so statements for child entities come before those for their
			// parent.
			List<string> commonSqls = DestroyTempEntry(this._rootEntryInfo, sourceSqls);

			if(!string.IsNullOrWhiteSpace(this._messageTempTable))
				if(DBUtils.IsExistTable(this._ctx, this._messageTempTable))
					{
					// Each temp table gets a TRUNCATE followed by a DROP. The existence check lets
					// a name that was set but never created be skipped.
					commonSqls.Add($"TRUNCATE TABLE {this._messageTempTable}");
					commonSqls.Add($"drop table {this._messageTempTable}");
					}

			if(!string.IsNullOrWhiteSpace(this._mapIDTempTable))
				if(DBUtils.IsExistTable(this._ctx, this._mapIDTempTable))
					{
					commonSqls.Add($"TRUNCATE TABLE {this._mapIDTempTable}");
					commonSqls.Add($"drop table {this._mapIDTempTable}");
					}
			if(!string.IsNullOrWhiteSpace(this._messageIDTempTable))
				if(DBUtils.IsExistTable(this._ctx, this._messageIDTempTable))
					{
					commonSqls.Add($"TRUNCATE TABLE {this._messageIDTempTable}");
					commonSqls.Add($"drop table {this._messageIDTempTable}");
					}

			// All local statements run as a single batch sized to the list.
			DBUtils.ExecuteBatch(this._ctx, commonSqls, commonSqls.Count);

			foreach(string sourceSql in sourceSqls)
				{
				// Source temp tables are dropped one statement at a time through the integration
				// connection, not the local context.
				_dbIntergationDBServer.ExecteNonQuery(CommandType.Text, sourceSql, null);
				}
			}


		/// <summary>
		/// 释放中间实体
		/// </summary>
		private List<string> DestroyTempEntry(EntryInfo entryInfo, List<string> sourceSqls)
			{
			List<string> commonSqls = new List<string>();
			foreach(EntryInfo eInfo in entryInfo.EntityInfos)
				{
				commonSqls.AddRange(DestroyTempEntry(eInfo, sourceSqls));
				}
			commonSqls.AddRange(DestroyTempTable(entryInfo, sourceSqls, true));

			foreach(TableInfo tbInfo in entryInfo.TableInfoList)
				{
				commonSqls.AddRange(DestroyTempTable(tbInfo, sourceSqls, false));
				}
			return commonSqls;
			}

		/// <summary>
		/// Local temp and id-temp tables are returned for the batch. A source temp table is queued
		/// on sourceSqls only when isMainTable is true, so TableInfoList entries never drop theirs.
		/// </summary>
		private List<string> DestroyTempTable(TableInfo tbInfo, List<string> sourceSqls, bool isMainTable)
			{
			List<string> commonSqls = new List<string>();
			if(!string.IsNullOrWhiteSpace(tbInfo.TempTable))
				if(DBUtils.IsExistTable(this._ctx, tbInfo.TempTable))
					{
					commonSqls.Add($"TRUNCATE TABLE {tbInfo.TempTable}");
					commonSqls.Add($"drop table {tbInfo.TempTable}");
					}
			if(!string.IsNullOrWhiteSpace(tbInfo.IDTempTable))
				if(DBUtils.IsExistTable(this._ctx, tbInfo.IDTempTable))
					{
					commonSqls.Add($"TRUNCATE TABLE {tbInfo.IDTempTable}");
					commonSqls.Add($"drop table {tbInfo.IDTempTable}");
					}
			if(!string.IsNullOrWhiteSpace(tbInfo.SourceTempTable) && _dbIntergationDBServer.IsExistsTable(tbInfo.SourceTempTable))
				{
				if(isMainTable is true)
					{
					sourceSqls.Add($"TRUNCATE TABLE {tbInfo.SourceTempTable}");
					sourceSqls.Add($"drop table {tbInfo.SourceTempTable}");
					}
				}

			return commonSqls;
			}


		/// <summary>
		/// 单据映射同步api
		/// </summary>
		public IOperationResult SyncBusiData2Cloud(BillMaperInitArgs billMaperInitArgs)
			{
			// The edi table name is reset first, because GetIgnoreHash and FillEntityData format
			// their SQL with whatever ediTable holds.
			ediTable = string.Empty;
			EntityRefInfo entityRefInfo = this.GetEntityRelationShip(billMaperInitArgs, new IntegrationInitServer.AllDataGetAssistant());

			using(new SessionScope())
				{
				using(KDTransactionScope kdTran = new KDTransactionScope(TransactionScopeOption.Required))
					{
					// Metadata is loaded once and cached. A later call on the same instance reuses
					// it even if BaseDataId differs.
					if(this.BillFormMetadata is null)
						{
						var metaDataService = ServiceHelper.GetService<IMetaDataService>();
						this.BillFormMetadata = metaDataService.Load(this._ctx, billMaperInitArgs.BaseDataId, true) as FormMetadata;
						}
					if(this._billMapBusiness is null)
						{
						_billMapBusiness = this.BillFormMetadata.BusinessInfo;
						}


					// 如果为空 取不到
					if(entityRefInfo.CurEntity is null)
						{
						// No current entity means nothing can be synced. The result is a failure
						// and the transaction is never completed.
						return this.GetResult(false, _billMapBusiness, "");
						}
					HashSet<string> ignoreHash = this.GetIgnoreHash(entityRefInfo);

					// FillBillData returns false when every head row is ignored, including when
					// there are no rows at all (0 == 0).
					if(this.FillBillData(entityRefInfo, ignoreHash, billMaperInitArgs.Connection))
						{
						// The count is read after ignored rows were removed. For example, 10
						// source rows with 3 already recorded report 7.
						var rowCount = entityRefInfo.CurEntityDT.Rows.Count;
						var result = this.GetResult(true, _billMapBusiness, "");
						result.FormTitle = string.Format(ResManager.LoadKDString("同步成功{0}条数据！", "0022882030028714", SubSystemType.BASE), rowCount);
						// Complete is reached only on success. Every other path, including
						// exceptions rethrown from a bulk insert, leaves the scope uncompleted so
						// nothing is committed.
						kdTran.Complete();
						return result;
						
						}
					else
						{
						return this.GetResult(false, _billMapBusiness, "");
						}
					}
				}
			}

		private bool FillBillData(EntityRefInfo entityRefInfo, HashSet<string> ignoreHash, long connection, EntityRefInfo parentRefInfo = null, Dictionary<string, double> idDic = null)
			{
			// 如果为0 直接返回
			if(ignoreHash.Count == entityRefInfo.CurEntityDT.Rows.Count)
				{
				return false;
				}
			// curIDDic maps each source id of this level to its newly allocated key, and is handed
			// down so children can set their parent key column.
			Dictionary<string, double> curIDDic = this.FillEntityData(entityRefInfo, parentRefInfo, idDic, ignoreHash, connection);
			if(entityRefInfo.EntityRefInfos is null)
				{
				return true;
				}

			// The parent's source-id column name is computed once and used by every child to find
			// the rows whose parent was skipped.
			string parentSourceFieldKey = Kingdee.BOS.Core.Util.IntegrationUtil.GetSrcFieldName("FSrcPKId_", entityRefInfo.CurEntity);

			foreach(EntityRefInfo curEntityRefInfo in entityRefInfo.EntityRefInfos)
				{
				HashSet<string> curIgnoreHash = this.GetIgnoreHash(curEntityRefInfo, parentSourceFieldKey, ignoreHash);

				// The child's own boolean result is discarded, so a fully ignored child level does
				// not fail the sync.
				this.FillBillData(curEntityRefInfo, curIgnoreHash, connection, entityRefInfo, curIDDic);
				}
			return true;
			}
		/// <summary>
		/// No database query happens here: a child row is ignored only when its parent's source id
		/// is in the parent ignore set. Ignoring therefore cascades down the tree.
		/// </summary>
		private HashSet<string> GetIgnoreHash(EntityRefInfo entityRefInfo, string parentSourceFieldKey, HashSet<string> parentIgnoreHash)
			{
			HashSet<string> ignoreHash = new HashSet<string>();
			string sourceFieldKey = Kingdee.BOS.Core.Util.IntegrationUtil.GetSrcFieldName("FSrcPKId_", entityRefInfo.CurEntity);
			foreach(DataRow row in entityRefInfo.CurEntityDT.Rows)
				{
				string parentSourceFieldValue = row[parentSourceFieldKey] as string;
				if(parentIgnoreHash.Contains(parentSourceFieldValue))
					{
					ignoreHash.Add(row[sourceFieldKey] as string);
					}
				}

			return ignoreHash;

			}


		/// <summary>
		/// 从表中查询
		/// </summary>
		private HashSet<string> GetIgnoreHash(EntityRefInfo entityRefInfo)
			{
			HashSet<string> ignoreHash = new HashSet<string>();
			List<string> idList = new List<string>();
			// Every head row's source id is checked in one query, passed as a varchar table-valued
			// parameter.
			string sourceFieldKey = Kingdee.BOS.Core.Util.IntegrationUtil.GetSrcFieldName("FSrcPKId_", entityRefInfo.CurEntity);
			foreach(DataRow row in entityRefInfo.CurEntityDT.Rows)
				{
				idList.Add(row[sourceFieldKey].ToString());
				}
			// With no rows the query is skipped and nothing is ignored.
			if(idList.Count==0)
				{
				return ignoreHash;
				}

			string sql = string.Format(checkSql, this.ediTable);
			using(IDataReader dr = DBUtils.ExecuteReader(this._ctx, sql, new SqlParam("@IDS", KDDbType.udt_varchartable, idList.ToArray())))
				{
				while(dr.Read())
					{
					ignoreHash.Add(dr[0].ToString());
					}
				}
			return ignoreHash;
			}

		/// <summary>
		/// 删除忽略行
		/// </summary>
		private void RemoveIgnoreDatas(EntityRefInfo entityRefInfo, HashSet<string> ignoreHash)
			{
			var allDataRow = entityRefInfo.CurEntityDT.Rows;
			string fieldKey = Kingdee.BOS.Core.Util.IntegrationUtil.GetSrcFieldName("FSrcPKId_", entityRefInfo.CurEntity);
			List<DataRow> removeList = new List<DataRow>();
			// Matching rows are collected first and removed afterwards, because removing while
			// indexing forward would skip rows.
			for(int i = 0; i < allDataRow.Count; i++)
				{
				var row = allDataRow[i];
				string fieldValue = row[fieldKey] as string;
				if(ignoreHash.Contains(fieldValue))
					{
					removeList.Add(row);
					}
				}
			foreach(var item in removeList)
				{
				allDataRow.Remove(item);
				}
			}

		/// <summary>
		/// Each column takes the data type of the same-named column of the source table, so every
		/// name in fieldList must exist there.
		/// </summary>
		private DataTable DestTable(HashSet<string> fieldList, string table, DataTable sourceDT)
			{
			DataTable destDt = new DataTable(table);
			foreach(string field in fieldList)
				{
				var col = new DataColumn();
				col.DataType = sourceDT.Columns[field].DataType;
				col.ColumnName = field;
				destDt.Columns.Add(col);
				}
			return destDt;
			}

		private DataRow FillDt(DataRow row, DataTable destDt, HashSet<string> fieldList, EntityRefInfo entityRefInfo)
			{
			DataRow curRow = destDt.NewRow();
			destDt.Rows.Add(curRow);
			foreach(string field in fieldList)
				{
				// A field with no entry in EntityFieldCache is copied unchanged, as are
				// non-base-data fields, bill-type fields and lookups with no DBDic dictionary.
				if(!entityRefInfo.EntityFieldCache.TryGetValue(field, out string fieldKey))
					{
					curRow[field] = row[field];
					continue;
					}

				BaseDataField baseDataField = this._billMapBusiness.GetField(fieldKey) as BaseDataField;
				if(baseDataField is null)
					{
					curRow[field] = row[field];
					continue;
					}
				if(baseDataField is BillTypeField)
					{
					curRow[field] = row[field];
					continue;
					}

				if(!this.DBDic.TryGetValue(baseDataField.LookUpObject.FormId, out Dictionary<string, string> dic))
					{
					curRow[field] = row[field];
					continue;
					}

				if(row[field] is null)
					{
					curRow[field] = row[field];
					continue;
					}

				// A DBNull cell also ends up here: its text is empty, so it is copied as is by the
				// blank check.
				string value = row[field].ToString();
				if(string.IsNullOrWhiteSpace(value))
					{
					curRow[field] = row[field];
					continue;
					}
				// 找到编码对应的ID
				if(!dic.TryGetValue(value, out string cValue))
					{
					continue;
					}
				if(string.IsNullOrWhiteSpace(cValue))
					{
					continue;
					}
				curRow[field] = cValue;
				}

			return curRow;
			}

		/// <summary>
		/// 填充单据
		/// </summary>
		private Dictionary<string, double> FillEntityData(EntityRefInfo entityRefInfo, EntityRefInfo parentRefInfo, Dictionary<string, double> idDic, HashSet<string> ignoreHash, long connection)
			{
			this.RemoveIgnoreDatas(entityRefInfo, ignoreHash);

			DataRowCollection rows = entityRefInfo.CurEntityDT.Rows;
			Dictionary<string, double> curIDDic = new Dictionary<string, double>();

			DataTable ediDt = this.PrepareDataTable(this.ediTable);
			string tableName = entityRefInfo.CurEntity.TableName;
			// One key is allocated per remaining row, so the number of keys equals the rows left
			// after removal. The same array is reused for every split table, which gives split
			// rows the same keys as their main rows.
			long[] pks = IntegrationInitHelper.GetEntryIds(this._ctx, entityRefInfo.CurEntityDT.Rows.Count, entityRefInfo.CurEntity.TableName);

			string curPKName = entityRefInfo.CurEntity.EntryPkFieldName.ToUpper();
			// A key column, plus a parent key column for child levels, is added to the source
			// table. Rows are tagged with their keys while the main table is filled.
			entityRefInfo.CurEntityDT.Columns.Add(curPKName);
			if(parentRefInfo is not null)
				{
				string parentPKName = parentRefInfo.CurEntity.EntryPkFieldName.ToUpper();
				entityRefInfo.CurEntityDT.Columns.Add(parentPKName);
				}
			// Only the main table receives curIDDic, and only a head entity receives the edi
			// table. The later per-table fillers key off curIDDic being non-null.
			this.FillEntitySTableData(entityRefInfo, parentRefInfo, idDic, connection, rows, curIDDic, (entityRefInfo.CurEntity is HeadEntity) ? ediDt : null, tableName, pks);

			if(entityRefInfo.CurEntity is HeadEntity)
				{
				// The edi rows are inserted after the main table insert, with values gathered
				// during that pass.
				DBUtils.BulkInserts(this._ctx, string.Format(ediInsertSql, ediDt.TableName), string.Empty, ediDt);
				}

			foreach (SplitTable splitTable in entityRefInfo.CurEntity.SplitTables)
				{
				// Split tables are filled with null curIDDic and edi table, so they get only
				// copied fields and SQL defaults.
				this.FillEntitySTableData(entityRefInfo, parentRefInfo, idDic, connection, rows, null, null, $"{tableName}_{splitTable.Suffix}", pks);
				}


			return curIDDic;
			}




		private void FillEntitySTableData(EntityRefInfo entityRefInfo, EntityRefInfo parentRefInfo, Dictionary<string, double> idDic, long connection, DataRowCollection rows, Dictionary<string, double> curIDDic, DataTable ediDT, string table, long[] pks)
			{
			long[] ediKeys = null;
			if(ediDT is not null)
				{
				// Edi keys are allocated per row, indexed like pks, so edi row i pairs ediKeys[i]
				// with pks[i].
				ediKeys = IntegrationInitHelper.GetEntryIds(this._ctx, entityRefInfo.CurEntityDT.Rows.Count, ediDT.TableName);
				}

			string curPKName = entityRefInfo.CurEntity.EntryPkFieldName.ToUpper();


			string billNoKey = string.Empty;
			string parentPKName = string.Empty;
			string parentIDKey = string.Empty;

			if(parentRefInfo is not null)
				{
				parentPKName = parentRefInfo.CurEntity.EntryPkFieldName.ToUpper();
				parentIDKey = Kingdee.BOS.Core.Util.IntegrationUtil.GetSrcFieldName("FSrcPKId_", parentRefInfo.CurEntity);

				}
			if(entityRefInfo.CurEntity is HeadEntity || curIDDic is not null)
				{
				// The bill-number column is looked for only on a head entity or a main-table pass.
				// Its name is upper-cased to match the destination columns.
				Field field = entityRefInfo.CurEntity.Fields.Where(field => field is BillNoField).FirstOrDefault();
				if(field is not null)
					{
					billNoKey = field.FieldName.ToUpper();
					}
				}
			string idKey = Kingdee.BOS.Core.Util.IntegrationUtil.GetSrcFieldName("FSrcPKId_", entityRefInfo.CurEntity);

			this.GetFields(entityRefInfo, out HashSet<string> fieldList, table);

			DataTable curTable = this.DestTable(fieldList, table, entityRefInfo.CurEntityDT);
			List<DataRow> rowList = new List<DataRow>();
			if(ediDT is not null)
				{
				ediDT.BeginLoadData();
				}
			for(int i = 0; i < rows.Count; i++)
				{
				DataRow row = rows[i];
				long pk = pks[i];
				row[curPKName] = pk;

				if(parentRefInfo is not null)
					{
					// Children of ignored parents were removed earlier through the cascading
					// ignore set. The remaining rows rely on finding their parent's source id in
					// idDic.
					row[parentPKName] = idDic[row[parentIDKey].ToString()];
					}
				if(row[idKey] is null)
					{
					continue;
					}

				string idValue = row[idKey].ToString();
				if(curIDDic is not null)
					{
					// A duplicate source id within one level makes Dictionary.Add throw, which
					// aborts the sync.
					curIDDic.Add(idValue, pk);
					}



				DataRow curRow = this.FillDt(row, curTable, fieldList, entityRefInfo);
				if(billNoKey != string.Empty)
					{
					// Rows whose bill number is still blank after copying are queued so a number
					// can be generated for them.
					string billNoValue = curRow[billNoKey] as string;
					if(string.IsNullOrWhiteSpace(billNoValue))
						{
						rowList.Add(curRow);
						}
					}
				if(ediDT is not null)
					{
					// The value order must match the columns from PrepareDataTable: FID,
					// FSOURCECONID, FSOURCEID, FDESTID, then FSTATUS with "0".
					ediDT.LoadDataRow(new object[] { ediKeys[i], connection, idValue, pk, "0" }, true);
					}
				}
			if(ediDT is not null)
				{
				ediDT.EndLoadData();
				}



			// SQL-evaluated defaults apply to every table. Sequence, status, organization and
			// form-id columns are added only on the main-table pass.
			this.FillDefaultField(curTable);
			if(curIDDic is not null)
				{
				this.FillSeqField(entityRefInfo, parentRefInfo, curTable);
				this.FillStatusFields(entityRefInfo, curTable);

				// 组织默认值
				this.FillOrgField(entityRefInfo, curTable);
				// 单据默认值
				this.FillBillTypeField(entityRefInfo, curTable);
				}
			// Fillers may have added columns. Adding them to fieldList before the SQL is built
			// makes the insert cover them.
			this.RepairFieldList(curTable, fieldList);

			// 只需要填充一层的
			if(billNoKey != string.Empty)
				{
				FillNumbers(rowList, billNoKey);
				}



			// For fieldList {FID, FNAME} this gives the column list "FID,FNAME" and the parameters
			// "@FID,@FNAME".
			string sql = string.Format(sqlTemplate, table, string.Join(",", fieldList), $"@{string.Join(",@", fieldList)}");

			try
				{
				DBUtils.BulkInserts(this._ctx, sql, string.Empty, curTable);

				}
			catch(Exception ex)
				{
				// On failure, the SQL and every column's "name(type):" header with all its values
				// joined by "$" are logged. The exception is then rethrown, so the transaction is
				// not completed.
				Logger.Info(ResManager.LoadKDString("单据同步", "0022882000001765", SubSystemType.BASE), sql);
				Dictionary<string, List<string>> columnValues = new Dictionary<string, List<string>>();

				foreach(DataColumn col in curTable.Columns)
					{
					List<string> values = new List<string>();
					values.Add(col.ColumnName + "(" + col.DataType + "):");
					columnValues.Add(col.ColumnName, values);
					}

				foreach(DataRow row in curTable.Rows)
					{
					foreach(DataColumn col in curTable.Columns)
						{
						if(columnValues.TryGetValue(col.ColumnName, out List<string> values))
							{
							values.Add(row[col] is null ? ResManager.LoadKDString("为Null", "0022882000001766", SubSystemType.BASE) : row[col].ToString());
							}
						}
					}

				foreach(string columnName in columnValues.Keys)
					{
					if(columnValues.TryGetValue(columnName, out List<string> values))
						{
						Logger.Info(ResManager.LoadKDString("单据同步", "0022882000001765", SubSystemType.BASE), $"({string.Join("$", values)})");
						}
					}
				throw;
				}


			}

		private void RepairFieldList(DataTable dt, HashSet<string> fieldList)
			{
			foreach(DataColumn col in dt.Columns)
				{
				string field = col.ColumnName;
				if(!fieldList.Contains(field))
					{
					fieldList.Add(field);
					}
				}
			}

		/// <summary>
		/// Asks for exactly rowList.Count numbers and assigns them by position: the first queued
		/// row gets the first number.
		/// </summary>
		private void FillNumbers(List<DataRow> rowList, string numberFieldName)
			{
			var bizService = ServiceHelper.GetService<IBusinessDataService>();
			// 获取多个单据编号
			List<string> numberList = bizService.GetListBillNO(this._ctx, this._billMapBusiness, BillFormMetadata.Id, rowList.Count, "", "");

			foreach(DataRow row in rowList)
				{
				row[numberFieldName] = numberList[rowList.IndexOf(row)];
				}

			}

		/// <summary>
		/// Column order here is the positional order used by LoadDataRow in FillEntitySTableData.
		/// </summary>
		private DataTable PrepareDataTable(string table)
			{
			DataTable dt = new DataTable(table);
			var col = new DataColumn();
			col.DataType = typeof(long);
			col.ColumnName = "FID";
			dt.Columns.Add(col);

			col = new DataColumn();
			col.DataType = typeof(long);
			col.ColumnName = "FSOURCECONID";
			dt.Columns.Add(col);

			col = new DataColumn();
			col.DataType = typeof(string);
			col.ColumnName = "FSOURCEID";
			dt.Columns.Add(col);


			col = new DataColumn();
			col.DataType = typeof(long);
			col.ColumnName = "FDESTID";
			dt.Columns.Add(col);

			col = new DataColumn();
			col.DataType = typeof(string);
			col.ColumnName = "FSTATUS";
			dt.Columns.Add(col);
			return dt;
			}



		private void FillStatusFields(EntityRefInfo entityRefInfo, DataTable dt)
			{

			string tableName = dt.TableName;
			// The upper-cased field name is looked up in GetDBTableColumn, and the column name it
			// returns is used. Fields without such a column, or whose column is already present,
			// are left alone.
			Dictionary<string, string> dbTableColumn = this.GetDBTableColumn(tableName);

			foreach(Field field in entityRefInfo.CurEntity.Fields)
				{
				if(field is BillStatusField billStatusField)
					{
					string fieldName = billStatusField.FieldName.ToUpper();
					if(!dbTableColumn.TryGetValue(fieldName, out string newFieldName))
						{
						continue;
						}
					if(dt.Columns.Contains(newFieldName))
						{
						continue;
						}


					// A status field with no default value gets an empty string in every row.
					string defaultValue = billStatusField.DefValue is null ? "" : billStatusField.DefValue.Value;
					dt.Columns.Add(newFieldName);

					// 字段填默认值
					foreach(DataRow dr in dt.Rows)
						{
						dr[newFieldName] = defaultValue;
						}
					}
				}
			}
		private void FillBillTypeField(EntityRefInfo entityRefInfo, DataTable dt)
			{
			// The form id is written only to head tables, into the form's FormIdFieldName column.
			if(!(entityRefInfo.CurEntity is HeadEntity))
				{
				return;
				}

			Form form = this._billMapBusiness.GetForm();
			string formIdFieldName = form.FormIdFieldName.ToUpper();
			if(string.IsNullOrWhiteSpace(formIdFieldName))
				{
				return;
				}
			string tableName = dt.TableName;
			Dictionary<string, string> dbTableColumn = this.GetDBTableColumn(tableName);

			if(!dbTableColumn.TryGetValue(formIdFieldName, out string newFieldName))
				{
				return;
				}
			if(dt.Columns.Contains(newFieldName))
				{
				return;
				}


			dt.Columns.Add(newFieldName);
			
			// 字段填默认值
			foreach(DataRow dr in dt.Rows)
				{
				dr[newFieldName] = form.Id;
				}
			}


		private void FillOrgField(EntityRefInfo entityRefInfo, DataTable dt)
			{

			string tableName = dt.TableName;
			Dictionary<string, string> dbTableColumn = this.GetDBTableColumn(tableName);

			foreach(Field field in entityRefInfo.CurEntity.Fields)
				{
				if(field is OrgField orgField)
					{
					string fieldName = orgField.FieldName.ToUpper();
					if(!dbTableColumn.TryGetValue(fieldName, out string newFieldName))
						{
						continue;
						}
					if(dt.Columns.Contains(newFieldName))
						{
						continue;
						}
					// Every row gets the bill map's use organization, converted to long from
					// UseOrgId_Id.
					long useOrgId = Convert.ToInt64(this.BillMapDobj["UseOrgId_Id"]);
					dt.Columns.Add(newFieldName);
					foreach(DataRow row in dt.Rows)
						{
						row[newFieldName] = useOrgId;
						}
					}
				}

			}

		/// <summary>
		/// 填充序号
		/// </summary>
		private void FillSeqField(EntityRefInfo entityRefInfo, EntityRefInfo parentRefInfo, DataTable dt)
			{
			string tableName = dt.TableName;
			string seqFieldKey = entityRefInfo.CurEntity.SeqFieldKey;
			// Tables without a sequence field, or without a matching database column, are left
			// unchanged.
			if(string.IsNullOrWhiteSpace(seqFieldKey))
				{
				return;
				}
			seqFieldKey = seqFieldKey.ToUpper();

			Dictionary<string, string> dbTableColumn = this.GetDBTableColumn(tableName);
			if(!dbTableColumn.TryGetValue(seqFieldKey, out string newSeqFieldKey))
				{
				return;
				}
			if(dt.Columns.Contains(newSeqFieldKey))
				{
				return;
				}
			dt.Columns.Add(newSeqFieldKey);
			// 需要写序列号
			string parentKeyName = parentRefInfo.CurEntity.EntryPkFieldName;
			Dictionary<long, int> dic = new Dictionary<long, int>();
			// Numbering restarts at 1 for each parent key. For example, parent keys 7, 7, 9, 7
			// give 1, 2, 1, 3.
			foreach(DataRow dr in dt.Rows)
				{
				long pk = Convert.ToInt64(dr[parentKeyName]);
				if(!dic.TryGetValue(pk, out int seq))
					{
					seq = 1;
					dic.Add(pk, seq);
					}
				else
					{
					seq++;
					dic[pk] = seq;
					}
				dr[newSeqFieldKey] = seq;
				}

			}

		private void FillDefaultField(DataTable dt)
			{
			string table = dt.TableName;
			DataTable defaultDT = this.GenDefaultDT(table);
			if(defaultDT is null)
				{
				return;
				}

			Dictionary<string, string> dbTableColumn = this.GetDBTableColumn(table);
			foreach(DataColumn col in defaultDT.Columns)
				{
				string fieldName = col.ColumnName.ToUpper();
				if(!dbTableColumn.TryGetValue(fieldName, out string newFieldName))
					{
					continue;
					}
				if(!dt.Columns.Contains(newFieldName))
					{
					dt.Columns.Add(newFieldName);
					}
				foreach(DataRow row in dt.Rows)
					{
					// The value is read before any assignment. A DBNull cell is filled from the
					// single default row, and a string column is also filled when its value is
					// empty.
					object value = row[newFieldName];
					if(value is DBNull)
						{
						row[newFieldName] = defaultDT.Rows[0][newFieldName];
						}
					if(dt.Columns[newFieldName].DataType == typeof(string))
						{
						if(value is null || value.ToString() == string.Empty)
							{
							row[newFieldName] = defaultDT.Rows[0][newFieldName];
							}
						}
					}
				}
			}

		private DataTable GenSDefaultDT(string table, DynamicObject dObj)
			{
			Dictionary<string, string> dbTableDic = this.GetDBTableColumn(table);

			// Builds one SELECT over the map's default expressions, so each Default is a SQL
			// expression evaluated by the database. For example, "'A'" on FSTATUS becomes "select
			// 'A' as FSTATUS".
			DynamicObjectCollection beItems = dObj["BillMapEntry"] as DynamicObjectCollection;
			List<string> selectFieldItems = new List<string>();
			foreach(var fieldItem in beItems)
				{
				string fieldName = fieldItem["DestFieldFieldName"] as string;
				if(string.IsNullOrWhiteSpace(fieldName))
					{
					continue;
					}
				fieldName = fieldName.ToUpper();
				string defaultValue = fieldItem["Default"] as string;
				if(string.IsNullOrWhiteSpace(defaultValue))
					{
					continue;
					}
				// Source-key fields never receive defaults.
				if(fieldName.StartsWith("FSrcPKId_", StringComparison.OrdinalIgnoreCase))
					{
					continue;
					}
				if(!dbTableDic.TryGetValue(fieldName, out string newFieldName))
					{
					continue;
					}
				selectFieldItems.Add($"{defaultValue} as {newFieldName}");
				}
			// Returning null when there are no defaults makes FillDefaultField skip the table.
			if(selectFieldItems.Count == 0)
				{
				return null;
				}
			string sql = string.Format("select {0}", string.Join(",", selectFieldItems));
			DataTable retTable = DBUtils.ExecuteDataSet(this._ctx, sql).Tables[0];
			return retTable;
			}

		private DataTable GenDefaultDT(string curTable)
			{
			// The cache is built on the first call, covering every target entity's main and split
			// tables. Later calls only index into it.
			if(this.defaultDT!=null)
				{
				return defaultDT[curTable];
				}
			this.defaultDT = new Dictionary<string, DataTable>();
			var entityMaps = this.BillMapDobj["EMapEntity"] as DynamicObjectCollection;
			foreach(var fieldItem in entityMaps)
				{
				var entityID = fieldItem["TargetEntity"] as string;
				if (string.IsNullOrWhiteSpace(entityID))
					continue;

				Entity entity = this._billMapBusiness.GetEntity(entityID);
				DataTable dt = this.GenSDefaultDT(entity.TableName, fieldItem);
				this.defaultDT.Add(entity.TableName, dt);

				foreach (SplitTable splitTable in entity.SplitTables)
					{
					string tableName = $"{entity.TableName}_{splitTable.Suffix}";
					dt = this.GenSDefaultDT(tableName, fieldItem);
					this.defaultDT.Add(tableName, dt);
					}
				}
			return defaultDT[curTable];
			}
		}
	}
