/*
 * Keeps objects in memory by string key under one lock, so concurrent Store and Retrieve calls
 * don't touch the dictionary at the same time. Store overwrites any existing entry for a key.
 */
using System.Collections.Generic;
using Dormevan.LPort.Trf;
using TorteBex.Library;

namespace Dormevan.LPort.OpcServer
{
    // инкапсулирует данные из Логгера в экземпляре драйвера.
    class RuntimeStorage : IRuntimeStorage
    {
        private Dictionary<string, object> storage = new Dictionary<string, object>();
        private object locker = new object();
        public void Store(string key, object obj)
        {
            lock (locker)
                storage[key] = obj;
        }

        public object Retrieve(string key)
        {
            lock (locker)
                return storage.FindObject(key);
        }

    }
}
