/*
 * Holds an access token plus the same three error fields as BCStatus, without deriving from it, so
 * BCStatus.CopyErrorFrom has a separate overload for it.
 */
namespace Shared.Model;

public class LoginResult
{
    public string AccessToken { get; set; } = string.Empty;
    public bool ErrorInBCResponse { get; set; }
    public string ErrorMessageBC { get; set; } = string.Empty; // Raw BC/OData error text carried on the error response, e.g. "Transaction (Process ID <SPID>) was deadlocked...". 
    public string ErrorDetailBC { get; set; } = string.Empty; // Full BC/CLR error text (exception message + stack trace), as returned in the BC400 body.

    /// <summary>
    /// Overwrites both texts, so leaving out the detail leaves it empty, and the token is not
    /// touched.
    /// </summary>
    public void SetError(string message, string detail = "")
    {
        this.ErrorInBCResponse = true;
        this.ErrorMessageBC = message;
        this.ErrorDetailBC = detail;
    }

    public void SetError(Exception ex)
    {
        this.SetError(ex.Message, ex.ToString());
    }
}
