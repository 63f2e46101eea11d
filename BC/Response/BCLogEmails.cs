/*
 * Collection of log email entries, each an address with a notify interval, read from the value
 * array.
 */
namespace BC.Response
{
    public class BCLogEmails
    {
        public string odatacontext { get; set; }
        public BCLogEmail[] value { get; set; } = [];
    }

    public class BCLogEmail
    {
        public string odataetag { get; set; }
        public string Email { get; set; }
        public int NotifyInterval { get; set; }
    }
}
