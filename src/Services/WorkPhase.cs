/*
 * Names the phases a queued file's work can be in, from Queued to Cancelled.
 */

namespace SteganographyOnlineCodec.Client.Services;

public enum WorkPhase
{
    Queued,
    Reading,
    Uploading,
    Saving,
    Done,
    Failed,
    Cancelled
}
