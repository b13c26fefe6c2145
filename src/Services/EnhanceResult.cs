/*
 * Carries one enhancement outcome: success and skip flags, a message, image dimensions, and
 * original and preview byte counts.
 */
namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Services
{
    public class EnhanceResult
    {
        public bool Success { get; set; }
        public bool Skipped { get; set; }
        public string Message { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public long OriginalBytes { get; set; }
        public long PreviewBytes { get; set; }
    }
}
