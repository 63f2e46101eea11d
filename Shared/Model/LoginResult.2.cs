/*
 * Holds an access token and the same three error fields as BCStatus, set the same way; since it
 * does not inherit BCStatus, BCStatus has a CopyErrorFrom overload to copy them over.
 */
namespace Shared.Model;

public class LoginResult
{
   public string AccessToken { get; set; } = string.Empty;
   public bool ErrorInBCResponse { get; set; } = false;
   public string ErrorMessageBC { get; set; } = string.Empty;
   public string ErrorDetailBC { get; set; } = string.Empty;
   public void SetError(string message, string detail = "")
   {
      ErrorInBCResponse = true;
      ErrorMessageBC = message;
      ErrorDetailBC = detail;
   }

   public void SetError(Exception ex) => SetError(ex.Message, ex.ToString());
}
