using WorkerService.Interface;
using Shared.SQL.Interface;
using BC.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Model;

namespace WorkerService
{
    public class SynchService: ISynchService
    {
        private readonly ISQLConfigRepository _sqlConfigRepository;
        private readonly ISQLDataRepository _sqlDataRepository;
        private readonly IBCDataRepository _bcDataRepository;
        private readonly IBCDataStatusRepository _bcDataStatusRepository;
        private readonly IBCDataDeltaRepository _bcDataDeltaRepository;
        private readonly ISQLUtilities _sqlUtilities;

        public SynchService(
            ISQLConfigRepository sqlConfigRepository,
            ISQLDataRepository sqlDataRepository,
            IBCDataRepository bcDataRepository,
            IBCDataStatusRepository bcDataStatusRepository,
            IBCDataDeltaRepository bcDataDeltaRepository,
            ISQLUtilities sqlUtilities)
        {
            _sqlConfigRepository = sqlConfigRepository;
            _sqlDataRepository = sqlDataRepository;
            _bcDataRepository = bcDataRepository;
            _bcDataStatusRepository = bcDataStatusRepository;
            _bcDataDeltaRepository = bcDataDeltaRepository;
            _sqlUtilities = sqlUtilities;
        }

        public async Task<SyncResult> SynchronizeLogEmails(List<LogEmail> bcLogEmails, List<LogEmail> sqlLogEmails)
        {
            SyncResult syncResult = new SyncResult();

            try
            {
                // BC-Log-emails which are not in SQL: insert log-email or update log-email
                foreach (LogEmail bcLogEmail in bcLogEmails)
                {
                    // Log emails are matched on the exact Email value. Only a change in
                    // NotifyInterval causes an update.
                    LogEmail logEmail = sqlLogEmails.Where(x => x.Email == bcLogEmail.Email).FirstOrDefault();
                    if (logEmail == null)
                    {
                        // Add it to SQL
                        await _sqlConfigRepository.InsertBC2SQLLogEmail(bcLogEmail);
                    }
                    else if (bcLogEmail.NotifyInterval != logEmail.NotifyInterval)
                    {
                        // Log-email is changed in BC, update log-email
                        await _sqlConfigRepository.UpdateBC2SQLLogEmail(bcLogEmail);
                    }
                }

                // SQL-Log-emails which are not in BC, delete log-email
                foreach (LogEmail sqlLogEmail in sqlLogEmails)
                {
                    // An SQL log email with no matching BC email is deleted.
                    LogEmail bcLogEmail = bcLogEmails.Where(x => x.Email == sqlLogEmail.Email).FirstOrDefault();

                    if (bcLogEmail == null)
                    {
                        // Remove it from SQL
                        await _sqlConfigRepository.DeleteBC2SQLLogEmail(sqlLogEmail);
                    }
                }

            }
            catch (Exception e)
            {
                syncResult.Success = false;
                syncResult.AddMessage(e.Message, e);
            }

            return syncResult;
        }

        public async Task<SyncResult> RunStatisticsMaintenanceAsync()
        {
            SyncResult syncResult = new SyncResult();
            try
            {
                // Any exception from the maintenance step is returned as a failed result and is
                // not thrown to the caller.
                await _sqlDataRepository.RunStatisticsMaintenanceAsync();
            }
            catch (Exception e)
            {
                syncResult.Success = false;
                syncResult.AddMessage(e.Message, e);
                return syncResult;
            }

            return syncResult;
        }

        public async Task<SyncResult> SynchronizeCompany(List<Company> bcCompanies, List<Company> sqlCompanies)
        {
            SyncResult syncResult = new SyncResult();

            try
            {
                // BC-companies which are not in SQL: insert company or update company
                foreach (Company bcCompany in bcCompanies)
                {
                    Company sqlCompany = sqlCompanies.Where(x => x.CompanyId == bcCompany.CompanyId).FirstOrDefault();
                    if ( sqlCompany == null)
                    {
                        await _sqlConfigRepository.InsertBC2SQLCompany(bcCompany);
                        // No need to create column for each table, it should be done by ReCreateTables if we want to Replicate data for the table. 
                        // If we later decide to Replicate data for the table, the table will be created with all columns
                    }
                    else // company changed, update table and columns if needed
                    {
                        // The company row is updated only when its name, include flag or code
                        // differs. The include-flag branches below run before that update.
                        if (sqlCompany.CompanyName != bcCompany.CompanyName || sqlCompany.IncludeCompany != bcCompany.IncludeCompany || sqlCompany.CompanyCode != bcCompany.CompanyCode)
                        {
                            // When a company becomes included, every table is queued for a
                            // recreate, because none of that company's rows were replicated while
                            // it was excluded.
                            if ((bcCompany.IncludeCompany) && (sqlCompany.IncludeCompany == false))
                            {
                                // set tables to ReCreate
                                foreach (TableSchema table in await _sqlConfigRepository.GetBC2SQLTables())
                                {
                                    await _sqlConfigRepository.InsertTableToReCreate(table.TableId, "Include Company Changed", table.TableName);
                                }
                            }
                            // When a company becomes excluded, its rows are deleted from every
                            // table, but the tables themselves stay.
                            if ((bcCompany.IncludeCompany == false) && (sqlCompany.IncludeCompany == true))
                            {
                                // Remove data for Tables for removed "company".
                                // So we don't need to remove tables
                                List<TableSchema> tables = await _sqlConfigRepository.GetBC2SQLTables();
                                foreach (TableSchema table in tables)
                                {
                                    await _sqlDataRepository.DeleteData(table.TableName, sqlCompany.CompanyCode);
                                }    
                            }

                            // Always update company
                            await _sqlConfigRepository.UpdateBC2SQLCompany(bcCompany);
                        }
                        // Rows are stored under the company code, so a new code requires every
                        // table to be rebuilt. This compares the old SQL values, read before the
                        // update above.
                        if (sqlCompany.CompanyCode != bcCompany.CompanyCode)
                        {
                            // Set Tables to reCreate
                            List<TableSchema> tables = await _sqlConfigRepository.GetBC2SQLTables();
                            foreach (TableSchema table in tables)
                            {
                                await _sqlConfigRepository.InsertTableToReCreate(table.TableId, "Company Code Changed", table.TableName);
                            }
                        }
                    }
                }

                // SQL-companies which are not in BC
                foreach (Company sqlCompany in sqlCompanies)
                {
                    Company company = bcCompanies.Where(x => x.CompanyId == sqlCompany.CompanyId).FirstOrDefault();

                    // A company that is no longer in BC has its rows deleted from every table
                    // before its config row is removed, because the delete needs the old
                    // CompanyCode.
                    if (company == null)
                    {
                        // Remove data for Tables for removed "company"
                        // So we don't need to remove tables
                        List<TableSchema> tables = await _sqlConfigRepository.GetBC2SQLTables();
                        foreach (TableSchema table in tables)
                        {
                            await _sqlDataRepository.DeleteData(table.TableName, sqlCompany.CompanyCode);
                        }
                        // Then remove company
                        await _sqlConfigRepository.DeleteBC2SQLCompany(sqlCompany);
                    }
                }

            }
            catch (Exception e)
            {
                syncResult.Success = false;
                syncResult.AddMessage(e.Message, e);
            }

            return syncResult;
        }

