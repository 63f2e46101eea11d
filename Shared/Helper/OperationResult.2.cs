/*
 * Carries an operation's outcome: a success flag that starts true, plus messages kept in the order
 * they were added.
 */
namespace Shared.Helper;

public class OperationResult
{
    public bool Success { get; set; }
    public List<string> MessageList { get; set; }

    public OperationResult()
    {
        MessageList = new List<string>();
        Success = true;
    }

    public void AddMessage(string message)
    {
        MessageList.Add(message);
    }
}
