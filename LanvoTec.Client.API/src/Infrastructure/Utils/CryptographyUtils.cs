using System;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Kems;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace LanvoTec.Client.API.Infrastructure.Utils
{
    /// <summary>
    /// ML-KEM-768 through BouncyCastle; keys are the Base64 of their encodings.
    /// </summary>
    public static class CryptographyUtils
    {
        public static (string privateKey, string publicKey) GenerateMLKemKeys()
        {
            var generator = new MLKemKeyPairGenerator();
            generator.Init(new MLKemKeyGenerationParameters(new SecureRandom(), MLKemParameters.ml_kem_768));
            var keyPair = generator.GenerateKeyPair();

            return (Convert.ToBase64String(((MLKemPrivateKeyParameters)keyPair.Private).GetEncoded()),
                Convert.ToBase64String(((MLKemPublicKeyParameters)keyPair.Public).GetEncoded()));
        }

        /// <summary>
        /// Returns the encapsulation to send and the shared secret it carries.
        /// </summary>
        public static (byte[] encapsulation, byte[] secret) Encapsulate(string publicKey)
        {
            var encapsulator = new MLKemEncapsulator(MLKemParameters.ml_kem_768);
            encapsulator.Init(MLKemPublicKeyParameters.FromEncoding(MLKemParameters.ml_kem_768, Convert.FromBase64String(publicKey)));
            var encapsulation = new byte[encapsulator.EncapsulationLength];
            var secret = new byte[encapsulator.SecretLength];
            encapsulator.Encapsulate(encapsulation, secret);

            return (encapsulation, secret);
        }

        public static byte[] Decapsulate(string privateKey, byte[] encapsulation)
        {
            var decapsulator = new MLKemDecapsulator(MLKemParameters.ml_kem_768);
            decapsulator.Init(MLKemPrivateKeyParameters.FromEncoding(MLKemParameters.ml_kem_768, Convert.FromBase64String(privateKey)));
            var secret = new byte[decapsulator.SecretLength];
            decapsulator.Decapsulate(encapsulation, secret);

            return secret;
        }
    }
}
