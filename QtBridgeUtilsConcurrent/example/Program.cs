// Four threads call Timestamp.Next() at once. Each thread's values must strictly increase, and no
// value may be handed out twice, so all of them sorted together also strictly increase.
using Qt.Bridge.Utils.Concurrent;

var perThread = new long[4][];
var threads = Enumerable.Range(0, perThread.Length)
    .Select(index => new Thread(() => perThread[index] = Enumerable.Range(0, 5).Select(_ => Timestamp.Next()).ToArray()))
    .ToList();
threads.ForEach(thread => thread.Start());
threads.ForEach(thread => thread.Join());

static bool StrictlyIncreasing(IEnumerable<long> values) => values.Zip(values.Skip(1)).All(pair => pair.First < pair.Second);

for (var index = 0; index < perThread.Length; index++)
{
    Console.WriteLine($"thread {index}: {string.Join(", ", perThread[index])}");
}

var increasing = perThread.All(StrictlyIncreasing) && StrictlyIncreasing(perThread.SelectMany(values => values).Order());
Console.WriteLine($"strictly increasing across threads: {(increasing ? "yes" : "no")}");