        public async Task<SyncResult> SynchronizeField(List<FieldSchema> bcFields, List<FieldSchema> sqlFields)
        {
            SyncResult syncResult = new SyncResult();
            try
            {
                // Get Configuration
                await _sqlConfigRepository.GetBC2SQLCompanies();
                List<TableSchema> tables = await _sqlConfigRepository.GetBC2SQLTables();
                await _sqlConfigRepository.GetBC2SQLFields();
                // BC-fields which are not in SQL: Create column or Update column
                foreach (FieldSchema bcField in bcFields)
                {
                    // Fields are matched on the (TableID, FieldID) pair. A field name on its own
                    // does not identify a field.
                    FieldSchema sqlField = sqlFields.Where(x => x.TableID == bcField.TableID && x.FieldID == bcField.FieldID).FirstOrDefault();
                    if (sqlField == null)
                    {
                        // First throws when the field's table is not in the table config. The
                        // catch then ends the field sync with an error.
                        var sqlTable = tables.Where(x => x.TableId == bcField.TableID).Select(x => x.TableName).First();

                        // Create Column and replicate table
                        await _sqlConfigRepository.InsertTableToReCreate(bcField.TableID, "Field has been added", sqlTable);
                        // Add field to Field-config
                        await _sqlConfigRepository.InsertBC2SQLField(bcField);
                    }
                    else
                    {
                        if (sqlField.FieldName != bcField.FieldName || sqlField.FieldType != bcField.FieldType || sqlField.PrimaryKey != bcField.PrimaryKey || sqlField.FieldLength != bcField.FieldLength)
                        {
                            // Update column and replicate table
                            var sqlTable = tables.Where(x => x.TableId == sqlField.TableID).Select(x => x.TableName).First();
                            await _sqlConfigRepository.InsertTableToReCreate(sqlField.TableID, "Field has changed", sqlTable);

                            // Replace the changed field in Field-config, so the recreate builds the new definition
                            await _sqlConfigRepository.DeleteBC2SQLField(sqlField);
                            await _sqlConfigRepository.InsertBC2SQLField(bcField);
                        }
                    }
                }

                // SQL-field which is not in BC: Drop SQL-column
                var deleteFields = sqlFields.ExceptBy(bcFields.Select(x => new { x.TableID, x.FieldID }), e => new { e.TableID, e.FieldID }).ToList();
                foreach (var deleteField in deleteFields)
                {
                    await _sqlDataRepository.DropColumn(deleteField);
                    await _sqlConfigRepository.DeleteBC2SQLField(deleteField);
                }
            }
            catch (Exception e)
            {
                syncResult.Success = false;
                syncResult.AddMessage(e.Message, e);
            }

            return syncResult;
        }

        public async Task<SyncResult> SynchronizeTable(List<TableSchema> bcTables, List<TableSchema> sqlTables)
        {
            SyncResult syncResult = new SyncResult();

            try
            {
                // BC-tables which are not in SQL: Create table or update table
                foreach (TableSchema bcTable in bcTables)
                {
                    // Tables are matched by TableId, so a renamed table is treated as a change,
                    // not as a new table plus a dropped one.
                    TableSchema table = sqlTables.Where(x=>x.TableId == bcTable.TableId).FirstOrDefault();
                    if (table == null)
                    {
                        // Create and replicate without any fields, 
                        await _sqlConfigRepository.InsertTableToReCreate(bcTable.TableId, "New Table in BC", bcTable.TableName); // fields will be added when fields are syncronized

                        // Add table to Table-config
                        await _sqlConfigRepository.InsertBC2SQLTable(bcTable);
                    }
                    else if (bcTable.TableName != table.TableName) // Table is changed in BC
                    {
                        // Rename table and replicate
                        await _sqlConfigRepository.InsertTableToReCreate(bcTable.TableId, "Table Name Changed", table.TableName);

                        // Rename table in Table-config
                        await _sqlConfigRepository.UpdateBC2SQLTable(bcTable);
                    }
                }

                // SQL-table which is not in BC: Drop SQL-table
                List<TableSchema> deleteTables = sqlTables.ExceptBy(bcTables.Select(x => x.TableId), e => e.TableId).ToList();
                if (deleteTables.Count!=0)
                {
                    foreach (TableSchema deleteTable in deleteTables)
                    {
                        // Drop SQL-table
                        await _sqlDataRepository.DropTable(deleteTable, "");

                        // Delete table and fields from Table-config
                        await _sqlConfigRepository.DeleteBC2SQLFields(deleteTable.TableId);
                        await _sqlConfigRepository.DeleteBC2SQLTable(deleteTable);
                        await _sqlConfigRepository.DeleteTableReCreate(deleteTable);

                        // Remove any checkpoints and staged data of an interrupted recreate
                        await _sqlConfigRepository.DeleteTableReCreateProgress(deleteTable.TableId);
                        await _sqlDataRepository.DropTable(deleteTable, _sqlDataRepository.StagingSchema);
                    }
                }
            }
            catch (Exception e)
            {
                syncResult.Success = false;
                syncResult.AddMessage(e.Message, e);
            }

            return syncResult;
        }

        public async Task<SyncResult> ReCreateTables(TenantSetup tenantSetup, CancellationToken cancellationToken = default)
        {
            SyncResult syncResult = new SyncResult();

            // The config and BC data statuses are read once for the whole run. Changes made while
            // it runs are caught only by the fingerprint check in FinalizeReCreatedTable.
            List<TableSchema> tablesToReCreate = await _sqlConfigRepository.TablesToReCreate();
            List<FieldSchema> bc2sqlFields = await _sqlConfigRepository.GetBC2SQLFields();
            List<TableSchema> bc2sqlTables = await _sqlConfigRepository.GetBC2SQLTables();
            List<Company> bc2sqlCompanies = await _sqlConfigRepository.GetBC2SQLCompanies();
            DataStatuses dataStatuses = await _bcDataStatusRepository.GetDataStatuses(tenantSetup);
            // Without data statuses no table can be paged, so nothing is recreated in this run.
            if (dataStatuses.ErrorInBCResponse)
            {
                syncResult.Success = false;
                syncResult.AddMessage("ReCreateTables aborted: GetDataStatuses failed: " + dataStatuses.ErrorMessageBC, dataStatuses.ErrorDetailBC);
                return syncResult;
            }

            foreach (TableSchema tableToReCreate in tablesToReCreate)
            {
                // Cancellation is checked between tables. Tables not yet started stay in the
                // recreate list.
                if (cancellationToken.IsCancellationRequested)
                {
                    syncResult.Success = false;
                    syncResult.AddMessage("Table (re)creation was cancelled, remaining tables will be processed next run", "");
                    return syncResult;
                }

                // Name and fields are taken from the Table- and Field-config; the queued name is the
                // one to drop, which differs after a rename.
                string tableNameToDrop = tableToReCreate.TableName;
                string tableToCreateName = bc2sqlTables.Where(x => x.TableId == tableToReCreate.TableId).Select(x => x.TableName).First();
                tableToReCreate.TableName = tableToCreateName;
                tableToReCreate.Fields = bc2sqlFields.Where(x => x.TableID == tableToReCreate.TableId).ToList();

                // Create or replicate table
                SyncResult syncResultTemp = await ReCreateTableFetch(tenantSetup, tableToReCreate, bc2sqlCompanies, dataStatuses, cancellationToken);
                // if error add error message to syncResult
                if (!syncResultTemp.Success)
                {
                    // Error message
                    foreach (SyncMessage msg in syncResultTemp.MessageList)
                    {
                        syncResult.Success = false;
                        syncResult.AddMessage("Recreate Table failed: " + tableToCreateName + " Error Message: " + msg.Message, msg.Detail);
                    }
                    // The first failing table stops the run. The tables after it stay queued for
                    // the next run.
                    return syncResult;
                }
                // A renamed table now stands under its new name, so the one under the old name goes.
                if (tableNameToDrop != tableToCreateName)
                {
                    await _sqlDataRepository.DropTable(new TableSchema { TableId = tableToReCreate.TableId, TableName = tableNameToDrop }, "");
                }
            }
            return syncResult;
        }

