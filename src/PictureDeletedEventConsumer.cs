/*
 * Reacts to picture entity events by dropping what the plugin keeps for that picture id. An update
 * removes only the header reader's entry, while a delete also removes the preview and backup
 * files. Both handlers ignore a null event or entity, and log any exception's message instead of
 * rethrowing it.
 */
using MelveVo.Plugin.Misc.AIPictureEnhancer.Logger;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Services;
using Nop.Core.Domain.Media;
using Nop.Core.Events;
using Nop.Services.Events;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer
{
    public class PictureDeletedEventConsumer : IConsumer<EntityDeletedEvent<Picture>>, IConsumer<EntityUpdatedEvent<Picture>>
    {
        private readonly ZENDATRALogger _logger;
        private readonly PictureFileStore _fileStore;
        private readonly PictureHeaderReader _headerReader;

        public PictureDeletedEventConsumer(
            ZENDATRALogger zendatraLogger,
            PictureFileStore fileStore,
            PictureHeaderReader headerReader)
        {
            _logger = zendatraLogger;
            _fileStore = fileStore;
            _headerReader = headerReader;
        }

        public async Task HandleEventAsync(EntityUpdatedEvent<Picture> eventMessage)
        {
            if (eventMessage?.Entity == null)
                return;

            try
            {
                // Only the header entry goes on update; the preview and backup files for this id
                // are kept.
                await _headerReader.RemoveAsync(eventMessage.Entity.Id);
            }
            catch (System.Exception ex)
            {
                await _logger.LogMessageAsync($"PictureDeletedEventConsumer ERROR for {eventMessage.Entity.Id}: {ex.Message}");
            }
        }

        public async Task HandleEventAsync(EntityDeletedEvent<Picture> eventMessage)
        {
            if (eventMessage?.Entity == null)
                return;

            try
            {
                // All three removals share one try block, so if header removal throws, the preview
                // and backup deletes for this id are skipped and only the error text is logged.
                await _headerReader.RemoveAsync(eventMessage.Entity.Id);
                _fileStore.DeletePreview(eventMessage.Entity.Id);
                _fileStore.DeleteBackup(eventMessage.Entity.Id);
            }
            catch (System.Exception ex)
            {
                await _logger.LogMessageAsync($"PictureDeletedEventConsumer ERROR for {eventMessage.Entity.Id}: {ex.Message}");
            }
        }
    }
}
