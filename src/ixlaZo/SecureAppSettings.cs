/*
 * Keeps a small set of session and device identifiers in the platform's SecureStorage and mirrors
 * them in memory for binding. The constructor loads the stored values. Before that, it clears the
 * session keys when the recorded API server differs from the current one or the stored region code
 * is not one of five accepted codes. Each SetX method writes or removes its key through Set, and
 * only on success updates the matching property, whose setter raises PropertyChanged. The backing
 * fields are static, so every instance reads and writes the same values.
 */
using System;
using Xamarin.Essentials;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ixlaZo
{
    /// <summary>
    /// Setters compare before assigning, so PropertyChanged fires only on a real change, and only
    /// on the instance whose setter ran, even though the values are shared.
    /// </summary>
    public class SecureAppSettings : INotifyPropertyChanged
    {
        /*
         * SecureStorage security/encryption
         *  iOS - uses the keychain
         *  Android - uses SharePreferences (and keystore on Api levels 23+)
         *  UWP - uses DataProtectionProvider
         */
        public string regionCode
        {
            get => _regionCode;
            set {
                if (value != _regionCode) {
                    _regionCode = value;
                    NotifyPropertyChanged();
                }
            }
        }
        public string appUUID
        {
            get => _appUUID;
            set {
                if (value != _appUUID) {
                    _appUUID = value;
                    NotifyPropertyChanged();
                }
            }
        }
        public string authID
        {
            get => _authID;
            set {
                if (value != _authID) {
                    _authID = value;
                    NotifyPropertyChanged();
                }
            }
        }
        public string accessToken
        {
            get => _accessToken;
            set {
                if (value != _accessToken) {
                    _accessToken = value;
                    NotifyPropertyChanged();
                }
            }
        }
        public string patientID
        {
            get => _patientID;
            set {
                if (value != _patientID) {
                    _patientID = value;
                    NotifyPropertyChanged();
                }
            }
        }
        public string deviceID
        {
            get => _deviceID;
            set {
                if (value != _deviceID) {
                    _deviceID = value;
                    NotifyPropertyChanged();
                }
            }
        }
        public string deviceUUID
        {
            get => _deviceUUID;
            set {
                if (value != _deviceUUID) {
                    _deviceUUID = value;
                    NotifyPropertyChanged();
                }
            }
        }
        /// <summary>
        /// Returns true when storage ends up matching newVal: an unchanged value skips storage
        /// entirely, null or empty removes the key, and anything else is written. Example: currVal
        /// "US" and newVal "US" returns true with no storage call.
        /// </summary>
        public async Task<bool> Set(string key, string currVal, string newVal)
        {
            // Set key=newVal, remove if newVal=null
            if (currVal != newVal) {
                // An empty string removes the key rather than storing it, so the caller's property
                // holds "" while a later load reads null.
                if (String.IsNullOrEmpty(newVal)) {
                    SecureStorage.Remove(key);

                    // Verify thar 'key' has NOT been set
                    var val = await SecureStorage.GetAsync(key);
                    // Reading back after Remove confirms the key is gone; a non-null result
                    // reports failure, and the caller keeps its old property value.
                    if (val != null)
                        return false;
                }
                else {
                    // Unable to set key (save) == FAIL
                    try {
                        await SecureStorage.SetAsync(key, newVal);
                    }
                    catch (Exception) {
                        // A write that throws reports false instead of propagating the exception.
                        return false;
                    }
                }
            }
            return true;
        }
        public async Task<bool> SetRegionCode(string argRegionCode)
        {
            // Storage is written before the property, so the in-memory value changes only when the
            // stored one did; every SetX method follows this order.
            if (await Set("regionCode", regionCode, argRegionCode)) {
                regionCode = argRegionCode;
                return true;
            }
            return false;
        }
        public async Task<bool> SetDeviceID(string argDeviceID)
        {
            if (await Set("deviceID", deviceID, argDeviceID)) {
                deviceID = argDeviceID;
                return true;
            }
            return false;
        }
        public async Task<bool> SetDeviceUUID(string argDeviceUUID)
        {
            if (await Set("deviceUUID", deviceUUID, argDeviceUUID)) {
                deviceUUID = argDeviceUUID;
                return true;
            }
            return false;
        }
        public async Task<bool> SetAppUUID(string argAppUUID)
        {
            if (await Set("appUUID", appUUID, argAppUUID)) {
                appUUID = argAppUUID;
                return true;
            }
            return false;
        }
        public async Task<bool> SetAuthID(string argAuthID)
        {
            if (await Set("authID", authID, argAuthID)) {
                authID = argAuthID;
                return true;
            }
            return false;
        }
        public async Task<bool> SetAccessToken(string argAccessToken)
        {
            if (await Set("accessToken", accessToken, argAccessToken)) {
                accessToken = argAccessToken;
                return true;
            }
            return false;
        }
        public async Task<bool> SetPatientID(string argPatientID)
        {
            if (await Set("patientID", patientID, argPatientID)) {
                patientID = argPatientID;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Blocks on each async storage call with Result or Wait, so loading runs synchronously on
        /// the calling thread. Fields are assigned directly, bypassing the setters, so no
        /// PropertyChanged is raised.
        /// </summary>
        public SecureAppSettings()
        {
            // Any exception is swallowed: fields read so far keep their new values and the rest
            // keep their earlier shared values.
            try {
                // A missing apiServer key becomes "Unknown" before the comparison below.
                var currApiServer = SecureStorage.GetAsync("apiServer").Result ?? "Unknown";
                // On a server change, the session keys are removed and the new server is recorded;
                // deviceID and deviceUUID are kept.
                if (currApiServer != ServerSettings.GetApiServer()) {
                    SecureStorage.Remove("regionCode");
                    SecureStorage.Remove("appUUID");
                    SecureStorage.Remove("authID");
                    SecureStorage.Remove("accessToken");
                    SecureStorage.Remove("patientID");
                    SecureStorage.SetAsync("apiServer", ServerSettings.GetApiServer()).Wait();
                }
                _regionCode = SecureStorage.GetAsync("regionCode").Result;
                // A missing region reads as null and fails this check too, so the same session
                // keys are cleared and the reads below return null for them.
                if (_regionCode != "US" && _regionCode != "CN" && _regionCode != "AE" && _regionCode != "ZA" && _regionCode != "CA") {
                    SecureStorage.Remove("regionCode");
                    SecureStorage.Remove("appUUID");
                    SecureStorage.Remove("authID");
                    SecureStorage.Remove("accessToken");
                    SecureStorage.Remove("patientID");
                }
                // Keys absent from storage leave the matching field null rather than the initial
                // empty string.
                _deviceID = SecureStorage.GetAsync("deviceID").Result;
                _deviceUUID = SecureStorage.GetAsync("deviceUUID").Result;
                _appUUID = SecureStorage.GetAsync("appUUID").Result;
                _authID = SecureStorage.GetAsync("authID").Result;
                _accessToken = SecureStorage.GetAsync("accessToken").Result;
                _patientID = SecureStorage.GetAsync("patientID").Result;
            }
            catch (Exception) {
            }
        }

        // Notify subscribers when one of the static properites on this class has changed
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name, for example "regionCode" from
        /// that setter, so subscribers can tell which value changed.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /*
         * Static member variables
         */
        static string _regionCode = string.Empty;
        static string _deviceID = string.Empty;
        static string _deviceUUID = string.Empty;
        static string _appUUID = string.Empty;
        static string _authID = string.Empty;
        static string _accessToken = string.Empty;
        static string _patientID = string.Empty;
    }
}