        /// <summary>
        /// Enriches a [SyncRowVersion] FieldData with the schema BigInteger so it is never downgraded
        /// by the table schema, which is built the same way and has no FieldID 0.
        /// </summary>
        private static bool EnrichSyncRowVersionField(FieldData field)
        {
            // FieldId 0 marks the [SyncRowVersion] value. It has no entry in the field config, so
            // it is given fixed metadata here. The caller skips the config lookup when this
            // returns true.
            if (field.FieldId != 0)
                return false;

            field.FieldName = "SyncRowVersion";
            field.FieldType = "BigInteger";
            field.PrimaryKey = false;
            field.SystemId = false;
            return true;
        }

        /// <summary>
        /// Fingerprint of the field metadata used when building a table in staging (field id, name,
        /// field type, length, primary key). If it changes mid replicate, e.g. a field is changed or
        /// removed by another runner's sync, the staged data was built with a different data type.
        /// </summary>
        private static string ComputeFieldFingerprint(List<FieldSchema> fields)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Fields are ordered by FieldID so that the same set gives the same hash whatever
            // order the config returns them in. For example, fields 2 then 1 and fields 1 then 2
            // both hash the text "1|…\n2|…\n".
            foreach (FieldSchema field in fields.OrderBy(x => x.FieldID))
            {
                sb.Append(field.FieldID).Append('|')
                    .Append(field.FieldName).Append('|')
                    .Append(field.FieldType).Append('|')
                    .Append(field.FieldLength).Append('|')
                    .Append(field.PrimaryKey).Append('|')
                    .Append(field.SystemId).Append('\n');
            }
            // The hash is SHA-256 over the UTF-8 text, as an uppercase hex string of 64
            // characters. Only equality of these strings is ever used.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(sb.ToString())));
        }

        /// <summary>
        /// Finalizes a table whose staging has finished a full replicate: deletes staged rows of companies
        /// that stopped being included while staging, then flips the staging table into production atomically.
        /// Only on a fully successful flip does the done table get removed from TableReCreate, otherwise
        /// it stays, so the case is handled next run.
        /// </summary>
        private async Task FinalizeReCreatedTable(TableSchema tableToReCreate, string originalTableName, List<Company> bc2sqlCompanies, string fieldFingerprint, SyncResult syncResult)
        {
            // The field metadata can change during a long replicate (another runner's Config sync), staging
            // was then built with a different data type. Flipping it would crash on type-mismatched rows,
            // discard it instead.
            string currentFingerprint = ComputeFieldFingerprint((await _sqlConfigRepository.GetBC2SQLFields()).Where(x => x.TableID == tableToReCreate.TableId).ToList());
            // The fingerprint taken when the fetch started is compared with the current field
            // config. Any difference means the staged columns no longer match. The staging table
            // and its checkpoints are dropped, and the table stays in the recreate list, so the
            // next run starts over.
            if (currentFingerprint != fieldFingerprint)
            {
                await _sqlDataRepository.DropTable(tableToReCreate, _sqlDataRepository.StagingSchema);
                await _sqlConfigRepository.DeleteTableReCreateProgress(tableToReCreate.TableId);
                syncResult.Success = false;
                syncResult.AddMessage("Schema changed while recreating table " + tableToReCreate.TableName + ", the recreate will restart next run", "");
                return;
            }

            // Delete staged rows for companies that was removed (or stopped being included) while staging.
            // Covers both a BC company and an SQL only company-row.
            List<TableReCreateProgress> progressRows = await _sqlConfigRepository.GetTableReCreateProgress(tableToReCreate.TableId);
            List<Company> currentCompanies = await _sqlConfigRepository.GetBC2SQLCompanies();
            foreach (TableReCreateProgress progress in progressRows)
            {
                // A company is treated as gone when the current config no longer lists it as
                // included. This covers companies excluded or deleted after their rows were
                // staged.
                if (!currentCompanies.Any(x => x.CompanyId == progress.CompanyId && x.IncludeCompany))
                {
                    // The company code is taken from the list loaded at the start of the run,
                    // because a deleted company is no longer in the current list and its staged
                    // rows are stored under the old code.
                    var sqlCompany = bc2sqlCompanies.FirstOrDefault(x => x.CompanyId == progress.CompanyId);
                    if (sqlCompany != null)
                    {
                        await _sqlDataRepository.DeleteData(tableToReCreate.TableName, sqlCompany.CompanyCode, _sqlDataRepository.StagingSchema);
                    }
                }
            }

            // Rows updated by Data Delta while staging is older, clamp them up to the fetch's safe row version
            // so not even the next delta refetches them.
            foreach (TableReCreateProgress progress in progressRows)
            {
                var company = bc2sqlCompanies.FirstOrDefault(x => x.CompanyId == progress.CompanyId);
                if (company != null)
                {
                    // Each company's staged rows are clamped to the row version captured when that
                    // company's fetch first started. Rows changed after that point are then picked
                    // up by Data Delta, which uses MAX([SyncRowVersion]) as its watermark.
                    await _sqlDataRepository.ClampSyncRowVersion(tableToReCreate.TableName, company.CompanyCode, progress.FetchStartRowVersion, _sqlDataRepository.StagingSchema);
                }
            }

            // Alter original table and move temp data from "Staging"- to original schema
            Shared.Helper.OperationResult flipTempTableResult = await _sqlDataRepository.FlipTempTable(originalTableName);

            // if error add error message to syncResult
            if (!flipTempTableResult.Success)
            {
                // Flip failed, the data is remaining in Staging, keep the recreate and the
                // checkpoints so the next run retries the flip instead of refetching all the data.
                syncResult.Success = false;
                foreach (string message in flipTempTableResult.MessageList)
                {
                    syncResult.AddMessage(message, "");
                }
                return;
            }

            // Flip succeeded, the recreate is done, remove the table from the recreate list
            await _sqlConfigRepository.UpdateTableToReCreate(tableToReCreate.TableId);
            await _sqlConfigRepository.DeleteTableReCreateProgress(tableToReCreate.TableId);
        }

