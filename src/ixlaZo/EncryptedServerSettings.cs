/*
 * Holds the encrypted token string that ServerSettings reads from its embedded secrets resource.
 */
namespace ixlaZo {

    public class EncryptedServerSettings {

        private EncryptedServerSettings() {
            ServerSettings = string.Empty;
        }

        public string ServerSettings { get; set; }
    }
}
