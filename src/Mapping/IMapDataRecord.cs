/*
 * Lets an implementing type fill itself from a single row passed as an IDataRecord.
 */
using System.Data;

namespace Dravora.Data.Mapping
{
    public interface IMapDataRecord
    {
        void Map(IDataRecord record);
    }
}
