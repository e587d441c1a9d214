using Dravora.Data.Mapping;

namespace Dravora.Contracts
{
    /// <summary>
    /// Implemented by the caller's classes that DbManager fills from rows; Map(record) is the one
    /// declared by IMapDataRecord.
    /// </summary>
    public interface IMapDravoraDataRecord : IMapDataRecord
    {
    }
}
