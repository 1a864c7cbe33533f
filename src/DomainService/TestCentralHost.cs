/*
 * Provides a host object whose nested Tech and Domain parts return fixed data and write what they
 * receive to the console instead of contacting a server. The constructor wires one Tech and one
 * Domain back to this host. Tech.GetList hands out a single active tech with an RSA public key.
 * Tech.SaveAccountInfo decrypts an incoming password with the private key string held in that
 * method and prints it alongside the other fields.
 */
using Telreria;
using static Telreria.RESTData;

namespace DomainService
{
    class TestCentralHost
    {
        public Tech tech;
        public Domain domain;


        public TestCentralHost(string centralHostAddress, string clientID)
        {
            tech = new Tech(this);
            domain = new Domain(this);
        }

        public class Domain
        {
            private TestCentralHost centralHost;
            public Domain(TestCentralHost centralHost)
            {
                this.centralHost = centralHost;
            }

            /// <summary>
            /// Always the same fixed name; PostStatus below discards whatever it is given.
            /// </summary>
            public string GetFriendlyName()
            {
                return "MSP Friendly Name";
            }

            public void PostStatus(string status)
            {
            }
        }

        public class Tech
        {
            private TestCentralHost centralHost;
            public Tech(TestCentralHost centralHost)
            {
                this.centralHost = centralHost;
            }

            /// <summary>
            /// Builds a new list on every call, so a caller that removes entries from it does not
            /// affect later calls.
            /// </summary>
            public System.Collections.Generic.List<Telreria.RESTData.Tech> GetList()
            {
                var rval = new System.Collections.Generic.List<Telreria.RESTData.Tech>();

                // The single tech is active and carries its public key as an RSA XML key string,
                // which callers use to encrypt what they send for this tech.
                rval.Add(new Telreria.RESTData.Tech()
                {
                    Name = "Tech1",
                    TechId = 1,
                    PublicKey = "<RSAKeyValue><Modulus>rkqlX69VbDKYFUtW2uejr+J81RGmFzfVfTWOXD2z/Er237HJffChG6JD4m0Bs62ixGC7lXeNWY81w6lY3U8H8vQuA5XsN2Sxk+CCP8LemOV98B1tWn6IpZz8fO+xm0VD7GzSk173Gh7goCFhvxW7icBktu6gMDDNl/Hqj8elZIE=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue> ",
                    Status = Consts.TechStatus.active,
                    ADGroups = new System.Collections.Generic.List<string>()
                    {
                        "Domain Admins", "Enterprise Admins", "Schema Admins", "Local Admins", "Remote Desktop Users", "Remote Access Users", "Backup Operators", "Administrators"
                    }
                    ,
                    UserNameAddon = "msp1"
                }
                );

                return rval;
            }

            /// <summary>
            /// Reverses the per-tech encryption: the private key string is loaded into an RSA
            /// object, EncryptedPassword is decrypted, and the clear password is printed next to
            /// the still-encrypted fields.
            /// </summary>
            public void SaveAccountInfo(AccountInfo ai)
            {
                string priv = "RSA_PRIVATE_KEY_PLACEHOLDER";
                var rsa = new RSA()
                {
                    PrivateKey = priv
                };

                var pass = rsa.DecryptS(ai.EncryptedPassword);

                System.Console.WriteLine("DomainGuid: " + ai.DomainGuid);
                System.Console.WriteLine("Password: " + pass);
                System.Console.WriteLine("MachineName: " + ai.MachineName);
                System.Console.WriteLine("AccountType: " + ai.AccountType);
                System.Console.WriteLine("EncryptedPassword: " + ai.EncryptedPassword);
                System.Console.WriteLine("EncryptedUserName: " + ai.EncryptedUserName);
                System.Console.WriteLine("");
            }
        }
    }
}
