using System.Collections.Concurrent;

namespace WorkerService;

/// <summary>
/// A sync error that occurred during a worker run.
/// </summary>
public sealed record SyncMessage(string Message, string Detail = "")
{
  /// <summary>
  /// Only Message is returned, so string output of a SyncMessage leaves out Detail.
  /// </summary>
  public override string ToString() => Message;
}

/// <summary>
/// Represents the result of a synchronization operation, including success status and any errors encountered.
/// </summary>
public class SyncResult
{
  /// <summary>
  /// Gets or sets a value indicating whether the operation completed successfully.
  /// </summary>
  public bool Success { get; set; }

  /// <summary>  
  /// Gets or sets the list of messages generated during the operation. Is used mainly for displaying errors caught in output  
  /// </summary>  
  public List<SyncMessage> MessageList { get; set; }

  /// <summary>
  /// Gets or sets the list of informational messages generated during the operation. Is used mainly for logging
  /// </summary>
  public List<string> InfoList { get; set; }

  /// <summary>
  /// Initializes a new instance of the <see cref="SyncResult"/> class.
  /// </summary>
  /// <remarks>
  /// By default, <see cref="Success"/> is set to <c>true</c>, indicating the operation has
  /// not yet encountered any failures.
  /// </remarks>  
  public SyncResult()
  {
    MessageList = new List<SyncMessage>();
    InfoList = new List<string>();
    // Success starts true and nothing here sets it false; adding a message does not change it.
    Success = true;
  }

  /// <summary>
  /// Adds an informational message to the list of info messages. 
  /// </summary>
  public void AddInfo(string message)
  {
    InfoList.Add(message ?? string.Empty);
  }

  /// <summary>
  ///  Adds a message with optional detail to the MessageList. Error messages.
  /// </summary>
  public void AddMessage(string message, string detail = "")
  {
    // Null message or detail becomes an empty string, so readers of MessageList never see null
    // fields.
    MessageList.Add(new SyncMessage(message ?? string.Empty, detail ?? string.Empty));
  }

  /// <summary>
  /// Overload to simplify logging exceptions as messages into the sync result.
  /// </summary>
  public void AddMessage(string message, Exception ex)
  {
    // The full exception text, stack trace included, goes into Detail, while Message stays short
    // for display.
    AddMessage(message, ex.ToString());
  }

  /// <summary>
  /// Adds all messages from another SyncResult's MessageList into this instance's MessageList.
  /// </summary>
  public void AddMessages(SyncResult other)
  {
    // Appends the other result's messages only: its Success flag and InfoList are not merged, so a
    // caller that needs the failure state must also copy Success.
    MessageList.AddRange(other.MessageList);
  }

}
