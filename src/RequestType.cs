/*
 * Names what a request asks for: nothing, raw data or state data.
 */
namespace OzLidarTemporalAnalyst
{
    public enum RequestType
    {
        None = 0,
        RequestRawData = 1,
        RequestStateData = 2,
    }
}
