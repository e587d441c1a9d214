/*
 * Turns data records into objects: each T is created through CreateInstance and fills itself from
 * the record with its own Map method. DataReaderToList does this for each record and returns null,
 * not an empty list, when there are none.
 */
using System.Collections.Generic;
using Dravora.Contracts;
using Dravora.Core.Collections.Generic;
using Dravora.Core.Reflection.Extensions.Core;

namespace Dravora.Data.Mapping
{
    internal static class Map
    {
        public static T DataRecordToObject<T>(IDravoraDataRecord record) where T : IMapDravoraDataRecord
        {
            T currentInstance = (T)typeof(T).CreateInstance();
            currentInstance.Map(record);
            return currentInstance;
        }
        
        public static IList<T> DataReaderToList<T>(IEnumerable<IDravoraDataRecord> reader) where T : IMapDravoraDataRecord
        {
            IList<T> lst = new List<T>();
            reader.ForEach(item => lst.Add(DataRecordToObject<T>(item)));
            return lst.Count == 0 ? null : lst;
        }
    }
}
