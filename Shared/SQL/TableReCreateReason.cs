/*
 * Caps a free-text recreate reason at one shared width before it is written to the warehouse.
 */
namespace Shared.SQL;

// THE one definition of the ReCreate reason width. NEVER redefine it locally.
//
// The BC side writes free-text reasons (Aux_BC2SQLTableFilters / Aux_SendAppRuntimeInfo), up to 250
// chars; the warehouse side stores them truncated and must NEVER let the write exceed the column.
// Four places must agree, and they are kept in agreement via this constant and the header comment on
// [BC2SQL].[TableReCreate]:
//   - [BC2SQL].[TableReCreate].[Reason]        CREATE TABLE, migration V19→V20, +V22→V23 widening
//   - [BC2SQL].[TablesToReCreate].[Reason]     CREATE VIEW SELECT list
//   - [BC2SQL].[InsertTableToReCreateProgress] TVF return column + the INSERT..SELECT that builds it
//   - this C# constant                         truncation in TableReCreateRepository / Change.cs
//
// Use C# string slicing as severed surrogates do not occur and the return types are string.
public static class TableReCreateReason
{
    public const int MaxLength = 50;

    /// <summary>
    /// Null and empty both return an empty string, never null. A longer reason keeps only its first
    /// MaxLength characters, so with 50 a 60-character reason loses its last 10. A reason of 50 or
    /// fewer characters is returned unchanged.
    /// </summary>
    public static string Fit(string? reason)
        => string.IsNullOrEmpty(reason) ? string.Empty
            : reason.Length > MaxLength ? reason.Substring(0, MaxLength) : reason;
}
