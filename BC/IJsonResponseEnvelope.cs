using System.Collections.Generic;

namespace BC
{
    // Well known BC OData collection responses - repositories read these
    public interface IJsonResponseEnvelope
    {
        /// <summary>
        /// Implementations return their OData value array. It is read as empty when null or without
        /// entries.
        /// </summary>
        IReadOnlyList<IJsonResponseValue> Values { get; }
    }

    // One entry of a BC OData collection response value array - it carries the payload in jsonResponse
    public interface IJsonResponseValue
    {
        /// <summary>
        /// Holds a serialized JSON string, not an object.
        /// </summary>
        string JsonResponse { get; }
    }
}
