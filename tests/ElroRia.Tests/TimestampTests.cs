/*
 * Calls Timestamp.Next 2000 times on each of four parallel threads. Each thread's values must
 * strictly increase, and no value may appear twice across all threads.
 */
using Qt.Bridge.Utils.Concurrent;

public class TimestampTests
{
    [Fact]
    public void Next_StrictlyIncreasesAcrossThreads()
    {
        var perThread = new long[4][];
        Parallel.For(0, perThread.Length, index => perThread[index] = Enumerable.Range(0, 2000).Select(_ => Timestamp.Next()).ToArray());

        Assert.All(perThread, values => Assert.True(values.Zip(values.Skip(1)).All(pair => pair.First < pair.Second)));
        var all = perThread.SelectMany(values => values).ToList();
        Assert.Equal(all.Count, all.Distinct().Count());
    }
}
