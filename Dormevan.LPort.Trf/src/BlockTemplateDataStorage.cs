/*
 * Reads block templates from XML files whose root element is Data; their Template elements
 * deserialize into BlockTemplateStorage. Load gathers the templates from one directory, and any
 * failure is logged and turned into an empty result instead of an exception.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml.Serialization;
using TorteBex.Library;

namespace Dormevan.LPort.Trf
{
    /// <summary>
    /// Файл данных блочных шаблонов
    /// </summary>
    [XmlRoot("Data")]
    public class BlockTemplateDataStorage
    {
        private BlockTemplateStorage[] _Templates;

        /// <summary>
        /// Шаблоны
        /// </summary>
        [XmlElement("Template")]
        public BlockTemplateStorage[] Templates
        {
            // Never returns null: a file without Template elements yields an empty array, so
            // LoadFromFile's result can go straight to AddRange.
            get
            {
                if (_Templates == null)
                {
                    _Templates = new BlockTemplateStorage[0];
                }
                return _Templates;
            }
            set { _Templates = value; }
        }

        /// <summary>
        /// Загрузить данные из директории
        /// </summary>
        /// <param name="dir"></param>
        public static BlockTemplateStorage[] Load(String dir)
        {
            try
            {
                var array = new ArrayList();
                // Only the top directory is searched. The merged templates follow the file order
                // GetFiles returns, which is not guaranteed to be sorted.
                String[] filenames = Directory.GetFiles(dir, "*.m_opc_block_template");
                foreach (String filename in filenames)
                {
                    // LoadFromFile catches its own errors, so one unreadable file contributes no
                    // templates while the rest still load.
                    array.AddRange(LoadFromFile(filename));
                }
                return (BlockTemplateStorage[]) array.ToArray(typeof (BlockTemplateStorage));
            }
            catch (Exception e)
            {
                // Reached when the directory itself cannot be listed, e.g. when it does not exist.
                // The caller then gets the same empty array as for a directory with no template
                // files.
                TraceHlp2.WriteException(
                    new Exception(String.Format("Ошибка при загрузке блочных шаблонов из директории '{0}'", dir),
                                  e));
                return new BlockTemplateStorage[0];
            }
        }

        /// <summary>
        /// Из файла
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        private static BlockTemplateStorage[] LoadFromFile(String filename)
        {
            try
            {
                var dataStorage = XmlSerialization2.Load<BlockTemplateDataStorage>(filename);
                return dataStorage.Templates;
            }
            catch (Exception e)
            {
                TraceHlp2.WriteException(
                    new Exception(String.Format("Ошибка при загрузке блочных шаблонов из файла '{0}'", filename), e));
                return new BlockTemplateStorage[0];
            }
        }
    }
}
