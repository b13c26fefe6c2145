/*
 * When a system warning event is handled, asks the plugin for a licence message and appends it to
 * the event's warning list.
 */
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer
{
    public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
    {
        private readonly TestDataPlugin _plugin;

        public SystemWarningCreatedEventConsumer(TestDataPlugin plugin)
        {
            _plugin = plugin;
        }

        public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
        {
            var message = await _plugin.GetMessageAboutLicenceAsync();
            // A null or empty message adds nothing; otherwise the text is prefixed with the plugin
            // system name and added with DontEncode set, so markup in it is not HTML-encoded.
            if (string.IsNullOrEmpty(message))
                return;

            //add new message
            eventMessage.SystemWarnings.Add(new SystemWarningModel
            {
                Level = SystemWarningLevel.CopyrightRemovalKey,
                Text = $"{PluginLog.SystemName} notification: {message}",
                DontEncode = true
            });
        }
    }
}
