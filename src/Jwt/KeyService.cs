/*
 * Loads an XML-encoded RSA key for a configured audience from the AuthDataPublicKeys table and
 * exposes it as a security key. ReadSymmetricKeyAsync must run first. It stores the XML in
 * SymmetricKey, and RsaKey turns that XML into an RsaSecurityKey on first access and caches it.
 */
using System.Data.SqlClient;
using System.IO;
using System.Threading.Tasks;
using Renrilix.Partners.Domain.Partners.Epayment;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace Renrilix.Partners.Domain.DbStore.Jwt
{
    public class KeyService
    {
        private readonly string _connectionString;
        private readonly string _audience;
        public string SymmetricKey { get; set; }
        /// <summary>
        /// While SymmetricKey is null this returns null and caches nothing, so a later read can
        /// still fill it. Once built, the cached key stays even if SymmetricKey is replaced.
        /// </summary>
        public SecurityKey RsaKey
        {
            get { return _rsaSecurityKey ?? (_rsaSecurityKey = DeserializeKeyToRsa(SymmetricKey)); }
        }
        private RsaSecurityKey _rsaSecurityKey;

        public KeyService(string connectionString, string audience)
        {
            _connectionString = connectionString;
            _audience = audience;
        }

        public async Task<CommonResponse<string>> ReadSymmetricKeyAsync()
        {
            string key = null;
            try
            {
                // Only the first row whose name matches the audience is read.
                using (var conn = new SqlConnection(_connectionString))
                using (var cmd = new SqlCommand("select top 1 XmlData from [renrilix].[dbo].[AuthDataPublicKeys] where FriendlyName=@audience", conn))
                {
                    cmd.Parameters.AddWithValue("@audience", _audience);
                    await conn.OpenAsync();
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        if (await reader.ReadAsync())
                        {
                            key = reader["XmlData"].ToString();
                        }
                        else
                        {
                            // A missing row returns Warning with null data and leaves SymmetricKey
                            // as it was.
                            return new CommonResponse<string>(null, "ключ не найден", Result.Warning);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is reported as Failure with its message, and SymmetricKey is
                // assigned only on the success path below.
                return new CommonResponse<string>(key, ex.Message, Result.Failure);
            }
            SymmetricKey = key;
            return new CommonResponse<string>(key, null, Result.Success);
        }
        /// <summary>
        /// Expects XML serialized from RSAParameters. A null key gives null, and malformed XML
        /// makes Deserialize throw.
        /// </summary>
        private RsaSecurityKey DeserializeKeyToRsa(string key)
        {
            if (key == null)
            {
                return null;
            }
            RSAParameters importedKey;
            XmlSerializer serializer = new XmlSerializer(typeof(RSAParameters));

            using (var reader = new StringReader(key))
            {
                importedKey = (RSAParameters)serializer.Deserialize(reader);
            }

            return new RsaSecurityKey(importedKey);
        }
    }
}
