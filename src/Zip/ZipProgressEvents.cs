/*
 * Scales the archive's per-entry save progress into the caller's start-to-end range.
 * ZipEventsArgument hands over the instance itself as user data, so the static OnProgress can
 * reach its fields.
 */
using System;
using Xceed.FileSystem;

namespace Act.Framework.Zip
{
    // Hands the archive's progress, from start to end, to a callback; cancel stops the writing.
    internal class ZipProgressEvents
    {
        private readonly bool cancel;
        private readonly Action<float> progress;
        private readonly float start;
        private readonly float end;
        internal readonly FileSystemEvents ZipEvents = new FileSystemEvents();

        internal ZipProgressEvents(bool cancel, Action<float> progress, float start, float end)
        {
            this.cancel = cancel;
            this.progress = progress;
            this.start = start;
            this.end = end;
            ZipEvents.Progress += OnProgress;
        }

        internal object ZipEventsArgument => this;

        private static bool OnProgress(object userData, int done, int total)
        {
            var zpe = (ZipProgressEvents)userData;
            // For example, with start 0.5, end 0.75 and 2 of 4 entries done, this gives 0.5 + 0.25
            // * 2 / 4 = 0.625; the float product keeps the division from being integer.
            zpe.progress?.Invoke(zpe.start + (zpe.end - zpe.start) * done / total);
            return !zpe.cancel;
        }
    }
}
