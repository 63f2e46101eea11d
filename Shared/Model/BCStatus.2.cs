/*
 * Error state that many response models inherit: SetError marks a failure and stores its message
 * and detail, and CopyErrorFrom copies all three fields from another status or from a login
 * result.
 */
namespace Shared.Model;

public class BCStatus
{
   public bool ErrorInBCResponse { get; set; } = false;
   public string ErrorMessageBC { get; set; } = string.Empty;
   public string ErrorDetailBC { get; set; } = string.Empty;

   public void SetError(string message, string detail = "")
   {
      ErrorInBCResponse = true;
      ErrorMessageBC = message;
      ErrorDetailBC = detail;
   }

   /// <summary>
   /// The detail gets ex.ToString(), which adds the exception type and stack trace, while the
   /// message stays short.
   /// </summary>
   public void SetError(Exception ex) => SetError(ex.Message, ex.ToString());

   public void CopyErrorFrom(BCStatus other)
   {
      ErrorInBCResponse = other.ErrorInBCResponse;
      ErrorMessageBC = other.ErrorMessageBC;
      ErrorDetailBC = other.ErrorDetailBC;
   }

   public void CopyErrorFrom(LoginResult loginResult)
   {
      ErrorInBCResponse = loginResult.ErrorInBCResponse;
      ErrorMessageBC = loginResult.ErrorMessageBC;
      ErrorDetailBC = loginResult.ErrorDetailBC;
   }
}
