/*
 * Collects messages for an operation. Success starts true and is left to callers, and AddMessage
 * only appends text without changing Success.
 */
namespace Shared.Helper
{
    public class OperationResult
    {
        public bool Success { get; set; }
        public List<string> MessageList { get; set; }
        public OperationResult()
        {
            this.MessageList = new List<string>();
            this.Success = true;
        }
        public void AddMessage(string message)
        {
            this.MessageList.Add(message);
        }
    }
}
