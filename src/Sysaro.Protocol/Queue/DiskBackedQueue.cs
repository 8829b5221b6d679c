/*
 * Keeps an ordered list of items in memory and mirrors it to a file holding one JSON array.
 * OpenAsync is the only way to get an instance: it creates the directory, and either writes an
 * empty "[]" file or loads the existing array. Each enqueue or drop changes the in-memory list
 * first and then rewrites the whole file through SaveAsync. Count and Peek read only the in-memory
 * list and never touch the disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Sysaro.Protocol.Queue;

/// <summary>
/// A small JSON-file-backed FIFO. Each mutation rewrites the entire file
/// through a temporary file that then replaces the original.
/// </summary>
public sealed class DiskBackedQueue<T>
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads, so the file format
    /// depends on these options being the same for load and save.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly string _path;
    private readonly List<T> _items;

    private DiskBackedQueue(string path, List<T> items)
    {
        _path = path;
        _items = items;
    }

    public int Count => _items.Count;

    public static async Task<DiskBackedQueue<T>> OpenAsync(string path, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        if (!File.Exists(path))
        {
            await File.WriteAllTextAsync(path, "[]", cancellationToken).ConfigureAwait(false);
            return new DiskBackedQueue<T>(path, []);
        }

        await using var stream = File.OpenRead(path);
        // A file whose content is the JSON literal null deserializes to null, which the next line
        // turns into an empty list.
        var items = await JsonSerializer.DeserializeAsync<List<T>>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
        return new DiskBackedQueue<T>(path, items ?? []);
    }

    /// <summary>
    /// Returns a snapshot array of up to maxItems items from the front, so later changes to the
    /// queue do not affect it; zero or a negative maxItems gives an empty array.
    /// </summary>
    public IReadOnlyList<T> Peek(int maxItems) => _items.Take(maxItems).ToArray();

    public async Task EnqueueAsync(T item, CancellationToken cancellationToken = default)
    {
        _items.Add(item);
        await SaveAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task EnqueueRangeAsync(IEnumerable<T> items, CancellationToken cancellationToken = default)
    {
        _items.AddRange(items);
        await SaveAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task DropFirstAsync(int count, CancellationToken cancellationToken = default)
    {
        // Zero is accepted and still rewrites the file; a count equal to Count empties the queue.
        // If the save fails, the items stay removed from memory.
        if (count < 0 || count > _items.Count) throw new ArgumentOutOfRangeException(nameof(count));
        _items.RemoveRange(0, count);
        await SaveAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        // The full list is written to a sibling ".tmp" file and then moved over the target, so
        // _path holds either the old or the new array, never a half-written one.
        var tempPath = _path + ".tmp";
        await using (var stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, _items, JsonOptions, cancellationToken).ConfigureAwait(false);
        }
        File.Move(tempPath, _path, overwrite: true);
    }
}
