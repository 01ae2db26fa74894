/*
 * Rewrites names so that Cyrillic letters become Latin letter sequences, and back again.
 * TranslitNameEncoder replaces each Cyrillic letter with a one- to three-character sequence. It
 * wraps each run of transliterated letters in single underscores and doubles literal underscores,
 * so DecodeName can tell runs from literal text. Its static constructor round-trips a sample
 * containing every Cyrillic letter and fails type initialization if the result differs.
 * CombineNameEncoder chains several encoders and undoes them in reverse order.
 */
using System;
using System.Text;
using System.Linq;
using Dormevan.LPort.OpcServer;

namespace Dormevan.LPort.OpcServer.Util.NameEncoders
{
    internal class TranslitNameEncoder : INameEncoder
    {
        public static readonly TranslitNameEncoder Instance = new TranslitNameEncoder();

        /// <summary>
        /// Indexed by the code from EncodeName: 0 to 63 for 'А'..'я' in Unicode order (upper case
        /// first, then lower case), and 64 and 65 for Ё and ё.
        /// </summary>
        private static readonly string[] TranslitTable = new string[]
        {
            "A","B","V","G","D","E","ZH","Z","I","JJ","K","L","M","N","O","P","R","S","T","U","F","X","C","CH","SH","SHH","~|","Y",
            "'|","EH","JU","JA",
            "a","b","v","g","d","e","zh","z","i","jj","k","l","m","n","o","p","r","s","t","u","f","x","c","ch","sh","shh","~","y",
            "'","eh","ju","ja",
            "JO","jo"
        };

        private const int irregularPartStart = 64; // начало нерегулярной части в TranslitTable - русские буквы ё, Ё

        /// <summary>
        /// Single-letter decoding for transliterated runs: 26 entries for 'A'..'Z', then 26 for
        /// 'a'..'z'.
        /// </summary>
        private static readonly char[] BackTranslitTable = new char[]
        {
            'А', 'Б', 'Ц', 'Д', 'Е', 'Ф', 'Г', '_', 'И', '_', 'К', 'Л', 'М', 'Н', 'О', 'П', '_', 'Р', 'С', 'Т', 'У', 'В', '_', 'Х', 'Ы', 'З',
            'а', 'б', 'ц', 'д', 'е', 'ф', 'г', '_', 'и', '_', 'к', 'л', 'м', 'н', 'о', 'п', '_', 'р', 'с', 'т', 'у', 'в', '_', 'х', 'ы', 'з'
        };

        /// <summary>
        /// Static field initializers, including Instance and both tables, run before this body, so
        /// the self-test can use them. An exception thrown here surfaces as a
        /// TypeInitializationException on first use of the type.
        /// </summary>
        static TranslitNameEncoder()
        {
            // вставляем в статическом конструкторе проверку
            // чтобы узнать в начале выполнения программы, что не так с таблицей транслитерации
            // но, правда, для inverse-преобразования эта проверка не является окончательной,
            // потому что нужно ещё проверять кодирование в рантайме
            var test = "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдеёжзийклмнопрстуфхцчшщъыьэюя~'|123abc";
            var translit = Instance.EncodeName(test);
            if (Instance.DecodeName(translit) != test)
                throw new Exception("TranslitNameEncoder не осуществляет взаимнооднозначного преобразования!");
        }

