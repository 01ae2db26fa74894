using System;
using System.Text;
using TorteBex.Library;

namespace Dormevan.LPort.OpcServer
{
    [ToLibrary("В TorteBex.Library.FileHlp")]
    static class FileHlp2
    {
        /// <summary>
        /// Кодирует символы, которые не могут быть в имени файла. Например, для генерации имени файла из URL (см. RemoteIoSpec).
        /// </summary>
        /// <param name="name"> Имя файла, в котором могут присутствовать символы, которые не могут быть в имени :) Как эти символы в некодированном виде могут оказаться в имени - так и надо, мы рогами не бодаемся ;) </param>
        public static String EncodeForFileName(String name)
        {
            // Null or empty names are rejected because they cannot become a valid file name.
            if (String.IsNullOrEmpty(name))
                throw new ArgumentException(name);

            return EncodeInvalidChars(name, System.IO.Path.GetInvalidFileNameChars());
        }

        static String EncodeInvalidChars(String str, char[] invalidChars)
        {
            // '%' gets encoded too, so the escape character stays unambiguous, e.g. "a%b" becomes
            // "a%25b".
            invalidChars = invalidChars.Add('%');
            var builder = new StringBuilder();
            int startCopy = 0;
            while (true)
            {
                int invalidCharPos = str.IndexOfAny(invalidChars, startCopy);
                if (invalidCharPos < 0)
                    break;

                if (invalidCharPos > startCopy)
                    builder.Append(str, startCopy, invalidCharPos - startCopy);

                // Only the low byte of the char is written, e.g. ':' becomes "%3a". Characters
                // above 0xFF lose their high byte.
                builder.AppendFormat("%{0:x2}", (byte)str[invalidCharPos]);
                startCopy = invalidCharPos + 1;
            }
            // Copies the tail after the last encoded character, or the whole string if nothing was
            // encoded.
            builder.Append(str.Substring(startCopy));
            return builder.ToString();
        }
    }
}
