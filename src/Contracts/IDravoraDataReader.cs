using System.Data;

namespace Dravora.Contracts
{
    /// <summary>
    /// A forward-only reader whose current row is also its record.
    /// </summary>
    public interface IDravoraDataReader : IDataReader, IDravoraDataRecord
    {
    }
}
