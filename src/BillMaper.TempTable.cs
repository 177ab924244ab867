/*
 * Stages one table of a bill entry for import. FillTempTB creates an empty temp table through
 * DBUtils with _ctx, shaped like the target table plus generated columns. It then reads the
 * matching rows from _dbIntergationDBServer and bulk-inserts them into that temp table.
 * FillFlexFields adds flex-field and base-data columns and joins to the same lists FillTempTB
 * builds, and FillBaseDataInfos receives those lists for base-data fields. The root entry's main
 * table is read one page at a time, and a child entry's main table is limited by its parent's
 * saved keys. Because those keys are saved in SourceTempTable when an entry's main table is
 * filled, parents must be filled before children and main tables before an entry's other tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.IntegrationService.IntegrationInitServer;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Log;

namespace Kingdee.BOS.App.IntegrationService
{
    internal partial class BillMaper : ISync
    {
        /// <summary>
        /// Returns the final source query after running it and bulk-inserting its rows into
        /// tbInfo.TempTable. tbInfo is the same object as entryInfo when the entry's main table is
        /// filled, and parentEntryInfo is null for the root entry.
        /// </summary>
        private string FillTempTB(EntryInfo entryInfo, EntryInfo parentEntryInfo, TableInfo tbInfo)
        {
            List<string> innerDestJoins = new List<string>();
            List<string> innerJoins = new List<string>();
            string entryPKField = entryInfo.CurEntry.EntryPkFieldName;
            // SQL literal used for the entry and parent key columns in the source select: a
            // single-space string when the form's key type is string, otherwise 0.
            string pkFieldType = _billBusinessInfo.GetForm().PkFieldType == EnumPkFieldType.String ? "' '" : "0";

            // The entry's key column is added to the temp table but selected as that literal
            // rather than read from the source.
            if (!string.IsNullOrWhiteSpace(entryPKField))
            {
                tbInfo.DestFields.Add(entryPKField);
                tbInfo.SourceFields.Add(string.Format(" {1} as {0} ", entryPKField, pkFieldType));
                entryInfo.DestAllFields.Add(entryPKField);
            }

            // Child entries that are not multi-language tables also carry the parent entry's key
            // column, selected as the same literal.
            if (parentEntryInfo != null && tbInfo.CurTableType != TableType.MLTable && !string.IsNullOrWhiteSpace(entryPKField))
            {
                string parentPKField = parentEntryInfo.CurEntry.EntryPkFieldName;

                tbInfo.DestFields.Add(parentPKField);
                entryInfo.DestAllFields.Add(parentPKField);
                tbInfo.SourceFields.Add(string.Format(" {1} as {0} ", parentPKField, pkFieldType));
            }
            else if (tbInfo.CurTableType != TableType.MLTable)
            {
                // Otherwise, non multi-language tables get the form ID column filled with the
                // form's Id as a string literal; the DestAllFields check keeps it from being added
                // twice to one entry.
                string formIdFieldName = _billBusinessInfo.GetForm().FormIdFieldName;
                if (!string.IsNullOrWhiteSpace(formIdFieldName) && !entryInfo.DestAllFields.Contains(formIdFieldName))
                {
                    tbInfo.DestFields.Add(formIdFieldName);
                    entryInfo.DestAllFields.Add(formIdFieldName);
                    tbInfo.SourceFields.Add(string.Format("'{0}' as {1}", _billBusinessInfo.GetForm().Id,
                        formIdFieldName));
                }
            }

            string fieldSeq = entryInfo.CurEntry.SeqFieldKey;
            // Only for the entry's main table, the sequence column is a row number that restarts
            // for each foreign-key value and is ordered by the source keys. For example, two rows
            // sharing one foreign key with keys 5 and 9 get 1 and 2.
            if (tbInfo == entryInfo && !string.IsNullOrWhiteSpace(entryInfo.CurEntry.SeqFieldKey) && !entryInfo.DestAllFields.Contains(fieldSeq))
            {
                //分组行号：partition by group_field order by field asc
                entryInfo.DestAllFields.Add(fieldSeq);
                var seqSql =
                    string.Format("row_number() over (partition by {1} order by {2}) {0}",
                                  entryInfo.CurEntry.SeqFieldKey,
                                  string.Join(",", entryInfo.SourceFKFields.Keys),
                                  string.Join(",", entryInfo.SourcePKFields));
                tbInfo.SourceFields.Add(seqSql);
                tbInfo.DestFields.Add(fieldSeq);
            }

            // Multi-language tables get FLOCALEID set to the context's default LCID and FPKID set
            // to 0 on every row.
            if (tbInfo.CurTableType == TableType.MLTable)
            {
                tbInfo.DestFields.Add("FLOCALEID");
                entryInfo.DestAllFields.Add("FLOCALEID");
                tbInfo.SourceFields.Add(string.Format("{0} as FLOCALEID", _ctx.DefaultLocale.LCID));
                tbInfo.DestFields.Add("FPKID");
                entryInfo.DestAllFields.Add("FPKID");
                tbInfo.SourceFields.Add("0 as FPKID");
            }

            string wheres = string.Empty;
            // The table's filters are joined with "and"; with no filters, the source subquery has
            // no where clause.
            if (tbInfo.Wheres.Count > 0)
            {
                wheres = string.Format(" where {0} ", string.Join(" and ", tbInfo.Wheres));
            }

            // The destination join list starts from the target table, so the schema copy below
            // takes its column types from it.
            innerDestJoins.Add(tbInfo.TargetTable);

            // The source side starts with a filtered subquery over the entry's source table under
            // its alias, followed by the shared source joins.
            innerJoins.Add(string.Format("(select {1} from {0} {3}) {2}", entryInfo.SourceTable,
                string.Join(", ", tbInfo.InnerSourceFields), entryInfo.SourceAlias, wheres));

            innerJoins.AddRange(this.innerJoins);

            // Schema joins start from the bare source table; here they feed the row-less type
            // query for added source columns.
            var schemaInnerJoins = new List<string>()
            {
                string.Format("{0}", entryInfo.SourceTable)
            };

            schemaInnerJoins.AddRange(_schemaInnerJoins);

            // Base-data fields, then item-class fields, then flex fields extend the destination
            // joins, source joins, schema joins and column lists.
            FillBaseDataInfos(entryInfo, tbInfo , innerDestJoins , innerJoins,tbInfo.BaseDataFieldInfos,schemaInnerJoins , null, "", "","");


            foreach (var itemClassFieldInfo in tbInfo.ItemClassFieldInfos)
            {
                FillBaseDataInfos(entryInfo, tbInfo, innerDestJoins, innerJoins, itemClassFieldInfo.BaseDataInfoList, schemaInnerJoins , null, "", "","");
            }


            foreach (var flexValueFieldInfo in tbInfo.FlexValueList)
            {
                // Only mapped flex fields with a source column are joined. The flex table
                // inner-joins the target table on its key, and the flex source table is
                // left-joined to the entry's source alias.
                if (flexValueFieldInfo.HasMap && !string.IsNullOrWhiteSpace(flexValueFieldInfo.SourceField))
                {
                    var flexEntry = flexValueFieldInfo.CurFlexValueField.RelateFlexBusinessInfo.RootTable.Entity;
                    innerDestJoins.Add(string.Format(" inner join {2} {3} on {3}.{4} = {0}.{1} ",
                        tbInfo.TargetTable, flexValueFieldInfo.CurFlexValueField.FieldName, flexEntry.TableName,
                        flexValueFieldInfo.TableTempName, flexEntry.EntryPkFieldName));

                    innerJoins.Add(string.Format(" left join {0} {1} on {1}.{2} = {3}.{4} ", flexValueFieldInfo.SourceTable, flexValueFieldInfo.TableTempName, flexValueFieldInfo.SourcePKField, tbInfo.CurEntryInfo.SourceAlias, flexValueFieldInfo.SourceField));


                    FillFlexFields(entryInfo, tbInfo, innerDestJoins, innerJoins, flexValueFieldInfo, schemaInnerJoins);

                }
            }

            // The shared destination joins are appended only for the root entry's main table.
            if (parentEntryInfo == null && tbInfo == entryInfo)
                innerDestJoins.AddRange(this.innerDestJoins);
            // Each destination field is qualified with the target table name before the schema
            // copy.
            foreach (var fieldName in tbInfo.DestFields)
            {
                tbInfo.NeededAddDestColumns.Add(tbInfo.TargetTable + "." + fieldName);
            }

            // Selecting into the temp table with an always-false condition creates it with the
            // destination column types and no rows.
            string TempSql = string.Format("/*dialect*/select {0} into {1} from {2} where 1<>1",
                string.Join(",", tbInfo.NeededAddDestColumns), tbInfo.TempTable, string.Join(" ", innerDestJoins));
            DBUtils.Execute(_ctx, TempSql);

            // Columns with no destination counterpart take their types from a schema query on the
            // integration server, and each returned schema row becomes an add-column statement.
            if (tbInfo.NeededAddSourceColumns.Count > 0)
            {
                DataTable addColumnTableSchema = IntegrationInitHelper.GetSchemaTable(_ctx, _dbIntergationDBServer,
                    string.Format("select {0} from {1} where 1<>1",
                        string.Join(", ", tbInfo.NeededAddSourceColumns),
                        string.Join(" ", schemaInnerJoins)));

                foreach (DataRow addColumnRow in addColumnTableSchema.Rows)
                {
                    tbInfo.NeededAddColumns.Add(IntegrationInitHelper.GetAddColumnSQL(addColumnRow, tbInfo.TempTable));
                }
            }
            // The root entry's temp tables get an int column under a random name, and the root
            // main table's paging query below emits its row number under that name.
            if (parentEntryInfo == null)
            {
                _rowNumField = IntegrationInitHelper.GetRandomString(entryInfo.DestAllFields);
                Logger.Info("集成平台", "随机字段：编码字段：" + string.Format(" alter table {0} add {1} int", tbInfo.TempTable, _rowNumField),true);
                tbInfo.NeededAddColumns.Add(string.Format(" alter table {0} add {1} int", tbInfo.TempTable, _rowNumField));
            }
           
            // These alter statements depend on the temp table created above, and they run together
            // in one batch.
            if (tbInfo.NeededAddColumns.Count > 0)
            {
                DBUtils.ExecuteBatch(_ctx, tbInfo.NeededAddColumns, tbInfo.NeededAddColumns.Count);
            }

            string sql = "select {0} from {1}";
           
            // obtainSql selects the source fields over the source joins; later steps wrap or
            // filter it before it runs.
            string obtainSql = string.Format(sql, string.Join(",", tbInfo.SourceFields), string.Join(" ", innerJoins));
         
            // This block only logs the source query's column types against the temp table's; any
            // exception inside it is caught and the load continues.
            try
            {
                DataTable tempTableSchema = IntegrationInitHelper.GetSchemaTable(_ctx, _dbIntergationDBServer,
                    obtainSql + " where 1 <> 1 ");

                IDataReader tempDataReader = DBUtils.ExecuteReader(_ctx, "select * from " + tbInfo.TempTable);
                DataTable tempRead = null;
                try
                {
                    tempRead = tempDataReader.GetSchemaTable();
                }
                finally
                {
                    if (tempDataReader != null)
                    {
                        tempDataReader.Dispose();
                    }
                }

                // Column lookups ignore case, so names that differ only in letter case match.
                Dictionary<string, DataRow> tmpSchemaDic = new Dictionary<string, DataRow>(StringComparer.OrdinalIgnoreCase);

                foreach (DataRow tmprow in tempRead.Rows)
                {
                    string tmpColumnName = tmprow["ColumnName"].ToString();
                    tmpSchemaDic.Add(tmpColumnName, tmprow);
                }

                Dictionary<string, DataRow> schemaDic = new Dictionary<string, DataRow>(StringComparer.OrdinalIgnoreCase);

                foreach (DataRow row in tempTableSchema.Rows)
                {
                    string columnName = row["ColumnName"].ToString();
                    schemaDic.Add(columnName, row);
                }

                Logger.Info("集成平台","以下是字段类型及其比较日志",true);

                // For each source column, a type mismatch is logged when the temp table has a
                // column of that name, and then both types are logged.
                foreach (DataRow row in tempTableSchema.Rows)
                {
                    string columnName = row["ColumnName"].ToString();
                    string dataTypeName = row["DataTypeName"].ToString();

                    DataRow targetRow;

                    if (tmpSchemaDic.TryGetValue(columnName, out targetRow))
                    {

                        string targetDataTypeName = targetRow["DataTypeName"].ToString();
                        if (!targetDataTypeName.Equals(dataTypeName, StringComparison.OrdinalIgnoreCase))
                        {
                            Logger.Info("集成平台", columnName + "类型不同", true);
                        }
                        Logger.Info("集成平台", columnName + "||目标字段类别：DataType(" + targetRow["DataType"].ToString() + "),DataTypeName（" + targetDataTypeName + "）", true);
                    }

                    Logger.Info("集成平台", columnName + "||源字段类别：DataType(" + row["DataType"].ToString() + "),DataTypeName（" + dataTypeName + "）", true);
                }

                Logger.Info("集成平台", "以下为源没有，而目标有的字段", true);
                // Temp-table columns that the source query lacks are listed next.
                foreach (DataRow row in tempRead.Rows)
                {
                    string columnName = row["ColumnName"].ToString();

                    if (!schemaDic.ContainsKey(columnName))
                    {
                        Logger.Info("集成平台", columnName + "||目标字段类别：DataType(" + row["DataType"].ToString() + "),DataTypeName（" + row["DataTypeName"].ToString() + "）", true);
                    }
                }
                

            }catch(Exception)
            { 
            
            }
            // For the root entry's main table only, the saved key tables are refreshed when a
            // parent field is set, and then paging is applied.
            if (parentEntryInfo == null && tbInfo == entryInfo)
            {
                if (_parentField != null)
                {
                    // An existing key table is emptied and dropped so that select into can
                    // recreate it; on the first call its name is taken from _mapIDTempTable.
                    if (!string.IsNullOrWhiteSpace(_sourceTempTable))
                    {
                        _dbIntergationDBServer.ExecteNonQuery(CommandType.Text,
                            string.Format("TRUNCATE TABLE {0}", _sourceTempTable));
                        _dbIntergationDBServer.ExecteNonQuery(CommandType.Text,
                            string.Format("drop table {0}", _sourceTempTable));
                    }
                    else
                    {
                        _sourceTempTable = _mapIDTempTable;
                    }

                    // This saves the keys of every source row matching the joins, not just the
                    // current page.
                    string selSql = string.Format("select {0}  into {2} from {1}",
                        string.Join(",", entryInfo.SourcePKFields),
                        string.Join(" ", innerJoins),_sourceTempTable);
                    _dbIntergationDBServer.ExecteNonQuery(CommandType.Text, selSql);

                    // The second table goes through the same replace-or-name step and is then
                    // filled as a copy of the first.
                    if (!string.IsNullOrWhiteSpace(_sourceParentTempTable))
                    {
                        _dbIntergationDBServer.ExecteNonQuery(CommandType.Text,
                            string.Format("TRUNCATE TABLE {0}", _sourceParentTempTable));
                        _dbIntergationDBServer.ExecteNonQuery(CommandType.Text,
                            string.Format("drop table {0}", _sourceParentTempTable));
                    }
                    else
                    {
                        _sourceParentTempTable = _messageIDTempTable;
                    }

                    _dbIntergationDBServer.ExecteNonQuery(CommandType.Text,
                        string.Format("select *  into {1} from {0}", _sourceTempTable, _sourceParentTempTable));

                    // Counts source rows whose root key column holds one of the saved keys.
                    // _isParentEnded becomes true when at least one row matches and false
                    // otherwise; with no parent field it is always true.
                    using (IDataReader childRowNumReader = _dbIntergationDBServer.ExecuteReader(CommandType.Text,
                        string.Format(
                            "select count(1) from {0} where {3} in (select {1} from {2}) ",
                            entryInfo.SourceTable, entryInfo.SourcePKFields[0],
                            _sourceParentTempTable, _ediMapServer.GetSourcePKFields(_rootEntryInfo.CurEntry.Key)[0])))
                    {
                        if (childRowNumReader.Read() && Convert.ToInt32(childRowNumReader[0]) > 0)
                        {
                            _isParentEnded = true;
                        }
                        else
                        {
                            _isParentEnded = false;
                        }
                    }
                }
                else
                {
                    _isParentEnded = true;
                }

                // Pages by a row number ordered on the source keys. For example, with CountInOnce
                // 1000, _curIndex 2 and _count equal to _mapCount, rows 2001 through 3000 are
                // read.
                string pageSql =
                    " select * from (select *, row_number() over (order by {4}) as {1} from ({0}) T0) T0 where {1} > {2} and {1} <= {3} ";
                obtainSql = string.Format(pageSql, obtainSql, _rowNumField, CountInOnce * _curIndex,
                    CountInOnce * (_curIndex + 1) - _count + _mapCount, string.Join(", ", tbInfo.CurEntryInfo.SourcePKFields));
            }

            // A child entry's main table keeps only rows whose foreign keys match the parent's
            // saved key table, which the parent's own call created.
            if (entryInfo == tbInfo && parentEntryInfo != null)
            {
                List<string> parentJoinOn = new List<string>();
                // Each foreign-key column is paired with its field in the parent's key table, and
                // all pairs must match.
                foreach (var kvp in entryInfo.SourceFKFields)
                {
                    var parentTableTempField = entryInfo.SourceFKFields[kvp.Key];
                    parentJoinOn.Add(string.Format(" {0}.{1} = T0.{2} ",
                        entryInfo.SourceAlias,
                        kvp.Key,
                        parentTableTempField));
                }

                string parentExists = string.Format(" Exists (select 1 from {0} T0 where {1})",
                    parentEntryInfo.SourceTempTable, string.Join(" and ", parentJoinOn));

                obtainSql = string.Format(" {0} where {1} ", obtainSql, parentExists);
            }

            // An entry's other tables keep only rows whose source keys appear in the key table
            // saved when the entry's main table was filled.
            if (entryInfo != tbInfo)
            {
                List<string> parentJoinOn = new List<string>();
                foreach (var field in entryInfo.SourcePKFields)
                {
                    parentJoinOn.Add(string.Format(" {1}.{0} = T0.{0} ", field, entryInfo.SourceAlias));
                }

                string parentExists = string.Format(" Exists (select 1 from {0} T0 where {1})",
                    entryInfo.SourceTempTable, string.Join(" and ", parentJoinOn));

                obtainSql = string.Format(" {0} where {1} ", obtainSql, parentExists);
            }

            DateTime begin = DateTime.Now;
            DataTable sourceTable;
            // The query runs on the integration server, and a failure is rethrown with the elapsed
            // time and the SQL.
            try
            {
                sourceTable =
                    _dbIntergationDBServer.ExecuteDataSet(CommandType.Text, obtainSql).Tables[0];

                if (entryInfo == tbInfo)
                {
                    //执行单据体子单据体时，需要取父单据体的有效数据
                    entryInfo.SourceTempTable = IntegrationInitHelper.GetTempSourceTableName(_dbIntergationDBServer,"0");
                    // The keys returned by this exact query are saved under a new name from
                    // GetTempSourceTableName, so that child entries and the entry's other tables
                    // can filter by them.
                    _dbIntergationDBServer.ExecteNonQuery(CommandType.Text,
                        string.Format("select {0} into {2} from ({1}) T0", string.Join(",", entryInfo.SourcePKFields), obtainSql, entryInfo.SourceTempTable));
                }
            }
            catch (Exception ex)
            {
                throw new Exception((DateTime.Now - begin) + ":obtainSql:" + obtainSql, ex);
            }

            // Only the root entry decides when the load ends: a page shorter than CountInOnce,
            // such as 320 rows when CountInOnce is 500, sets _isEnded.
            if (parentEntryInfo == null )
            {
                if (sourceTable.Rows.Count < CountInOnce)
                {
                    _isEnded = true;
                }
            }
            
            // The DataTable carries the temp table's name into BulkInserts.
            sourceTable.TableName = tbInfo.TempTable;

            List<string> col = new List<string>();
            foreach (DataColumn column in sourceTable.Columns)
            {
                col.Add(column.ColumnName);
            }

            try
            {
                // A failed bulk insert is rethrown with the source query appended to its message.
                DBUtils.BulkInserts(_ctx, sourceTable);
            }
            catch (Exception ex)
            {
                Exception E = new Exception(ex.Message + "\t\n" + obtainSql, ex);
                throw E;
            }

            return obtainSql;
        }

        /// <summary>
        /// Adds one flex field's columns to tbInfo: normal values read through the flex table
        /// alias, its source key columns, and the mapped or unmapped base-data fields inside it.
        /// tempInnerJoinOns is the destination join list and sourceInnerJoinOns the source join
        /// list. Each generated column name is added to entryInfo.DestAllFields, so later names are
        /// generated with it in the list.
        /// </summary>
        private void FillFlexFields(EntryInfo entryInfo, TableInfo tbInfo, List<string> tempInnerJoinOns, List<string> sourceInnerJoinOns, FlexValueFieldInfo flexValueFieldInfo, List<string> schemaInnerJoins)
        {
            List<BaseDataFieldInfo> childBaseDataFieldInfoList = flexValueFieldInfo.BaseDataInfoList;
            schemaInnerJoins.Add(string.Format(" inner join {0} {1} on {1}.{2} = {3}.{4} "
                , flexValueFieldInfo.SourceTable, flexValueFieldInfo.TableTempName, flexValueFieldInfo.SourcePKField,
                entryInfo.SourceAlias, flexValueFieldInfo.SourceField));
            // Each normal flex field gets a random column. Its destination value comes from the
            // flex table and its source value from the field mapped in DestSourceDic; it is
            // altered to nullable varchar(255), and tempDic records the key-to-column pair.
            foreach (var flexField in flexValueFieldInfo.NormalField)
            {
                string randomField = IntegrationInitHelper.GetRandomString(entryInfo.DestAllFields);
                Logger.Info("集成平台", "随机字段：弹性域字段（" + flexValueFieldInfo.CurFlexValueField.FieldName + "," + flexValueFieldInfo.CurFlexValueField.BDFlexType.FormId + "）：" + string.Format(" {0}.{1} as {2} ", flexValueFieldInfo.TableTempName, flexField.FieldName, randomField), true);
                entryInfo.DestAllFields.Add(randomField);
                string sourceField = flexValueFieldInfo.DestSourceDic[flexField.FieldName];
                tbInfo.NeededAddDestColumns.Add(string.Format(" {0}.{1} as {2} "
                , flexValueFieldInfo.TableTempName, flexField.FieldName, randomField));
                tbInfo.SourceFields.Add(string.Format(" {0}.{1} as {2} "
                , flexValueFieldInfo.TableTempName, sourceField, randomField));
                tbInfo.NeededAddColumns.Add(string.Format(" ALTER TABLE {0} alter column {1} varchar(255) null "
                , tbInfo.TempTable, randomField));
                flexValueFieldInfo.tempDic.Add(flexField.Key, randomField);

            }
            // Source key columns of the flex table exist only on the source side, so they go into
            // NeededAddSourceColumns, whose types FillTempTB reads from the integration server.
            foreach (var sourcePKField in flexValueFieldInfo.SourceBillPKFields)
            {
                var randomField = IntegrationInitHelper.GetRandomString(entryInfo.DestAllFields);
                string selectField = string.Format(" {0}.{1} as {2} ", flexValueFieldInfo.TableTempName, sourcePKField, randomField);
                Logger.Info("集成平台", "随机字段：弹性域字段（" + flexValueFieldInfo.CurFlexValueField.FieldName + "," + flexValueFieldInfo.CurFlexValueField.BDFlexType.FormId + "）源唯一标识：" + selectField, true);
                entryInfo.DestAllFields.Add(randomField);
                tbInfo.NeededAddSourceColumns.Add(selectField);
                tbInfo.SourceFields.Add(selectField);
                flexValueFieldInfo.tempDic.Add(sourcePKField, randomField);
            }
            foreach (var childBaseDataFieldInfo in childBaseDataFieldInfoList)
            {
                // A mapped base-data field inner-joins its lookup table, using ActualLookUpObject
                // when set, where the lookup key equals the field in the flex table.
                if (childBaseDataFieldInfo.HasMap)
                {
                    var lookUpObject = childBaseDataFieldInfo.ActualLookUpObject == null ? childBaseDataFieldInfo.CurBaseDataField.LookUpObject : childBaseDataFieldInfo.ActualLookUpObject;
                    var pkField = childBaseDataFieldInfo.CurBaseDataField.FieldName;
                    tempInnerJoinOns.Add(string.Format(" inner join {0} {3} on {3}.{1} = {4}.{2} ",
                        lookUpObject.TableName, lookUpObject.PkFieldName,
                        pkField, childBaseDataFieldInfo.BaseDataTableTempName, flexValueFieldInfo.TableTempName));

                    bool addLang = false;
                    // Each destination key field gets a random varchar(255) column, and
                    // multi-language fields read from the lookup's _L alias. KeyFieldMaps records
                    // the field key to column name.
                    foreach (var item in childBaseDataFieldInfo.DestBillKeyList)
                    {
                        var mapBizField = childBaseDataFieldInfo.CurBusinessInfo.GetField(item);
                        if (mapBizField is MultiLangTextField)
                        {
                            addLang = true;
                        }

                        string randomField = IntegrationInitHelper.GetRandomString(entryInfo.DestAllFields);
                        Logger.Info("集成平台", "随机字段：弹性域字段（" + flexValueFieldInfo.CurFlexValueField.FieldName + "," + flexValueFieldInfo.CurFlexValueField.BDFlexType.FormId + "）基础资料目标唯一标识：" + string.Format(" {0}.{1} as {2} ", (mapBizField is MultiLangTextField ? childBaseDataFieldInfo.BaseDataTableTempName + "_L" : childBaseDataFieldInfo.BaseDataTableTempName), mapBizField.FieldName, randomField), true);
                        childBaseDataFieldInfo.KeyFieldMaps.Add(item, randomField);
                        entryInfo.DestAllFields.Add(randomField);

                        tbInfo.NeededAddDestColumns.Add(string.Format(" {0}.{1} as {2} "
                        , (mapBizField is MultiLangTextField ? childBaseDataFieldInfo.BaseDataTableTempName + "_L" : childBaseDataFieldInfo.BaseDataTableTempName), mapBizField.FieldName, randomField));
                        tbInfo.NeededAddColumns.Add(string.Format(" ALTER TABLE {0} alter column {1} varchar(255) null "
                        , tbInfo.TempTable, randomField));

                    }

                    // The _L table is left-joined once, after the loop, if any key field was
                    // multi-language.
                    if (addLang)
                    {
                        tempInnerJoinOns.Add(string.Format(" left join {0}_L as {2}_L on {2}.{1} = {2}_L.{1} ",
                            lookUpObject.TableName, lookUpObject.PkFieldName, childBaseDataFieldInfo.BaseDataTableTempName));
                    }

                    // Base-data fields referenced by this one are passed to FillBaseDataInfos
                    // together with the flex table alias.
                    FillBaseDataInfos(entryInfo, tbInfo, tempInnerJoinOns, sourceInnerJoinOns, childBaseDataFieldInfo.RefBaseDataFieldList, schemaInnerJoins, childBaseDataFieldInfo, "","", flexValueFieldInfo.TableTempName);
                }
                else
                {
                    // An unmapped base-data field copies its value straight from the entry's
                    // source alias. Its column type follows the lookup key type: varchar(36) for
                    // string keys and int otherwise.
                    var fieldName = childBaseDataFieldInfo.CurBaseDataField.FieldName;
                    var bizField = flexValueFieldInfo.CurFlexValueField.RelateFlexBusinessInfo.GetField(fieldName);
                    var randomField = IntegrationInitHelper.GetRandomString(entryInfo.DestAllFields);
                    Logger.Info("集成平台", "随机字段：弹性域字段（" + flexValueFieldInfo.CurFlexValueField.FieldName + "," + flexValueFieldInfo.CurFlexValueField.BDFlexType.FormId + "）基础资料字段：" + string.Format(" {0}.{1} as {2} ", IntegrationInitHelper.GetTable(bizField), bizField.FieldName, randomField), true);
                    childBaseDataFieldInfo.KeyFieldMaps.Add(fieldName, randomField);
                    entryInfo.DestAllFields.Add(randomField);

                    tbInfo.NeededAddDestColumns.Add(string.Format(" {0}.{1} as {2} "
                    , IntegrationInitHelper.GetTable(bizField), bizField.FieldName, randomField));
                    tbInfo.SourceFields.Add(string.Format(" {0}.{1} as {2} ",
                       entryInfo.SourceAlias, childBaseDataFieldInfo.CurBaseDataField.FieldName, randomField));
                    tbInfo.NeededAddColumns.Add(string.Format(" ALTER TABLE {0} alter column {1} {2} null "
                    , tbInfo.TempTable, randomField, childBaseDataFieldInfo.CurBaseDataField.LookUpObject.PkFieldType == EnumPkFieldType.String ? " varchar(36) " : " int "));
                }

            }
        }
    }
}
