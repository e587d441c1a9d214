using System.Data;

namespace Dravora.Contracts
{
    /// <summary>
    /// One row of a result, as handed to the mapping code.
    /// </summary>
    public interface IDravoraDataRecord : IDataRecord
    {
    }
}