        public string EncodeName(string name)
        {
            var sb = new StringBuilder();
            bool prevWasTransliterated = false;
            foreach (char c in name) {
                // Doubling happens before any other check, which keeps a single '_' free for run
                // markers; it does not change prevWasTransliterated.
                if (c == '_') { // если есть знаки '_' - то это проблема и их нужно удваивать
                    sb.Append("__");
                    continue;                    
                }
                int ind = -1;
                // isTransliterated is true for a Cyrillic letter, which gets transliterated, false
                // for a Latin letter, '~' or '\'', and null for anything else.
                bool? isTransliterated = true;
                // 'А'..'я' is a contiguous Unicode block of 64 letters, so 'Б', for example, gives
                // ind 1. Ё and ё lie outside that block and take the irregular slots.
                if (('А' <= c) && (c <= 'я'))
                    ind = c - 'А';
                else if (c == 'Ё')
                    ind = irregularPartStart + 0;
                else if (c == 'ё')
                    ind = irregularPartStart + 1;
                else if (('A' <= c && c <= 'Z') || ('a' <= c && c <= 'z') || c == '~' || c == '\'')
                    isTransliterated = false;
                else
                    isTransliterated = null;
                // Only letters, '~' and '\'' can open or close a run; other characters such as
                // digits leave the mode alone and are copied as they are. '~' and '\'' count as
                // Latin because the table uses them for Cyrillic signs, so a literal one has to
                // sit outside a run.
                if (isTransliterated != null) {
                    // For example, "xБy" becomes "x_B_y": 'x' matches the initial false state, 'Б'
                    // opens a run, and 'y' closes it.
                    if (isTransliterated != prevWasTransliterated)
                        sb.Append('_');
                    prevWasTransliterated = (bool)isTransliterated;
                }
                if (isTransliterated == true)
                    sb.Append(TranslitTable[ind]);
                else 
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Each step consumes encodedLength encoded characters. The loop's own i++ adds the last one,
        /// hence i += encodedLength - 1.
        /// </summary>
        public string DecodeName(string encodedName)
        {
            StringBuilder sb = new StringBuilder();
			var in_latin_part = false;
			for(int i=0; i<encodedName.Length; i++) { // внимательно используем i в цикле!
				var c = encodedName[i];
				char? cnext = i+1 >= encodedName.Length ? (char?)null : (char?)encodedName[i+1];
				// A doubled underscore is checked first, so "__" is always a literal '_' and never
				// two toggles. For example, "___B" reads as '_' followed by a run opening before
				// B.
				if (c == '_' && cnext == '_') {
					sb.Append('_');
					i+=1;
					continue;
				}
				if (c == '_') { 
					in_latin_part = !in_latin_part; // переключаемся на латинскую часть - оттуда нужно делать inverse-транслитерацию
					continue;
				}
				char decodedChar = c;
				int encodedLength = 1;
                // in_latin_part is true inside a transliterated run; outside a run, every
                // character is copied unchanged.
                if (in_latin_part) {
                    var is_capital = 'A' <= c && c <= 'Z';
                    var is_small = 'a' <= c && c <= 'z';
                    // Upper case is tried in this order: pairs starting with J, then pairs ending
                    // in H (SHH takes three characters), then single letters looked up in
                    // BackTranslitTable at c - 'A'.
                    if (is_capital) {
                        if (c == 'J' && cnext != null) {
                            encodedLength = 2;
                            if (cnext == 'J') decodedChar = 'Й';
                            else if (cnext == 'A') decodedChar = 'Я';
                            else if (cnext == 'U') decodedChar = 'Ю';
                            else if (cnext == 'O') decodedChar = 'Ё';
                        }
						else if (cnext == 'H') { // одна или две буквы кодируются H
                            encodedLength = 2;
                            if (c == 'Z') decodedChar = 'Ж';
                            else if (c == 'C') decodedChar = 'Ч';
                            else if (c == 'S') { // блин, тут ещё варианты SH и SHH(Щ)
                                // Looks one more character ahead to tell the three-letter SHH
                                // sequence apart from SH.
                                var charAfterNext = i+2 >= encodedName.Length ? (char?)null : (char?)encodedName[i+2];
                                if (charAfterNext == 'H') {// дополнительного H для SHH - если его нет, то SH
                                    encodedLength = 3;
                                    decodedChar = 'Щ'; 
                                }
                                else decodedChar = 'Ш'; 
                            }
							else if (c == 'E') decodedChar = 'Э';
						}
						else {
							int ibase = 'A';
							decodedChar = BackTranslitTable[c - ibase];
						}
                    }
					else if (is_small) {
                            if (c == 'j' && cnext != null) {
                                encodedLength = 2;
                                if (cnext == 'j') decodedChar = 'й';
                                else if (cnext == 'a') decodedChar = 'я';
                                else if (cnext == 'u') decodedChar = 'ю';
                                else if (cnext == 'o') decodedChar = 'ё';
                            }
							else if (cnext == 'h') {
                                encodedLength = 2;
                                if (c == 'z') decodedChar = 'ж';
                                else if (c == 'c') decodedChar = 'ч';
                                else if (c == 's') { // блин, тут ещё варианты sh и shh(щ)
                                    var charAfterNext = i+2 >= encodedName.Length ? (char?)null : (char?)encodedName[i+2];
                                    if (charAfterNext == 'h') {// дополнительного h для sHH - если его нет, то SH
                                        encodedLength = 3;
                                        decodedChar = 'щ'; 
                                    }
                                    else decodedChar = 'ш'; 
                                }
                                else if (c == 'e') decodedChar = 'э';
							}
							else {
								// Lower-case letters use the second half of the table with base
								// 'a' - 26, so 'a' maps to index 26.
								int ibase = 'a' - BackTranslitTable.Length/2;
								decodedChar = BackTranslitTable[c - ibase];
							}
					} else if (c == '~') {
                        if (cnext=='|') {encodedLength=2; decodedChar = 'Ъ';}
                        else decodedChar = 'ъ';
                    } else if (c == '\'') {
                        if (cnext=='|') {encodedLength=2; decodedChar = 'Ь';}
                        else decodedChar = 'ь';
                    }
				}
				sb.Append(decodedChar);
                i += encodedLength - 1;
			}
			return sb.ToString();
        }
    }

    /// <summary>
    /// Encodes with the encoders in array order and decodes in reverse, so each decoder undoes its
    /// own encoder. With encoders A then B, EncodeName gives B(A(x)), and DecodeName applies B's
    /// decoding before A's.
    /// </summary>
    internal class CombineNameEncoder : INameEncoder
    {
        private INameEncoder[] encoders;
        public CombineNameEncoder(params INameEncoder[] encoders) { this.encoders = encoders; }
        public string EncodeName(string name)
        {
            foreach(var e in encoders)
                name = e.EncodeName(name);
            return name;
        }

        public string DecodeName(string encodedName)
        {
            string result = encodedName;
            foreach(var e in encoders.Reverse())
                result = e.DecodeName(result);
            return result;
        }
    }
}
