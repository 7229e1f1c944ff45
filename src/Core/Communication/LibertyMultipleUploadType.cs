/*
 * Choices for multiple uploads: off, one handset, or all.
 */
namespace Alvotra.FirmwareManager.Core.Communication
{
    public enum LibertyMultipleUploadType
    {
        Off = 0,
        OneHandset = 1,
        All = 2,
    }
}
