namespace Shared.Model;

/// <summary>
/// Rebuild checkpoint per table and company, so a restart can resume.
/// </summary>
public class TableReCreateProgress
{
   public int TableId { get; set; }
   public Guid CompanyId { get; set; }
   public int TotalRecords { get; set; }    // Count at fetch start
   public int RecordsFetched { get; set; }
   public string LastPosition { get; set; } = "";
   /// <summary>
   /// Helps detect rows that changed while the fetch was running.
   /// </summary>
   public long FetchStartRowVersion { get; set; } // MAX(SQL $systemRowVersion) before fetch started
   public DateTime FetchStart { get; set; }       // When this company's fetch started
   public bool CompanyCompleted { get; set; }     // True once all pages are fetched
   /// <summary>
   /// If the stored fingerprint differs from the current one, the checkpoint no longer fits the
   /// schema.
   /// </summary>
   public string? FieldFingerprint { get; set; }  // Hash of field names when fetch started; detects BC schema changes between crashes
}
