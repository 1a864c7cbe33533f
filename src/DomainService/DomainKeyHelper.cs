using Telreria;

namespace DomainService
{
    /// <summary>
    /// The domain private key of the current instance (LocalDataStore's base category), kept as
    /// LSA private data. "" when none is stored; setting "" clears it.
    /// </summary>
    class DomainKeyHelper
    {
        private PrivateDataHelper Secret()
        {
            string category = LocalDataStore.GetBaseCategory();
            return new PrivateDataHelper() { PrivateDataName = "DomainServicePrivateKey" + (category == "" ? "" : "_" + category) };
        }

        public string DomainPrivateKey
        {
            get { return Secret().PrivateDataValue ?? ""; }
            set { Secret().PrivateDataValue = value ?? ""; }
        }
    }
}
