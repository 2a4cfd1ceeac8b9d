/*
 * Carries one server's connection strings, deserialized from decrypted JSON by ServerSettings and
 * returned from its GetCredentials.
 */
namespace ixlaZo {
    public class Daltarix_Credentials {
        /// <summary>
        /// Empty defaults keep properties missing from the JSON from being null.
        /// </summary>
        private Daltarix_Credentials() {
            serverURL = string.Empty;
            accessToken = string.Empty;
            authId = string.Empty;
            orgURL = string.Empty;
            identityPoolId = string.Empty;
            bucketName = string.Empty;
        }

        public string serverURL { get; set; }
        public string accessToken { get; set; }
        public string authId { get; set; }
        public string orgURL { get; set; }
        public string identityPoolId { get; set; }
        public string bucketName { get; set; }
    }
}
