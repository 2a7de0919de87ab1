// Stand-in for the Windows API (Windows.Storage.Streams): the stream reference, stream and
// DataReader SmtcService uses to read a session's artwork, over bytes held in memory. Compiled
// only into BrineRia.Platform's net10.0 build, which has no Windows SDK.
using System.Runtime.InteropServices;

namespace Windows.Storage.Streams;

public interface IRandomAccessStreamReference
{
    Task<IRandomAccessStreamWithContentType> OpenReadAsync();
}

public interface IRandomAccessStreamWithContentType : IDisposable
{
    ulong Size { get; }
    IInputStream GetInputStreamAt(ulong position);
}

public interface IInputStream : IDisposable
{
    /// <summary>Reads up to count bytes from the current position.</summary>
    Task<byte[]> ReadAsync(uint count);
}

/// <summary>
/// The player host's side: a picture in memory. A failing reference throws on open, as a
/// player whose thumbnail is gone does. Opens counts the reads.
/// </summary>
public sealed class InMemoryStreamReference(byte[] bytes, bool fails = false) : IRandomAccessStreamReference
{
    public int Opens { get; private set; }

    public Task<IRandomAccessStreamWithContentType> OpenReadAsync()
    {
        Opens++;
        if (fails) throw new COMException("The thumbnail could not be opened.");
        return Task.FromResult<IRandomAccessStreamWithContentType>(new Stream(bytes));
    }

    sealed class Stream(byte[] bytes) : IRandomAccessStreamWithContentType, IInputStream
    {
        int position;
        public ulong Size => (ulong)bytes.Length;
        public IInputStream GetInputStreamAt(ulong start) => new Stream(bytes) { position = (int)start };
        public Task<byte[]> ReadAsync(uint count)
        {
            var chunk = bytes.Skip(position).Take((int)count).ToArray();
            position += chunk.Length;
            return Task.FromResult(chunk);
        }
        public void Dispose() { }
    }
}

public sealed class DataReader(IInputStream input) : IDisposable
{
    readonly Queue<byte> loaded = new();

    /// <summary>Loads up to count bytes from the stream; returns how many arrived.</summary>
    public async Task<uint> LoadAsync(uint count)
    {
        var chunk = await input.ReadAsync(count);
        foreach (var b in chunk) loaded.Enqueue(b);
        return (uint)chunk.Length;
    }

    /// <summary>Fills value from the loaded bytes; fewer loaded bytes than asked is an error.</summary>
    public void ReadBytes(byte[] value)
    {
        if (loaded.Count < value.Length) throw new InvalidOperationException("Not enough bytes loaded.");
        for (var i = 0; i < value.Length; i++) value[i] = loaded.Dequeue();
    }

    public void Dispose() => input.Dispose();
}
