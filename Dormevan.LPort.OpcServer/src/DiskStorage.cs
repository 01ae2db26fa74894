/*
 * Persists byte arrays as files and reads them back, building each file path from a format string
 * with the key substituted. A single lock covers both directions, and file errors are logged
 * instead of thrown.
 */
using System;
using System.IO;
using Dormevan.LPort.Trf;
using TorteBex.Library;

namespace Dormevan.LPort.OpcServer
{
    // Оказывается, тут с блокировкой всё норм - :) 
    // локер действительно нужен. Ведь одна команда может записывать данные, а другая - считывать. Заодно, и запись синнхронизируем. Хотя, запись может быть и асинхронной -;)
    class DiskStorage : IPersistStorage
    {
        /// <summary>
        /// Composite format string with the key placed at {0}; for example "cache\{0}.bin" with key
        /// "a" gives "cache\a.bin".
        /// </summary>
        String pathFormat;
        object locker = new object();

        public DiskStorage(String pathFormat)
        {
            this.pathFormat = pathFormat;
        }

        string GetPath(String key)
        {
            return String.Format(pathFormat, key);
        }

        public void Store(String key, byte[] data)
        {
            lock (locker)
                Save(GetPath(key), data);
        }

        public byte[] Retrieve(String key)
        {
            lock (locker)
                return Load(GetPath(key));
        }

        /// <summary>
        /// Null data deletes the file, so a later Retrieve of that key returns null, the same as
        /// for a key that was never stored.
        /// </summary>
        static void Save(String path, byte[] data)
        {
            try
            {
                if (data != null)
                {
                    String dir = System.IO.Path.GetDirectoryName(path);
                    // An empty directory part means a bare file name in the current directory.
                    // Otherwise any missing folders are created first, because WriteAllBytes does
                    // not create them.
                    if (!String.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                        Directory.CreateDirectory(dir);
                    File.WriteAllBytes(path, data);
                }
                else
                    File.Delete(path);
            }
            catch (Exception err)
            {
                TraceHlp2.WriteException(err);
            }
        }

        static byte[] Load(String path)
        {
            try
            {
                if (File.Exists(path))
                    return File.ReadAllBytes(path);
            }
            catch (Exception err)
            {
                TraceHlp2.WriteException(err);
            }

            return null;
        }

    }
}
