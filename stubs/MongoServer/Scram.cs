// Local stand-in MongoDB server for development and tests: the server side of SCRAM-SHA-256 and SCRAM-SHA-1
// (RFC 5802 / RFC 7677, with MongoDB's password digest for SCRAM-SHA-1), checked against the one configured user.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace MongoServer
{
    /// <summary>
    /// Runs the server half of one SCRAM exchange: Start parses the client-first message and stores
    /// the salt, iteration count, combined nonce and server-first text that Finish needs to rebuild
    /// the auth message and check the proof. Unlike a real server, which keeps derived keys with
    /// the user, this class works from the plaintext password on each call.
    /// </summary>
    public class ScramConversation
    {
        public readonly int ConversationId;
        public readonly string Mechanism;
        public string UserName;
        public string ClientFirstBare;
        public string ServerFirst;
        public string CombinedNonce;
        public byte[] Salt;
        public int Iterations;
        public bool ProofVerified;
        public bool Done;

        public ScramConversation(int id, string mechanism)
        {
            ConversationId = id;
            Mechanism = mechanism;
        }

        private bool Sha256 { get { return Mechanism == "SCRAM-SHA-256"; } }

        /// <summary>Handles the client-first message and returns the server-first message.</summary>
        public string Start(string clientFirst)
        {
            // gs2 header "n,," (no channel binding, no authzid) then the bare message.
            if (!clientFirst.StartsWith("n,")) throw new ScramException("channel binding is not supported");
            int second = clientFirst.IndexOf(',', 2);
            if (second < 0) throw new ScramException("malformed client-first message");
            ClientFirstBare = clientFirst.Substring(second + 1);
            var attrs = ParseAttributes(ClientFirstBare);
            string user, nonce;
            if (!attrs.TryGetValue("n", out user) || !attrs.TryGetValue("r", out nonce))
                throw new ScramException("malformed client-first message");
            UserName = user.Replace("=2C", ",").Replace("=3D", "=");
            // A new random salt is drawn for each conversation, so the same user sees a different
            // salt on every login here, whereas a real server sends the salt stored with the
            // user's credentials.
            Salt = RandomNumberGenerator.GetBytes(Sha256 ? 28 : 16);
            Iterations = Sha256 ? 15000 : 10000;
            CombinedNonce = nonce + Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
            ServerFirst = "r=" + CombinedNonce + ",s=" + Convert.ToBase64String(Salt) + ",i=" + Iterations;
            return ServerFirst;
        }

        /// <summary>Checks the client-final message's proof and returns the server-final message.</summary>
        public string Finish(string clientFinal, string expectedUser, string password)
        {
            int proofAt = clientFinal.LastIndexOf(",p=", StringComparison.Ordinal);
            if (proofAt < 0) throw new ScramException("malformed client-final message");
            string withoutProof = clientFinal.Substring(0, proofAt);
            var attrs = ParseAttributes(clientFinal);
            string nonce, proofText, binding;
            if (!attrs.TryGetValue("r", out nonce) || !attrs.TryGetValue("p", out proofText) || !attrs.TryGetValue("c", out binding))
                throw new ScramException("malformed client-final message");
            if (nonce != CombinedNonce) throw new ScramException("nonce mismatch");
            if (binding != "biws") throw new ScramException("channel binding mismatch");
            if (UserName != expectedUser) throw new ScramException("unknown user");

            byte[] saltedPassword = SaltedPassword(password);
            byte[] clientKey = Hmac(saltedPassword, "Client Key");
            byte[] storedKey = Hash(clientKey);
            byte[] serverKey = Hmac(saltedPassword, "Server Key");
            string authMessage = ClientFirstBare + "," + ServerFirst + "," + withoutProof;
            byte[] clientSignature = Hmac(storedKey, authMessage);
            byte[] proof = Convert.FromBase64String(proofText);
            if (proof.Length != clientSignature.Length) throw new ScramException("bad proof");
            var candidateClientKey = new byte[proof.Length];
            for (int i = 0; i < proof.Length; i++) candidateClientKey[i] = (byte)(proof[i] ^ clientSignature[i]);
            if (!CryptographicOperations.FixedTimeEquals(Hash(candidateClientKey), storedKey))
                throw new ScramException("bad proof");
            ProofVerified = true;
            return "v=" + Convert.ToBase64String(Hmac(serverKey, authMessage));
        }

        private byte[] SaltedPassword(string password)
        {
            if (Sha256)
            {
                // SASLprep; for the plain ASCII passwords used here this is the password itself.
                byte[] pw = Encoding.UTF8.GetBytes(password.Normalize(NormalizationForm.FormKC));
                return Rfc2898DeriveBytes.Pbkdf2(pw, Salt, Iterations, HashAlgorithmName.SHA256, 32);
            }
            // MongoDB's SCRAM-SHA-1 uses the hex MD5 digest of "user:mongo:password" as the password.
            string digest = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(UserName + ":mongo:" + password))).ToLowerInvariant();
            return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(digest), Salt, Iterations, HashAlgorithmName.SHA1, 20);
        }

        private byte[] Hmac(byte[] key, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            return Sha256 ? HMACSHA256.HashData(key, data) : HMACSHA1.HashData(key, data);
        }

        private byte[] Hash(byte[] data)
        {
            return Sha256 ? SHA256.HashData(data) : SHA1.HashData(data);
        }

        private static Dictionary<string, string> ParseAttributes(string message)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var part in message.Split(','))
            {
                int eq = part.IndexOf('=');
                if (eq == 1) result[part.Substring(0, 1)] = part.Substring(2);
            }
            return result;
        }
    }

    public class ScramException : Exception
    {
        public ScramException(string message) : base(message) { }
    }
}