        private async Task<SyncResult> ReCreateTableFetch(TenantSetup tenantSetup, TableSchema tableToReCreate, List<Company> bc2sqlCompanies, DataStatuses dataStatuses, CancellationToken cancellationToken)
        {
            SyncResult syncResult = new SyncResult();
            try
            {
                string originalTableName = _sqlUtilities.HandleInvalidCharIdentifiers(tableToReCreate.TableName);
                string fieldFingerprint = ComputeFieldFingerprint(tableToReCreate.Fields);

                // Drop the staging table and create it again,
                // unless an interrupted run left a part of this table's companies in Staging with
                // checkpoints built on the same field metadata, then keep the staging and resume from the last checkpoint.
                List<TableReCreateProgress> progressRows = await _sqlConfigRepository.GetTableReCreateProgress(tableToReCreate.TableId);
                // Staging is reused only when all three hold: checkpoints exist for this table,
                // the staging table still exists, and every checkpoint was written with the
                // current field fingerprint. If any one fails, the table is rebuilt from scratch,
                // because the staged rows could have been written with other columns or types.
                bool isResuming = progressRows.Count > 0 && await _sqlDataRepository.TableExists(tableToReCreate.TableName, _sqlDataRepository.StagingSchema) && progressRows.All(x => x.FieldFingerprint == fieldFingerprint);
                if (!isResuming)
                {
                    // The order matters. The staging table is dropped and its checkpoints cleared
                    // before the table is created again. If stale checkpoints survived, a later
                    // run would resume into the empty table and skip companies whose data is gone.
                    await _sqlDataRepository.DropTable(tableToReCreate, _sqlDataRepository.StagingSchema);
                    await _sqlConfigRepository.DeleteTableReCreateProgress(tableToReCreate.TableId);

                    // Create Table in temp table
                    await _sqlDataRepository.CreateTable(tableToReCreate, _sqlDataRepository.StagingSchema);
                    // The progress rows read above belong to the discarded staging, so the loop
                    // below starts without any.
                    progressRows = new List<TableReCreateProgress>();
                }

                // Only included companies are staged. A company whose table has no data status in
                // BC is skipped and gets no checkpoint.
                foreach (Company bc2sqlCompany in bc2sqlCompanies.Where(x => x.IncludeCompany))
                {
                    DataStatus dataStatusForTableAndCompany = dataStatuses.StatusList.Where(x => x.TableId == tableToReCreate.TableId && x.CompanyId == bc2sqlCompany.CompanyId).FirstOrDefault();
                    if (dataStatusForTableAndCompany == null)
                    {
                        // Table don't exist in BC
                        continue;
                    }
                    TableReCreateProgress progress = progressRows.Where(x => x.CompanyId == bc2sqlCompany.CompanyId).FirstOrDefault();
                    if (progress != null && progress.CompanyCompleted)
                    {
                        // This company is already staged by an earlier interrupted run
                        continue;
                    }

                    // A company is new to this staging table when it has no checkpoint. Its
                    // starting row version and start time are recorded once and kept across
                    // resumed runs.
                    if (progress == null)
                    {
                        // First time staging this company from scratch, capture the safe row version
                        // the fetch starts from, data changed afterwards is picked up by Data Delta. 
                        progress = new TableReCreateProgress
                        {
                            TableId = tableToReCreate.TableId,
                            CompanyId = bc2sqlCompany.CompanyId,
                            LastPosition = "",
                            TotalRecords = 0,
                            RecordsFetched = 0,
                            FetchStartRowVersion = dataStatuses.SafeRowVersion,
                            FetchStart = DateTime.UtcNow,
                            CompanyCompleted = false,
                            FieldFingerprint = fieldFingerprint
                        };
                        // The checkpoint is saved before the first page is fetched, so that an
                        // interrupted run still finds the company's FetchStartRowVersion when it
                        // resumes.
                        await _sqlConfigRepository.UpsertTableReCreateProgress(progress);
                    }
                    // Paging restarts at the saved position. An empty position means the fetch
                    // starts from the first page.
                    dataStatusForTableAndCompany.LastPosition = progress.LastPosition;
                    TableData bcData = new TableData();
                    do
                    {
                        try
                        {
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    syncResult.Success = false;
                                    // On cancellation the checkpoints stay, so the next run
                                    // resumes instead of refetching.
                                    syncResult.AddMessage("Recreate of table " + tableToReCreate.TableName + " was cancelled, it will resume from the last checkpoint next run", "");
                                    return syncResult;
                                }

                                // Fetch data from BC
                                bool firstPage = string.IsNullOrEmpty(dataStatusForTableAndCompany.LastPosition);
                                bcData = await _bcDataRepository.GetTableData(tenantSetup, dataStatusForTableAndCompany);
                                if (bcData.ErrorInBCResponse)
                                {
                                    syncResult.Success = false;
                                    syncResult.AddMessage("Error while fetching data from BC for table " + tableToReCreate.TableName + ", company " + bc2sqlCompany.CompanyCode + ": " + bcData.ErrorMessageBC, bcData.ErrorDetailBC);
                                    return syncResult;
                                }
                                if (firstPage)
                                {
                                    progress.TotalRecords = bcData.TotalRecords;
                                }

                                // Data type is set based on the SQL type (Config)
                                // Setting data type based on SQL because "value" can be all data types
                                foreach (Record record in bcData.Records)
                                {
                                    foreach (FieldData field in record.Fields)
                                    {
                                        if (EnrichSyncRowVersionField(field))
                                        {
                                            continue;
                                        }
                                        // A field that BC returns but that is missing from the
                                        // table's field config makes First throw. The catch below
                                        // then ends this table's recreate with an error.
                                        var bc2SqlFieldData = tableToReCreate.Fields.First(x => x.TableID == tableToReCreate.TableId && x.FieldID == field.FieldId);
                                        field.FieldName = _sqlUtilities.HandleInvalidCharIdentifiers(bc2SqlFieldData.FieldName);
                                        field.FieldType = bc2SqlFieldData.FieldType;
                                        field.PrimaryKey = bc2SqlFieldData.PrimaryKey;
                                        field.SystemId = bc2SqlFieldData.SystemId;
                                    }
                                }

                                bcData.TableName = tableToReCreate.TableName;
                                bcData.CompanyId = bc2sqlCompany.CompanyId;
                                bcData.CompanyCode = bc2sqlCompany.CompanyCode;

                                // Move data to temp table
                                await _sqlDataRepository.BulkInsertData(bcData, _sqlDataRepository.StagingSchema);

                                // Remember this page, so an interrupted run can resume at this position
                                if (!string.IsNullOrEmpty(bcData.LastPosition))
                                {
                                    dataStatusForTableAndCompany.LastPosition = bcData.LastPosition;
                                    progress.LastPosition = bcData.LastPosition;
                                    progress.RecordsFetched += bcData.Records.Count;
                                    await _sqlConfigRepository.UpsertTableReCreateProgress(progress);
                                }
                            }
                            catch (Exception e)
                            {
                                syncResult.Success = false;
                                syncResult.AddMessage("Error while fetching data from BC for table " + tableToReCreate.TableName + ", company " + bc2sqlCompany.CompanyCode + ": " + e.Message, e);
                                return syncResult;
                            }
                        }
                        while (bcData.LastPage != true);

                        // The company is marked complete only after its last page. A resumed run
                        // then skips it and does not insert its rows twice.
                        progress.CompanyCompleted = true;
                        await _sqlConfigRepository.UpsertTableReCreateProgress(progress);
                }

                // Finalize the staged table, delete stale data and flip it into production
                await FinalizeReCreatedTable(tableToReCreate, originalTableName, bc2sqlCompanies, fieldFingerprint, syncResult);
            }
            catch (Exception e)
            {
                syncResult.Success = false;
                syncResult.AddMessage("Error: " + e.Message, e);
                if (e.InnerException != null)
                {
                    syncResult.AddMessage("Error: " + e.InnerException.Message, "");
                }
                return syncResult;
            }
            return syncResult;
        }

        public async Task<SyncResult> SynchronizeDeletedRecords(TenantSetup tenantSetup, DataStatuses bcDataStatuses, List<DataStatus> sqlDataStatuses)
        {
            SyncResult syncResult = new SyncResult();

            try
            {
                List<Company> companies = await _sqlConfigRepository.GetBC2SQLCompanies();
                List<TableSchema> tables = await _sqlConfigRepository.GetBC2SQLTablesConvertedNames();

                // Tables with an active recreate never composed their data this run,
                // they are handled by ReCreateTables once the recreate is complete.
                HashSet<int> pendingReCreateIds = (await _sqlConfigRepository.TablesToReCreate()).Select(x => x.TableId).ToHashSet();

                foreach (DataStatus bcDataStatus in bcDataStatuses.StatusList)
                {
                    // Tables waiting for a recreate are left alone here, so their rows are not
                    // deleted before the rebuild replaces them.
                    if (pendingReCreateIds.Contains(bcDataStatus.TableId))
                    {
                        continue;
                    }
                    DataStatus? sqlDataStatus = sqlDataStatuses.Where(x => x.TableId == bcDataStatus.TableId && x.CompanyId == bcDataStatus.CompanyId).FirstOrDefault();
                    // Deleted records are looked for only when SQL holds more rows than BC. Equal
                    // counts are not checked, even if rows differ.
                    if (sqlDataStatus is not null && sqlDataStatus.TotalRecords > bcDataStatus.TotalRecords)
                    {
                        string tableName = _sqlUtilities.HandleInvalidCharIdentifiers(tables.Where(x => x.TableId == bcDataStatus.TableId).First().TableName);
                        Company company = companies.Where(x => x.CompanyId == bcDataStatus.CompanyId).First();

                        // SynchDeletedRecord
                        // Replicated table have more records than BC, some records are removed in BC
                        // Fetch all systemId from BC and compare with SQL, when Lost records are found delete them in SQL
                        BCSystemIds bcSystemIds = await _bcDataDeltaRepository.GetSystemIdsChangedSince(tenantSetup, bcDataStatus.CompanyId, bcDataStatus.TableId, 0);
                        // Don't let a failed or empty scan (empty SystemIds with no error wrap-around, empty BC table response) delete everything in SQL.
                        if (bcSystemIds.ErrorInBCResponse)
                        {
                            syncResult.Success = false;
                            syncResult.AddMessage($"Deleted records scan failed for table {tableName}, company {company.CompanyCode}: {bcSystemIds.ErrorMessageBC}", bcSystemIds.ErrorDetailBC);
                        }
                        else if (bcSystemIds.SystemIds.Count == 0 && bcDataStatus.TotalRecords > 0)
                        {
                            syncResult.Success = false;
                            syncResult.AddMessage($"Deleted records scan returned no SystemIds for table {tableName}, company {company.CompanyCode}, but BC reports {bcDataStatus.TotalRecords} records; delete skipped", "");
                        }
                        else
                        {
                            HashSet<Guid> bcSet = new HashSet<Guid>(bcSystemIds.SystemIds);

                            // Comparing Count is not accurate when SQL has more records than BC.
                            // Check if sqlId is in BC-List, if not sqlId is deleted in BC. Add SqlId to deletedRecords
                            List<Guid> deletedRecords = (await _sqlDataRepository.GetAllSystemIds(company.CompanyCode, tableName)).Where(id => !bcSet.Contains(id)).ToList();
                            if (deletedRecords.Count != 0)
                            {
                                // Delete found records in SQL
                                await _sqlDataRepository.DeleteRecordsBySystemIds(deletedRecords, company.CompanyCode, tableName);

                                // Refresh the cached DataStatus row for this (CompanyCode, TableName) with
                                // the post-delete state, otherwise UpdateStatusInBC later uploads the stale
                                // pre-delete TotalRecords to BC and leaves BC out of sync with SQL.
                                Shared.SQL.SQLTableStatus? newStatus = await _sqlDataRepository.GetBC2SQLTableStatus(company.CompanyCode, tableName);
                                // The caller's list is changed in place so that UpdateStatusInBC
                                // sends the counts after the delete. When no status remains, the
                                // entry is removed, and UpdateStatusInBC then reports 0 records.
                                if (newStatus is null)
                                {
                                    sqlDataStatuses.Remove(sqlDataStatus);
                                }
                                else
                                {
                                    sqlDataStatus.TotalRecords = newStatus.TotalRecords;
                                    sqlDataStatus.LastModified = newStatus.LastModified;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                syncResult.Success = false;
                syncResult.AddMessage(e.Message, e);
            }

            return syncResult;
        }

        /// <summary>
        /// Data Delta: fetch records changed (and deleted) in BC since the last run from the system
        /// SyncRowVersion and upsert them into SQL. Watermark = MAX([SyncRowVersion]) in the company's
        /// Data-table, so no watermark table is used and no extra overlap window is needed.
        /// If a table has no rows in SQL while BC has, it is added to TableReCreate so it gets a
        /// full Replicate (this also handles field changes and columns added while data was replicating).
        /// </summary>
        public async Task<SyncResult> SynchronizeDataDelta(TenantSetup tenantSetup)
        {
            SyncResult syncResult = new SyncResult();

            List<Company> companies = await _sqlConfigRepository.GetBC2SQLCompanies();
            List<TableSchema> tables = await _sqlConfigRepository.GetBC2SQLTables();
            List<FieldSchema> fields = await _sqlConfigRepository.GetBC2SQLFields();

            try
            {
                // Tables being (re)created or with Active staging data are never pushed while staging, deltas then are
                // not committed and the watermark stays, the staged and changed rows are picked up by the catch up deltas
                // after the company's rows are activated.
                HashSet<int> pendingReCreateIds = (await _sqlConfigRepository.TablesToReCreate()).Select(x => x.TableId).ToHashSet();

                // Lazy, only fetched when a table has no rows in SQL while BC might have records,
                // to decide between Replicate and genuinely empty tables
                DataStatuses? bcDataStatuses = null;

                foreach (Company company in companies.Where(x => x.IncludeCompany))
                {
                    foreach (TableSchema table in tables)
                    {
                        if (pendingReCreateIds.Contains(table.TableId))
                        {
                            continue;
                        }
                        string tableName = _sqlUtilities.HandleInvalidCharIdentifiers(table.TableName);

                        // max sync row version for this company's rows of this table, the table is skipped when there is no value
                        long? maxVersion = await _sqlDataRepository.GetMaxSyncRowVersion(company.CompanyCode, tableName);
                        // Null means there are no rows in SQL for this company and table, and Data
                        // Delta does nothing for it.
                        if (maxVersion is null)
                        {
                            continue;
                        }

                        // A watermark of 0 is treated as an empty table. A delta from 0 would pull
                        // the whole table record by record, so a full Replicate is queued instead
                        // when BC has rows.
                        if (maxVersion == 0)
                        {
                            // Uploaded rows all have a SyncRowVersion bigger than 0, so 0 means the table is effectively empty
                            bcDataStatuses ??= await _bcDataStatusRepository.GetDataStatuses(tenantSetup);
                            if (bcDataStatuses.ErrorInBCResponse)
                            {
                                syncResult.Success = false;
                                syncResult.AddMessage($"Delta data status failed for table {tableName}, company {company.CompanyCode}: {bcDataStatuses.ErrorMessageBC}", bcDataStatuses.ErrorDetailBC);
                                // A failed status read ends the whole delta run, because the
                                // remaining empty tables could not be classified either.
                                return syncResult;
                            }

                            // Check if BC have data in this table, if yes we need to do a full Replicate
                            DataStatus? bcDataStatus = bcDataStatuses.StatusList.Where(x => x.TableId == table.TableId && x.CompanyId == company.CompanyId).FirstOrDefault();
                            if (bcDataStatus is not null && bcDataStatus.TotalRecords > 0)
                            {
                                // Add table to recreate list, this handles data we don't hav, changed fields and/or added columns while data was replicating
                                await _sqlConfigRepository.InsertTableToReCreate(table.TableId, "No data in SQL for company " + company.CompanyCode, table.TableName);
                                // The table is marked pending at once, so the companies that
                                // follow skip it instead of queuing it again or reading partial
                                // data.
                                pendingReCreateIds.Add(table.TableId);
                            }
                            continue;
                        }

                        // Only records with a row version above the SQL maximum are requested.
                        // Because the watermark is stored in the data itself, it moves forward
                        // only through rows that were actually upserted.
                        BCSystemIds changedSystemIds = await _bcDataDeltaRepository.GetSystemIdsChangedSince(tenantSetup, company.CompanyId, table.TableId, (long)maxVersion);
                        if (changedSystemIds.ErrorInBCResponse)
                        {
                            syncResult.Success = false;
                            syncResult.AddMessage($"Delta id scan failed for table {tableName}, company {company.CompanyCode}: {changedSystemIds.ErrorMessageBC}", changedSystemIds.ErrorDetailBC);
                            return syncResult;
                        }

                        if (changedSystemIds.SystemIds.Any())
                        {
                            // Fetch the changed records by systemId, a max sync row version filter stays on the
                            // fetch so records updated while the ids were scanned are not lost
                            List<Guid> systemIds = changedSystemIds.SystemIds.ToList();
                            Dictionary<int, FieldSchema> fieldLookup = fields.Where(x => x.TableID == table.TableId).ToDictionary(x => x.FieldID);
                            List<Record> allRecords = new List<Record>();
                            // SystemIds go to BC in batches of 500. For example, 1201 ids give
                            // three requests of 500, 500 and 201.
                            for (int batch = 0; batch < systemIds.Count; batch += 500)
                            {
                                List<Guid> pageIds = systemIds.Skip(batch).Take(500).ToList();
                                // The safe row version from the id scan caps the fetch, so a
                                // record changed after the scan is not upserted with a version
                                // above the watermark while other changes at lower versions are
                                // still missing.
                                TableData bcData = await _bcDataDeltaRepository.GetTableDataBySystemIds(tenantSetup, company.CompanyId, table.TableId, pageIds, changedSystemIds.SafeRowVersion);
                                if (bcData.ErrorInBCResponse)
                                {
                                    syncResult.Success = false;
                                    syncResult.AddMessage($"Delta fetch failed for table {tableName}, company {company.CompanyCode}: {bcData.ErrorMessageBC}", bcData.ErrorDetailBC);
                                    return syncResult;
                                }

                                // Set Data Type by SQL-schema for fields, [SyncRowVersion] keeps its BigInteger type.
                                foreach (Record record in bcData.Records)
                                {
                                    foreach (FieldData field in record.Fields)
                                    {
                                        if (EnrichSyncRowVersionField(field))
                                        {
                                            continue;
                                        }
                                        // Fields with no config entry keep the metadata BC sent.
                                        // Unlike the recreate path, they do not throw here.
                                        if (fieldLookup.TryGetValue(field.FieldId, out var bcField))
                                        {
                                            field.FieldName = _sqlUtilities.HandleInvalidCharIdentifiers(bcField.FieldName);
                                            field.FieldType = bcField.FieldType;
                                            field.PrimaryKey = bcField.PrimaryKey;
                                            field.SystemId = bcField.SystemId;
                                        }
                                    }
                                }
                                // All batches are collected and upserted in one call. A failed
                                // batch returns before anything is written for this table.
                                allRecords.AddRange(bcData.Records);
                            }

                            // (The upsert won't create a table, only insert new records and update existing ones.)
                            TableData sqlData = new TableData
                            {
                                TableName = tableName,
                                CompanyName = company.CompanyName,
                                CompanyCode = company.CompanyCode,
                                Records = allRecords
                            };
                            // An upsert cannot create a missing table. Tables are created only
                            // through ReCreateTables.
                            await _sqlDataRepository.UpsertData(sqlData);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                syncResult.Success = false;
                syncResult.AddMessage(e.Message, e);
            }

            return syncResult;
        }

        /// <summary>
        /// Missing-record check: for each replicated table the BC record count and SQL record count are
        /// compared, when BC have records SQL don't have, the missing SystemIds are listed from BC and the
        /// missing records are fetched by systemId and upserted into SQL.
        /// </summary>
        public async Task<SyncResult> VerifyRecordsInSQL(TenantSetup tenantSetup)
        {
            SyncResult syncResult = new SyncResult();

            try
            {
                DataStatuses bcDataStatuses = await _bcDataStatusRepository.GetDataStatuses(tenantSetup);
                if (bcDataStatuses.ErrorInBCResponse)
                {
                    syncResult.Success = false;
                    syncResult.AddMessage("GetDataStatuses failed: " + bcDataStatuses.ErrorMessageBC, bcDataStatuses.ErrorDetailBC);
                    return syncResult;
                }

                List<Company> companies = await _sqlConfigRepository.GetBC2SQLCompanies();
                List<TableSchema> tables = await _sqlConfigRepository.GetBC2SQLTablesConvertedNames();
                List<FieldSchema> fields = await _sqlConfigRepository.GetBC2SQLFields();
                List<DataStatus> sqlDataStatuses = await _sqlDataRepository.GetBC2SQLDataStatus(companies, tables);

                // Tables with an active recreate never compose their data, they are handled
                // by ReCreateTables once the recreate is complete.
                HashSet<int> pendingReCreateIds = (await _sqlConfigRepository.TablesToReCreate()).Select(x => x.TableId).ToHashSet();

                foreach (DataStatus bcDataStatus in bcDataStatuses.StatusList)
                {
                    if (pendingReCreateIds.Contains(bcDataStatus.TableId))
                    {
                        continue;
                    }
                    DataStatus? sqlDataStatus = sqlDataStatuses.Where(x => x.TableId == bcDataStatus.TableId && x.CompanyId == bcDataStatus.CompanyId).FirstOrDefault();
                    if (sqlDataStatus == null)
                    {
                        // When there is no SQL status and BC has records, the table counts as
                        // holding 0 rows, so every BC record is checked.
                        if (bcDataStatus.TotalRecords == 0) { continue; } // No records in BC, no records in SQL
                        sqlDataStatus = new DataStatus { TableId = bcDataStatus.TableId, CompanyId = bcDataStatus.CompanyId, TotalRecords = 0 };
                    }
                    if (sqlDataStatus.TotalRecords < bcDataStatus.TotalRecords)
                    {
                        // BC have more records than SQL, find the for SQL missing record in BC and upsert them to SQL
                        string tableName = _sqlUtilities.HandleInvalidCharIdentifiers(tables.Where(x => x.TableId == bcDataStatus.TableId).First().TableName);
                        Company company = companies.Where(x => x.CompanyId == bcDataStatus.CompanyId).First();

                        // Data type and name is set based on the SQL type (Config), set the data type by SQL-schema because the "value" can be all data types
                        Dictionary<int, FieldSchema> fieldLookup = fields.Where(x => x.TableID == bcDataStatus.TableId).ToDictionary(x => x.FieldID);

                        int pageNumber = 1;
                        string position = "";
                        // For example, BC 12500 and SQL 12000 give 500 expected missing records.
                        // The pass stops once that many have been added.
                        long expectedMissing = bcDataStatus.TotalRecords - sqlDataStatus.TotalRecords;
                        long totalMissingUpserted = 0;
                        // This is a page cap at 10000 ids per page, plus one page of margin. For
                        // example, 25000 records give ceil(2.5) + 1 = 4 pages.
                        int maxPages = (int)Math.Ceiling(bcDataStatus.TotalRecords / 10000d) + 1;
                        // Watermark for the catch-up after a pass. Read off the first page (before any upsert) and pinned for the whole
                        // pass, so rows changed during the pass are still caught next run.
                        long safeRowVersion = 0;
                        bool verifyFailed = false;
                        List<Guid> addedIds = new List<Guid>();
                        bool hasMorePages;
                        do
                        {
                            // Get systemId from BC and compare with records in SQL
                            BCSystemIds bcSystemIds = await _bcDataDeltaRepository.GetSystemIds(tenantSetup, bcDataStatus.CompanyId, bcDataStatus.TableId, position, 10000);

                            // Don't let a failed page (empty SystemIds on error, incomplete page after a wrap-around) drive the upsert below.
                            if (bcSystemIds.ErrorInBCResponse)
                            {
                                syncResult.Success = false;
                                syncResult.AddMessage($"SystemId scan failed for table {tableName}, company {company.CompanyCode}: {bcSystemIds.ErrorMessageBC}", bcSystemIds.ErrorDetailBC);
                                verifyFailed = true;
                                break;
                            }

                            // 0 means no page has been read yet. The first page's safe row version
                            // is kept for the whole pass, even when later pages report a higher
                            // one.
                            if (safeRowVersion == 0)
                            {
                                safeRowVersion = bcSystemIds.SafeRowVersion;
                            }

                            // Check for next page
                            hasMorePages = !bcSystemIds.LastPage && !string.IsNullOrEmpty(bcSystemIds.LastPosition);
                            position = bcSystemIds.LastPosition;

                            BCSystemIds missingSystemIds = await _sqlDataRepository.GetMissingSystemIds(bcSystemIds, company.CompanyCode, tableName);
                            // Missing ids are counted before the upsert. If the upsert fails, the
                            // count has already moved, but the loop ends through the break.
                            totalMissingUpserted += missingSystemIds.SystemIds.Count;

                            // Fetch the missing records from BC by systemId and upsert them to SQL (max sync row version filter, see UpsertSystemIds)
                            SyncResult upsertResult = await UpsertSystemIds(tenantSetup, company, bcDataStatus.TableId, tableName, fieldLookup, missingSystemIds, safeRowVersion);
                            if (!upsertResult.Success)
                            {
                                syncResult.Success = false;
                                syncResult.AddMessages(upsertResult);
                                verifyFailed = true;
                                break;
                            }
                            addedIds.AddRange(missingSystemIds.SystemIds);
                            pageNumber++;
                        }
                        while (hasMorePages && totalMissingUpserted < expectedMissing && totalMissingUpserted < 100000 && pageNumber <= maxPages);

                        // The info message is written even when the pass stopped on an error, as
                        // long as some records were added.
                        if (addedIds.Count > 0)
                        {
                            syncResult.AddInfo(FormatCountVerifyCorrection(tableName, company.CompanyCode, expectedMissing, addedIds, verifyFailed));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                syncResult.Success = false;
                syncResult.AddMessage(e.Message, e);
            }

            return syncResult;
        }

        /// <summary>
        /// Verify Recent Changes: catches records whose systemId is missing or have a stale sync row version
        /// in SQL, the deletion, re-composition and wrong-SyncRowVersion cases that the incremental delta
        /// can't see because they don't create a new or changed record.
        /// </summary>
        public async Task<SyncResult> VerifyRecentChanges(TenantSetup tenantSetup, bool activeTables)
        {
            SyncResult syncResult = new SyncResult();

            try
            {
                List<Company> companies = await _sqlConfigRepository.GetBC2SQLCompanies();
                List<TableSchema> tables = await _sqlConfigRepository.GetBC2SQLTables();
                List<FieldSchema> fields = await _sqlConfigRepository.GetBC2SQLFields();

                // Tables with an active recreate never compose their data, they are handled by ReCreateTables.
                HashSet<int> pendingReCreateIds = (await _sqlConfigRepository.TablesToReCreate()).Select(x => x.TableId).ToHashSet();

                // The lookback in whole minutes decides how far back BC lists row versions. Active
                // and inactive tables each use their own window.
                int lookbackMinutes = (int)(activeTables ? ActiveTables.ActiveLookback : ActiveTables.InactiveLookback).TotalMinutes;

                foreach (Company company in companies.Where(x => x.IncludeCompany))
                {
                    // Each call handles only active tables or only inactive tables, chosen by
                    // activeTables.
                    foreach (TableSchema table in tables.Where(x => ActiveTables.IsActive(x.TableId) == activeTables))
                    {
                        if (pendingReCreateIds.Contains(table.TableId))
                        {
                            continue;
                        }
                        string tableName = _sqlUtilities.HandleInvalidCharIdentifiers(table.TableName);

                        // Tables with no rows in SQL are not verified, SynchronizeDataDelta handles them by a Replicate.
                        long? maxVersion = await _sqlDataRepository.GetMaxSyncRowVersion(company.CompanyCode, tableName);
                        // Tables whose watermark is null or 0 are left to Data Delta's Replicate
                        // path, not checked here.
                        if (!maxVersion.HasValue || maxVersion == 0)
                        {
                            continue;
                        }

                        // Data type and name is set based on the SQL type (Config), same as in SynchronizeDataDelta and VerifyRecordsInSQL.
                        Dictionary<int, FieldSchema> fieldLookup = fields.Where(x => x.TableID == table.TableId).ToDictionary(x => x.FieldID);

                        string position = "";
                        long safeRowVersion = 0;
                        bool verifyFailed = false;
                        List<Guid> missingIds = new List<Guid>();
                        List<Guid> outdatedIds = new List<Guid>();
                        bool hasMorePages;
                        do
                        {
                            // Page by page, a full table is too much data.
                            BCSystemIdRowVersions bcIds = await _bcDataDeltaRepository.GetSystemIdRowVersions(tenantSetup, company.CompanyId, table.TableId, position, 10000, lookbackMinutes);

                            // Don't let a failed scan drive the stale-record upsert below.
                            if (bcIds.ErrorInBCResponse)
                            {
                                syncResult.Success = false;
                                syncResult.AddMessage($"Verify scan failed for table {tableName}, company {company.CompanyCode}: {bcIds.ErrorMessageBC}", bcIds.ErrorDetailBC);
                                verifyFailed = true;
                                break;
                            }

                            // As in VerifyRecordsInSQL, the first page's safe row version is used
                            // for the whole pass.
                            if (safeRowVersion == 0)
                            {
                                safeRowVersion = bcIds.SafeRowVersion;
                            }

                            // Rows changed after the scan, the upsert filter excludes them, keep them out of the correction list as well.
                            foreach (Guid staleId in bcIds.RowVersions.Where(x => x.Value > safeRowVersion).Select(x => x.Key).ToList())
                            {
                                bcIds.RowVersions.Remove(staleId);
                            }

                            // Check for next page
                            hasMorePages = !bcIds.LastPage && !string.IsNullOrEmpty(bcIds.LastPosition);
                            position = bcIds.LastPosition;

                            StaleSystemIds staleSystemIds = await _sqlDataRepository.GetStaleSystemIds(bcIds, company.CompanyCode, tableName);
                            if (staleSystemIds.Count != 0)
                            {
                                // Missing and outdated records are fetched and upserted together,
                                // as one list of SystemIds.
                                BCSystemIds staleIds = new BCSystemIds { SystemIds = staleSystemIds.Missing.Concat(staleSystemIds.Outdated).ToList() };
                                SyncResult upsertResult = await UpsertSystemIds(tenantSetup, company, table.TableId, tableName, fieldLookup, staleIds, safeRowVersion);
                                if (!upsertResult.Success)
                                {
                                    syncResult.Success = false;
                                    syncResult.AddMessages(upsertResult);
                                    verifyFailed = true;
                                    break;
                                }
                                missingIds.AddRange(staleSystemIds.Missing);
                                outdatedIds.AddRange(staleSystemIds.Outdated);
                            }
                        }
                        while (hasMorePages);

                        if (missingIds.Count + outdatedIds.Count > 0)
                        {
                            syncResult.AddInfo(FormatVerifyCorrection(tableName, company.CompanyCode, lookbackMinutes, missingIds, outdatedIds, verifyFailed));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                syncResult.Success = false;
                syncResult.AddMessage(e.Message, e);
            }

            return syncResult;
        }

        private static string FormatCountVerifyCorrection(string tableName, string companyCode, long expectedMissing, List<Guid> addedIds, bool verifyFailed)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append($"Verify (count) added {addedIds.Count} missing records to table {tableName}, company {companyCode} (BC had {expectedMissing} more records than SQL)");
            if (verifyFailed)
            {
                sb.Append(", pass stopped on an error");
            }
            sb.Append('.');
            // At most 10 ids are listed. An ellipsis shows that there were more.
            sb.Append(" Missing: ").Append(string.Join(", ", addedIds.Take(10))).Append(addedIds.Count > 10 ? ", …" : "");
            return sb.ToString();
        }

        private static string FormatVerifyCorrection(string tableName, string companyCode, int lookbackMinutes, List<Guid> missingIds, List<Guid> outdatedIds, bool verifyFailed)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append($"Verify corrected table {tableName}, company {companyCode}: {missingIds.Count} missing, {outdatedIds.Count} outdated (lookback {lookbackMinutes} min)");
            if (verifyFailed)
            {
                sb.Append(", pass stopped on an error");
            }
            sb.Append('.');
            if (missingIds.Count > 0)
            {
                sb.Append(" Missing: ").Append(string.Join(", ", missingIds.Take(10))).Append(missingIds.Count > 10 ? ", …" : "");
            }
            if (outdatedIds.Count > 0)
            {
                sb.Append(" Outdated: ").Append(string.Join(", ", outdatedIds.Take(10))).Append(outdatedIds.Count > 10 ? ", …" : "");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Fetches the given records from BC by systemId and upserts them to SQL, the BC systemIds are paged
        /// by 500 per request. The max row version filter keeps records updated after the scan out of the fetch.
        /// The watermark must be pinned at the safe row version captured before the systemId scan, a later
        /// version makes UpsertData skip the page whose [SystemRowVersion] is the safe row version, leaving
        /// a missing record for the whole lookback.
        /// </summary>
        private async Task<SyncResult> UpsertSystemIds(TenantSetup tenantSetup, Company company, int tableId, string tableName,
            Dictionary<int, FieldSchema> fieldLookup, BCSystemIds missingSystemIds, long maxRowVersion)
        {
            SyncResult syncResult = new SyncResult();

            // An empty list makes no BC call and returns success.
            if (missingSystemIds.SystemIds.Any())
            {
                List<Guid> systemIds = missingSystemIds.SystemIds.ToList();
                for (int batch = 0; batch < systemIds.Count; batch += 500)
                {
                    List<Guid> pageIds = systemIds.Skip(batch).Take(500).ToList();
                    TableData bcData = await _bcDataDeltaRepository.GetTableDataBySystemIds(tenantSetup, company.CompanyId, tableId, pageIds, maxRowVersion);
                    if (bcData.ErrorInBCResponse)
                    {
                        syncResult.Success = false;
                        syncResult.AddMessage($"Fetch of missing records failed for table {tableName}, company {company.CompanyCode}: {bcData.ErrorMessageBC}", bcData.ErrorDetailBC);
                        return syncResult;
                    }

                    // [SyncRowVersion] keeps its BigInteger type, other fields get the SQL-schema data type.
                    foreach (Record record in bcData.Records)
                    {
                        foreach (FieldData field in record.Fields)
                        {
                            if (EnrichSyncRowVersionField(field))
                            {
                                continue;
                            }
                            if (fieldLookup.TryGetValue(field.FieldId, out var bcField))
                            {
                                field.FieldName = _sqlUtilities.HandleInvalidCharIdentifiers(bcField.FieldName);
                                field.FieldType = bcField.FieldType;
                                field.PrimaryKey = bcField.PrimaryKey;
                                field.SystemId = bcField.SystemId;
                            }
                        }
                    }

                    bcData.TableName = tableName;
                    bcData.CompanyName = company.CompanyName;
                    bcData.CompanyCode = company.CompanyCode;
                    // Each batch of 500 is upserted as soon as it is fetched, so a later failing
                    // batch leaves the earlier batches in SQL.
                    await _sqlDataRepository.UpsertData(bcData);
                }
            }

            return syncResult;
        }

        // Update BC with Record Count, LastModified and LastSynch for each company and table
        public async Task<SyncResult> UpdateStatusInBC(TenantSetup tenantSetup, List<DataStatus> sqlDataStatuses)
        {
            SyncResult syncResult = new SyncResult();

            try
            {
                List<Company> companies = await _sqlConfigRepository.GetBC2SQLCompanies();
                List<TableSchema> tables = await _sqlConfigRepository.GetBC2SQLTables();
                BCStatusUpdates bcDataStatusesInput = await _bcDataStatusRepository.GetDataStatusesInput(tenantSetup);

                // Tables with an active recreate are skipped, their partial counts must not be uploaded, the next run after the flip handles them.
                HashSet<int> pendingReCreateIds = (await _sqlConfigRepository.TablesToReCreate()).Select(x => x.TableId).ToHashSet();

                // Only update if data have changed
                foreach (Company company in companies.Where(x => x.IncludeCompany))
                {
                    // Tables waiting for a recreate are skipped, so their partial counts are never
                    // uploaded.
                    foreach (TableSchema table in tables.Where(t => !pendingReCreateIds.Contains(t.TableId)))
                    {
                        DataStatus? sqlDataStatus = sqlDataStatuses.Where(x => x.TableId == table.TableId && x.CompanyId == company.CompanyId).FirstOrDefault();
                        BCStatusUpdate? bcStatus = bcDataStatusesInput.StatusUpdates.Where(x => x.TableId == table.TableId && x.CompanyId == company.CompanyId).FirstOrDefault();

                        int noOfRecords;
                        DateTime lastModified;

                        if (sqlDataStatus == null)
                        {
                            // No DataStatus for this table -> table has no records in SQL
                            // Skip if BC has no record either, otherwise zero the BC counter
                            if (bcStatus == null || bcStatus.NoOfRecords == 0)
                            {
                                continue;
                            }
                            noOfRecords = 0;
                            lastModified = DateTime.MinValue;
                        }
                        else
                        {
                            // BC is a strict LastModified compare. cross-client writes round-trip slightly outside on UTC,
                            // so without this every running client re-pushes the same LastModified forever.
                            noOfRecords = sqlDataStatus.TotalRecords;
                            lastModified = sqlDataStatus.LastModified;
                            // Dates at or below the SQL minimum datetime are sent as
                            // DateTime.MinValue, so that "no date" has a single form for the
                            // comparison below.
                            if (lastModified <= System.Data.SqlTypes.SqlDateTime.MinValue.Value)
                            {
                                lastModified = DateTime.MinValue;
                            }
                            // Nothing is sent when BC already has the same count and LastModified.
                            // This keeps every run from re-uploading unchanged rows.
                            if (bcStatus != null && bcStatus.NoOfRecords == noOfRecords && bcStatus.LastModified == lastModified)
                            {
                                continue;
                            }
                        }

                        BCStatusUpdate bcStatusForTableAndCompany = new BCStatusUpdate
                        {
                            CompanyId = company.CompanyId,
                            TableId = table.TableId,
                            NoOfRecords = noOfRecords,
                            LastModified = lastModified,
                            LastSynch = DateTime.UtcNow
                        };
                        BCStatus statusOutput = await _bcDataStatusRepository.UpdateDataStatus(tenantSetup, bcStatusForTableAndCompany);
                        // A failed status update is recorded, and the other tables are still
                        // updated.
                        if (statusOutput.ErrorInBCResponse)
                        {
                            syncResult.Success = false;
                            syncResult.AddMessage($"UpdateDataStatus failed for table {bcStatusForTableAndCompany.TableId}, company {bcStatusForTableAndCompany.CompanyId}: {statusOutput.ErrorMessageBC}", statusOutput.ErrorDetailBC);
                        }
                    }
                }

                // Update last sync date
                BCStatusUpdate bcStatusSynch = new BCStatusUpdate
                {
                    CompanyId = Guid.Empty,
                    TableId = 0,
                    NoOfRecords = 0,
                    LastModified = DateTime.UtcNow,
                    LastSynch = DateTime.UtcNow
                };

                BCStatus statusOutputSynch = await _bcDataStatusRepository.UpdateDataStatus(tenantSetup, bcStatusSynch);
                if (statusOutputSynch.ErrorInBCResponse)
                {
                    syncResult.Success = false;
                    syncResult.AddMessage("UpdateDataStatus failed for general LastSynch row: " + statusOutputSynch.ErrorMessageBC, statusOutputSynch.ErrorDetailBC);
                }
            }
            catch (Exception e)
            {
                syncResult.Success = false;
                syncResult.AddMessage(e.Message, e);
            }

            return syncResult;
        }
    }
}
