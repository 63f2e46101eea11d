namespace Shared.Enum;

// Describes which type a fetch should do
public enum FetchingPriority
{
   /// <summary>
   /// High and Low mark which kind of fetch a table gets.
   /// </summary>
   High,
   Low
}
