namespace Virtue.Launcher;

/// <summary>Keeps the highest rate seen so far; safe to update from several threads.</summary>
internal sealed class DownloadPace
{
    private double _best;

    public double Best => Volatile.Read(ref _best);

    public void Saw(double rate)
    {
        double held;
        // Retries while another thread changes the value first; stops once rate isn't higher, so
        // lower rates and NaN never replace it.
        do
        {
            held = Volatile.Read(ref _best);
        }
        while (rate > held && Interlocked.CompareExchange(ref _best, rate, held) != held);
    }
}
