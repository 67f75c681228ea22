using System.Threading.Tasks;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Tax.StripeTax
{
    /// <summary>
    /// Represents system warning creation event consumer which provide information about plugin usage expiration
    /// </summary>
    public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
    {
        #region Fields

        private readonly TestDataPlugin _vsn;

        #endregion

        #region Ctor

        public SystemWarningCreatedEventConsumer(TestDataPlugin vsn)
        {
            _vsn = vsn;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Handle system warning creation event
        /// </summary>
        /// <param name="eventMessage">System warning creation event</param>
        public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
        {
            var messageAboutLicence = await _vsn.GetMessageAboutLicenceAsync();

            if (string.IsNullOrEmpty(messageAboutLicence))
                return;

            eventMessage.SystemWarnings.Add(new SystemWarningModel
            {
                Level = SystemWarningLevel.CopyrightRemovalKey,
                Text = PluginLog.SystemName + ": " + messageAboutLicence,
                DontEncode = true
            });
        }

        #endregion
    }
}
