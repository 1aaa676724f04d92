/*
 * Turns reported byte counts into whole-percent steps, logging and forwarding progress only when
 * that percent changes.
 */
namespace consoletasks;

public class BlobUpdater : IProgress<long>
{
    readonly long _size;
    long _lastProgress;
    public BlobUpdater(long size)
    {
        _size = size;
    }


    public void Report(long value)
    {
        // A zero size would make the percent division meaningless, so nothing is reported.
        if (_size == 0)
        {
            return;
        }

        // Truncates toward zero: 250 of 1000 gives 25, and 259 also gives 25, so it is not logged
        // again.
        long progress = (long)((double)value / _size * 100);

        if (_lastProgress != progress)
        {
            _lastProgress = progress;

            Utils.Log($"{value} / {_size}");

            // The fraction done, from 0 to 1.
            Utils.Progress((double)value / _size);
        }
    }
}
