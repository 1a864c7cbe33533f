using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Telreria
{
    public static class WordList
    {
        private static string fiveDice = null;

        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 text, as the central host serves at /wordlist/hash.
        /// </summary>
        public static string Hash(string text)
        {
            using (var sha = SHA256.Create())
            {
                var sb = new StringBuilder();
                foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(text)))
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// The built-in list of 7,776 words, one a line (FiveDice.txt, embedded).
        /// </summary>
        public static string FiveDice
        {
            get
            {
                if (fiveDice == null)
                {
                    using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Telreria.FiveDice.txt")))
                        fiveDice = reader.ReadToEnd();
                }
                return fiveDice;
            }
        }
    }
}
