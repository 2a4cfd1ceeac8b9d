/*
 * Loads per-region credential sets once, in the static constructor, from an embedded JSON resource
 * holding an encrypted JWT whose key comes from eight page id values. Each token claim maps server
 * names to credentials. SelectCredentialsByRegionCode sets the region that later GetCredentials
 * calls look up, together with the fixed server name.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Reflection;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using ixlaZo.Views;

namespace ixlaZo {

    public static class ServerSettings {

        private const string _apiServer = "livesite";

        /// <summary>
        /// Starts at US, so GetCredentials uses the US set until another region is selected.
        /// </summary>
        private static string _serverCredentialsKey = "daltaRix_credentials_US";

        /// <summary>
        /// Outer key is the claim type, inner key a server name.
        /// </summary>
        private static Dictionary<string, Dictionary<string, Daltarix_Credentials>> _settings =
            new Dictionary<string, Dictionary<string, Daltarix_Credentials>>();

        static ServerSettings() {
            // A missing resource makes StreamReader throw, surfacing as
            // TypeInitializationException on first use of this class.
            using (StreamReader sr = new StreamReader(
                    typeof(ServerSettings).GetTypeInfo().Assembly.GetManifestResourceStream("ixlaZo.secrets.json")
                )) {
                EncryptedServerSettings encryptedSettings = JsonConvert.DeserializeObject<EncryptedServerSettings>(sr.ReadToEnd());
                // Any change to these ids or their order changes the key, and decryption fails.
                string secret = AboutPage.id + ActiveRecordingPage.id + DisclaimerPage.id + ItemDetailPage.id + ItemsPage.id +
                    MainPage.id + NewItemPage.id + SettingsViewPage.id;
                var key = new SymmetricSecurityKey(System.Text.Encoding.Default.GetBytes(secret));
                var handler = new JwtSecurityTokenHandler();
                // The SignatureValidator hands back the parsed token, so the result rests on
                // decrypting with TokenDecryptionKey.
                var validationParameters = new TokenValidationParameters {
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    ValidateIssuerSigningKey = false,
                    SignatureValidator = delegate (string token, TokenValidationParameters parameters) {
                        return new JwtSecurityToken(token);
                    },
                    RequireExpirationTime = false,
                    ValidateLifetime = false,
                    RequireSignedTokens = false,
                    TokenDecryptionKey = key
                };
                // A null JSON body leaves _settings empty, so GetCredentials throws.
                if (null != encryptedSettings) {
                    var claims = handler.ValidateToken(encryptedSettings.ServerSettings, validationParameters, out SecurityToken validatedToken);
                    foreach (var c in claims.Claims) {
                        if (null != c.Value) {
                            var value = JsonConvert.DeserializeObject<Dictionary<string, Daltarix_Credentials>>(c.Value);
                            if (null != value) {
                                // Each claim type becomes a region key, e.g.
                                // "daltaRix_credentials_US". A repeated claim type makes Add throw,
                                // and claims with null values are skipped.
                                _settings.Add(c.Type, value);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Inner dictionary key used by GetCredentials.
        /// </summary>
        public static string GetApiServer() {
            return _apiServer;
        }

        /// <summary>
        /// Unknown or null codes fall to default, which shares the US branch.
        /// </summary>
        public static void SelectCredentialsByRegionCode(string regionCode) {
            switch (regionCode) {
                default:
                case "US":
                _serverCredentialsKey = "daltaRix_credentials_US";
                break;

                case "CN":
                _serverCredentialsKey = "daltaRix_credentials_CN";
                break;

                case "AE":
                _serverCredentialsKey = "daltaRix_credentials_AE";
                break;
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException when the region or livesite entry is absent.
        /// </summary>
        public static Daltarix_Credentials GetCredentials() {
            return _settings[_serverCredentialsKey][GetApiServer()];
        }

        public static bool SkipCertCheck() {
            return false;
        }

    }
}
