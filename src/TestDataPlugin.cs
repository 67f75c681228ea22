using System.Net.Http.Json;
using System.Text;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;

namespace MelveVo.Plugin.Tax.StripeTax
{
    /// <summary>
    /// Represents the licence check: asks the maker's licence server whether the plugin may run.
    /// Only a grant from the server passes
    /// </summary>
    public class TestDataPlugin
    {
        #region Fields

        protected readonly StripeTaxProSettings _stripeTaxSettings;
        protected readonly IHttpClientFactory _httpClientFactory;
        protected readonly IStaticCacheManager _staticCacheManager;
        protected readonly IWebHelper _webHelper;

        protected readonly StringBuilder _debug = new();
        protected readonly List<string> _errors = new();

        #endregion

        #region Ctor

        public TestDataPlugin(StripeTaxProSettings stripeTaxSettings,
            IHttpClientFactory httpClientFactory,
            IStaticCacheManager staticCacheManager,
            IWebHelper webHelper)
        {
            _stripeTaxSettings = stripeTaxSettings;
            _httpClientFactory = httpClientFactory;
            _staticCacheManager = staticCacheManager;
            _webHelper = webHelper;
        }

        #endregion

        #region Nested classes

        /// <summary>
        /// Represents the answer of the licence server
        /// </summary>
        protected class LicenseAnswer
        {
            public bool Granted { get; set; }

            /// <summary>
            /// Gets or sets the granted state (Trial or Licensed)
            /// </summary>
            public string Status { get; set; }

            public string TrialEnd { get; set; }

            public string Reason { get; set; }
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Gets the key of the cached answer (a short while, so tax calls don't ask every time)
        /// </summary>
        protected CacheKey AnswerCacheKey => new($"{StripeTaxProDefaults.SystemName}.License.{_stripeTaxSettings.SerialNumber}") { CacheTime = 5 };

        /// <summary>
        /// Send a request to the licence server
        /// </summary>
        /// <param name="action">The request (status, register or trial)</param>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains the answer; null when there is no answer
        /// </returns>
        protected async Task<LicenseAnswer> AskAsync(string action)
        {
            _debug.Clear();
            _errors.Clear();
            var request = new
            {
                action,
                plugin = StripeTaxProDefaults.SystemName,
                version = StripeTaxProDefaults.AppInfo.Version,
                serialNumber = _stripeTaxSettings.SerialNumber,
                storeUrl = _webHelper.GetStoreLocation()
            };
            _debug.AppendLine($"License {action} > {StripeTaxProDefaults.LicenseServerUrl}{action} {JsonConvert.SerializeObject(request)}");

            try
            {
                var httpClient = _httpClientFactory.CreateClient(StripeTaxProDefaults.HttpClientName);
                var response = await httpClient.PostAsJsonAsync($"{StripeTaxProDefaults.LicenseServerUrl}{action}", request);
                var content = await response.Content.ReadAsStringAsync();
                _debug.AppendLine($"Status Code {(int)response.StatusCode}: {content}");

                var answer = JsonConvert.DeserializeObject<LicenseAnswer>(content) ?? new LicenseAnswer();
                answer.Granted = answer.Granted && response.IsSuccessStatusCode;
                if (!answer.Granted)
                    _errors.Add(string.IsNullOrEmpty(answer.Reason) ? $"The licence server refused the request ({(int)response.StatusCode})" : answer.Reason);

                return answer;
            }
            catch (Exception exception)
            {
                _debug.AppendLine(exception.Message);
                _errors.Add($"The licence server could not be reached: {exception.Message}");

                return null;
            }
        }

        /// <summary>
        /// Get the answer about the current serial number (cached for a short while)
        /// </summary>
        protected async Task<LicenseAnswer> GetAnswerAsync()
        {
            var answer = await _staticCacheManager.GetAsync<LicenseAnswer>(AnswerCacheKey);
            if (answer != null)
                return answer;

            answer = await AskAsync("status") ?? new LicenseAnswer { Reason = _errors.FirstOrDefault() };
            await _staticCacheManager.SetAsync(AnswerCacheKey, answer);

            return answer;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Get the licence status: a grant from the server, else TrialExpired (no serial number) or Expired
        /// </summary>
        public async Task<LicenseStatus> GetLicenseStatusAsync()
        {
            var answer = await GetAnswerAsync();
            if (answer.Granted)
                return Enum.TryParse<LicenseStatus>(answer.Status, true, out var status) && status is LicenseStatus.Licensed
                    ? LicenseStatus.Licensed
                    : LicenseStatus.Trial;

            return string.IsNullOrWhiteSpace(_stripeTaxSettings.SerialNumber) ? LicenseStatus.TrialExpired : LicenseStatus.Expired;
        }

        /// <summary>
        /// Get the message about the licence; null when the licence is granted
        /// </summary>
        public async Task<string> GetMessageAboutLicenceAsync()
        {
            var status = await GetLicenseStatusAsync();
            if (status is LicenseStatus.Trial or LicenseStatus.Licensed)
                return null;

            var reason = (await GetAnswerAsync()).Reason;
            var message = status == LicenseStatus.TrialExpired
                ? "The trial period of the Stripe tax plugin has expired or was not granted, and no serial number is entered."
                : "The serial number of the Stripe tax plugin is not valid for this store.";

            return string.IsNullOrEmpty(reason) ? message : $"{message} {reason}";
        }

        /// <summary>
        /// Gets the URL of the store the licence is registered for
        /// </summary>
        public Task<string> GetStoreUrlAsync()
        {
            return Task.FromResult(_webHelper.GetStoreLocation());
        }

        /// <summary>
        /// Gets the end of the trial period, as the server granted it (empty when not granted)
        /// </summary>
        public string GetTrialPeriodEnd()
        {
            return _staticCacheManager.GetAsync<LicenseAnswer>(AnswerCacheKey).Result?.TrialEnd ?? string.Empty;
        }

        /// <summary>
        /// Register the serial number and the store URL with the licence server (after a settings save)
        /// </summary>
        public async Task RefreshRegisterAsync()
        {
            var answer = await AskAsync("register") ?? new LicenseAnswer { Reason = _errors.FirstOrDefault() };
            await _staticCacheManager.SetAsync(AnswerCacheKey, answer);
        }

        /// <summary>
        /// Ask the licence server for a trial
        /// </summary>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result is true when the trial is granted
        /// </returns>
        public async Task<bool> RenewTrialPeriodAsync()
        {
            var answer = await AskAsync("trial");
            if (answer?.Granted != true)
                return false;

            await _staticCacheManager.SetAsync(AnswerCacheKey, answer);

            return true;
        }

        /// <summary>
        /// Gets what the last request sent and received
        /// </summary>
        public string GetDebug()
        {
            return _debug.ToString();
        }

        /// <summary>
        /// Gets a value indicating whether the last request failed
        /// </summary>
        public bool HasErrors()
        {
            return _errors.Any();
        }

        /// <summary>
        /// Gets the errors of the last request (the server's reason)
        /// </summary>
        public IList<string> GetErrors()
        {
            return _errors;
        }

        #endregion
    }
}
