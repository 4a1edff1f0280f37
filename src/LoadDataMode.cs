/*
 * Names where LoadDataControl loads data from; the values follow the order of its tabs.
 */
namespace OzLidarTemporalAnalyst
{
    public enum LoadDataMode
    {
        FromMachine = 0,
        FromFile = 1,
        FromCloud = 2,
    }
}
