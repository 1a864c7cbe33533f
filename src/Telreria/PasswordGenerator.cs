/*
 * Generates passwords in two styles: a random string drawn from a configurable character pool, and
 * a readable passphrase of dictionary words followed by symbols and digits. Settings come from
 * constructor arguments or a criteria object and feed the AllPossibleCharacters pool and the
 * generation methods. The readable path fills a static word list shared by all instances. It tries
 * a cached file checked against a hash delegate, then a word list delegate, then a built-in list,
 * and falls back to a random password when 6000 or fewer words are loaded. A private cryptographic
 * Random subclass supplies random choices unless a caller passes its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace Telreria
{
    class PasswordGenerator
    {
        public const int DefaultLength = 16;
        public const int DefaultWordCount = 5;

        /// <summary>
        /// Resolved once when the type initializes, so if the assembly location has no directory
        /// part the exception surfaces as a type initialization failure on first use of the class.
        /// </summary>
        public static readonly string ProgramRoot = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? throw new Exception("Could not find Program Root Folder.");
        /// <summary>
        /// Static, so every instance shares one list once filled; keys run from 1 to the word
        /// count, matching the range drawn in CreateReadablePassword.
        /// </summary>
        public static Dictionary<int, string> WordList = new Dictionary<int, string>();

        private const string LowerCases = "abcdefghijklmnopqrstuvwxyz";
        private const string UpperCases = "ABCDEFGHJKLMNOPQRSTUVWXYZ";
        private const string Numbers = "1234567890";
        private const string Symbols = "!@#$%&*()~|-_.,?<>";
        public int Length = DefaultLength;
        int WordCount = DefaultWordCount;
        bool UseLowerCase = true;
        bool UseUpperCase = true;
        bool UseSymbols = true;
        bool UseNumbers = true;
        bool UseSimilarCharacters;
        bool UseDashes = true;
        string Style = "";
        Random rnd = new SecureRandom();

        public string WordListDefault = Path.Combine(ProgramRoot, "WordList.txt");
        public bool CacheWordListInFile = true;
        /// <summary>
        /// Caller-supplied expected hash of the word list; the cached file is loaded only when its
        /// own hash equals this result.
        /// </summary>
        public Func<string> GetWordListHash = () => { return ""; };
        /// <summary>
        /// Caller-supplied raw word list text, one word per line; an empty result skips writing the
        /// cache file.
        /// </summary>
        public Func<string> GetWordList = () => { return ""; };
        public PasswordGenerator(int length = DefaultLength, bool useSimilarCharacters = false, bool useDashes = true, int wordCount = DefaultWordCount, string style = "")
        {
            Length = length;
            UseSimilarCharacters = useSimilarCharacters;
            UseDashes = useDashes;
            Style = style;
            WordCount = wordCount;
        }

        /// <summary>
        /// A null criteria object leaves every field at its declared default.
        /// </summary>
        public PasswordGenerator(RESTData.PasswordCriteria? passwordCriteria)
        {
            if (passwordCriteria != null)
            {
                Length = passwordCriteria.Length;
                UseSimilarCharacters = passwordCriteria.IncludeSimilarCharacters;
                UseLowerCase = passwordCriteria.IncludeLowerCase;
                UseUpperCase = passwordCriteria.IncludeUpperCase;
                UseNumbers = passwordCriteria.IncludeNumbers;
                UseSymbols = passwordCriteria.IncludeSymbols;
                UseDashes = passwordCriteria.IncludeDashes;
                Style = passwordCriteria.Style;
                WordCount = passwordCriteria.WordCount;
            }
        }

        /// <summary>
        /// Each character set holds at least ten characters, so the under-five check fires only
        /// when all four sets are disabled, and then all of them are used. Unless similar
        /// characters are allowed, I, l, 1, O and 0 are then stripped.
        /// </summary>
        public string AllPossibleCharacters
        {
            get
            {
                var chars = "";
                if (UseLowerCase) chars += LowerCases;
                if (UseUpperCase) chars += UpperCases;
                if (UseNumbers) chars += Numbers;
                if (UseSymbols) chars += Symbols;
                if (chars.Length < 5) chars = LowerCases + UpperCases + Numbers + Symbols;
                if (!UseSimilarCharacters) chars = RemoveSimilarCharacters(chars);
                return chars;
            }
        }

        public string RemoveSimilarCharacters(string text)
        {
            text = text.Replace("I", ""); //Make O/l/1/I different More complex
            text = text.Replace("l", "");
            text = text.Replace("1", "");

            text = text.Replace("O", "");
            text = text.Replace("0", "");

            return text;
        }

        /// <summary>
        /// Uses a throwaway generator with dashes off and similar characters excluded.
        /// </summary>
        public static String SuggestRandomPassword(int length = DefaultLength)
        {
            var pg = new PasswordGenerator(length, false, false, DefaultWordCount, "");
            return pg.CreateRandomPassword();
        }

        public static String SuggestReadablePassword(int length = DefaultLength)
        {
            var pg = new PasswordGenerator(length, false, false, DefaultWordCount, "");
            return pg.CreateReadablePassword();
        }

        /// <summary>
        /// Style is matched case-insensitively; only "word" selects the readable form, and any
        /// other value, including null or empty, yields a random password. The length argument is
        /// used, not the Length field.
        /// </summary>
        public string CreatePassword(int length = DefaultLength)
        {
            if (Style?.ToLower() == "word") return CreateReadablePassword(length);
            else if (Style?.ToLower() == "random") return CreateRandomPassword(length);
            return CreateRandomPassword(length);
        }
        public string CreateRandomPassword()
        {
            return CreateRandomPassword(Length, AllPossibleCharacters, UseDashes, rnd);
        }

        public string CreateRandomPassword(int length)
        {
            return CreateRandomPassword(length, this.AllPossibleCharacters, UseDashes, rnd);
        }

        /// <summary>
        /// A null pool falls back to AllPossibleCharacters; a non-null string is used as given.
        /// </summary>
        public string CreateRandomPassword(int length, string valid = "")
        {
            return CreateRandomPassword(length, valid ?? this.AllPossibleCharacters, UseDashes, rnd);
        }

        /// <summary>
        /// Draws from valid until enough characters are accepted, rejecting a symbol as the first
        /// character and any character equal to the previous one, so no two adjacent characters
        /// repeat. The guard counts every draw, accepted or rejected, and throws once more than
        /// 1001 draws are needed.
        /// </summary>
        public string CreateRandomPassword(int requested_length, string valid, bool useDashes = true, Random? rand = null)
        {
            var res = new StringBuilder();
            if (rand == null) rand = new SecureRandom();
            char last = ' ';
            var length = requested_length;
            // A request of 4 yields 8 characters and 300 yields 256.
            if (length < 8) length = 8;
            if (length > 256) length = 256;

            int count = 0;

            while (0 < length)
            {
                if (count++ > 1000) throw new Exception("Error in password generation");
                char c = valid[rand.Next(valid.Length)];
                if (res.Length != 0 || !Symbols.Contains(c))
                    if (last != c)
                    {
                        res.Append(c);
                        last = c;
                        length--;
                    }
            }

            // Splits the result into groups of four joined by dashes, the last group holding the
            // remainder: 10 characters become "abcd-efgh-ij".
            if (useDashes == true)
            {
                var newres = new StringBuilder();
                while (res.Length > 0)
                {
                    int size = res.Length > 3 ? 4 : res.Length;
                    newres.Append(res.ToString().Substring(0, size));
                    res.Remove(0, size);
                    if (res.Length > 0)
                        newres.Append("-");
                }
                res = newres;
            }

            return res.ToString();
        }

        /// <summary>
        /// Splits on CR or LF, so CRLF and LF text both work; empty lines and repeated words are
        /// skipped and distinct words are numbered from 1 in first-seen order. Characters after the
        /// final line break form no word. The target is filled only when more than 6000 distinct
        /// words were found, so a short list leaves it empty.
        /// </summary>
        private void ConvertStringToDictionary(String str, Dictionary<int, string> words)
        {
            Dictionary<String, int> wordSet = new Dictionary<string, int>();

            String word = "";
            int count = 0;

            foreach (char ch in str)
            {
                if (ch == '\r' || ch == '\n')
                {
                    if (word.Length > 0 && !wordSet.ContainsKey(word))
                        wordSet.Add(word, ++count);
                    word = "";
                }
                else
                {
                    word += ch.ToString();
                }
            }

            if (wordSet.Count > 6000)
                foreach (var kvp in wordSet)
                    words.Add(kvp.Value, kvp.Key);
        }

        public string CreateReadablePassword(int requested_length = DefaultLength, Random? rand = null)
        {
            // A hash mismatch leaves the list empty, so the next step fetches the list again.
            if (CacheWordListInFile && WordList.Count == 0 && File.Exists(WordListDefault))
            {
                var sr = new StreamReader(WordListDefault);
                var str = sr.ReadToEnd();
                sr.Close();
                var fileHash = Telreria.WordList.Hash(str);

                var webHash = GetWordListHash.Invoke();
                if (fileHash == webHash)
                    ConvertStringToDictionary(str, WordList);
            }

            if (WordList.Count == 0)
            {
                var str = GetWordList.Invoke();

                // A non-empty result overwrites the cache file before it is parsed.
                if (CacheWordListInFile && str.Length > 0)
                {
                    if (File.Exists(WordListDefault)) File.Delete(WordListDefault);
                    var sw = new StreamWriter(WordListDefault, false);
                    sw.Write(str);
                    sw.Flush();
                    sw.Close();
                }

                ConvertStringToDictionary(str, WordList);
            }

            // Last resort, used only if both earlier sources left the list empty.
            if (WordList.Count == 0)
                ConvertStringToDictionary(Telreria.WordList.FiveDice, WordList);

            // With 6000 or fewer words the method returns a random password of the requested
            // length instead.
            if (WordList.Count > 6000)
            {
                if (rand == null) rand = new SecureRandom();
                var buf = new StringBuilder();
                var length = requested_length;
                if (length < 8) length = 8;
                if (length > 256) length = 256;
                int count = 0;
                // Words are added while the text is shorter than the clamped length or fewer than
                // WordCount words are in, so length 16 with WordCount 5 always takes at least five
                // words, each followed by a dash.
                while (buf.Length < length || count < WordCount)
                {
                    if (count++ > 1000) throw new Exception("Error in password generation");
                    // Keys run from 1 to Count, hence the upper bound Count + 1; each word then
                    // has an even chance of a capital first letter.
                    var index = rand.Next(1, WordList.Count + 1);
                    var word = WordList[index].Trim();
                    index = rand.Next(0, 2);
                    if (index == 0)
                        word = word.Substring(0, 1).ToUpper() + word.Substring(1);
                    buf.Append(word);
                    buf.Append("-");
                }
                // Two symbols and two digits, with similar characters removed, follow the last
                // word's dash, e.g. "Apple-stone-...-#%47".
                var symbols = RemoveSimilarCharacters(Symbols);

                for (var n = 0; n < 2; n++)
                {
                    var index = rand.Next(0, symbols.Length);
                    buf.Append(symbols[index]);
                }

                var numbers = RemoveSimilarCharacters(Numbers);
                for (var n = 0; n < 2; n++)
                {
                    var index = rand.Next(0, numbers.Length);
                    buf.Append(numbers[index]);
                }


                var ret = buf.ToString();
                if (ret.EndsWith("-")) ret = ret.Substring(0, ret.Length - 1);
                return ret;
            }
            return CreateRandomPassword(requested_length);

        }

        /// <summary>
        /// Random subclass whose samples come from a cryptographic generator; it overrides Sample
        /// and the two bounded Next overloads used in this class.
        /// </summary>
        private sealed class SecureRandom : Random
        {
            private readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();

            protected override double Sample()
            {
                var bytes = new byte[8];
                rng.GetBytes(bytes);
                // Keeps the top 53 bits of a 64-bit value and divides by 2^53, giving a double in
                // [0, 1).
                return (BitConverter.ToUInt64(bytes, 0) >> 11) / (double)(1UL << 53);
            }

            /// <summary>
            /// Truncation maps [0, 1) onto 0..maxValue-1; a maxValue of 0 returns 0.
            /// </summary>
            public override int Next(int maxValue) => (int)(Sample() * maxValue);

            /// <summary>
            /// The span is computed as long, so ranges wider than int, such as int.MinValue to
            /// int.MaxValue, do not overflow; results lie in minValue..maxValue-1.
            /// </summary>
            public override int Next(int minValue, int maxValue) => minValue + (int)(Sample() * ((long)maxValue - minValue));
        }

    }
}
