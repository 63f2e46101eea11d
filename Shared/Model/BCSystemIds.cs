/*
 * Carries one page of SystemIds for a table and company, with a safe row version, a last-page flag
 * and a cursor position, on top of the shared error state.
 */
namespace Shared.Model
{
    // Page of SystemIds fetched from BC for a table/company. BC-side passes use
    // Codeunit "Aux_BC2SQLDataTransfer".RetrieveTablePagedSystemIds (AL has no TOP, so the
    // page size is enforced via GetView SetRecFilter, mirroring InsertTableToUpdateFilter);
    // the on-prem BC2SQL_Service port (RetrieveTablePagedSystemIds — shared body with
    // RetrieveDataOnPrem) writes its own version via TableToSystemIds and stitches
    // LastPosition/LastPage at API level.
    public class BCSystemIds : BCStatus
    {
        /// <summary>
        /// This is a list, so order and duplicates stay as received, unlike the dictionary in
        /// BCSystemIdRowVersions.
        /// </summary>
        public List<Guid> SystemIds { get; set; } = new List<Guid>();
        public long SafeRowVersion { get; set; }
        public bool LastPage { get; set; }
        // Last SystemId in next paging position, not sent to on-prem BC2SQL_Service.
        public string LastPosition { get; set; } = "";
    }
}
