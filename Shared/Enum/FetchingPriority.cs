/*
 * Two priority levels, where High has the default ordinal 0 and Low has 1.
 */
namespace Shared.Enum
{
    public enum FetchingPriority { High, Low }
}
