/*
 * Gives every response model one shared error state, with ways to set it or copy it from another
 * result.
 */
namespace Shared.Model;

// Base for every BC response model: the uniform BC error surface. Setting ErrorInBCResponse is
// what makes Principal.LogResponse(bc_) log the raw BC detail; copying bc_ into the return model
// is what propagates it to callers and — at the API boundary — to the on-prem
// BC2SQL_Service_GetTableData, which throws from it.
public class BCStatus
{
    public bool ErrorInBCResponse { get; set; } // True when BC responded with an error (e.g. HTTP 400); detail is in ErrorMessageBC/ErrorDetailBC.
    public string ErrorMessageBC { get; set; } = string.Empty; // Raw BC/OData error text carried on the error response, e.g. "Transaction (Process ID <SPID>) was deadlocked...".
    public string ErrorDetailBC { get; set; } = string.Empty; // Full BC/CLR error text (exception message + stack trace), as returned in the BC400 body.

    /// <summary>
    /// Sets the flag and overwrites both texts together, so a call without a detail also clears any
    /// earlier detail to empty.
    /// </summary>
    public void SetError(string message, string detail = "")
    {
        this.ErrorInBCResponse = true;
        this.ErrorMessageBC = message;
        this.ErrorDetailBC = detail;
    }

    /// <summary>
    /// Splits an exception into its message and its full ToString text, which adds the exception
    /// type and stack trace.
    /// </summary>
    public void SetError(Exception ex)
    {
        this.SetError(ex.Message, ex.ToString());
    }

    /// <summary>
    /// Copies all three fields, including a false flag, so copying from an error-free source clears
    /// an error already set here.
    /// </summary>
    public void CopyErrorFrom(BCStatus other)
    {
        this.ErrorInBCResponse = other.ErrorInBCResponse;
        this.ErrorMessageBC = other.ErrorMessageBC;
        this.ErrorDetailBC = other.ErrorDetailBC;
    }

    /// <summary>
    /// Does the same copy from a login result, which keeps its own identical three error fields
    /// instead of deriving from this class.
    /// </summary>
    public void CopyErrorFrom(LoginResult loginResult)
    {
        this.ErrorInBCResponse = loginResult.ErrorInBCResponse;
        this.ErrorMessageBC = loginResult.ErrorMessageBC;
        this.ErrorDetailBC = loginResult.ErrorDetailBC;
    }
}
