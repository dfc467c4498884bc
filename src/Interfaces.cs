using System;
using System.Collections.Generic;
using System.IO;

namespace DiskSnap;

// Interfaces shared by the image readers and writers:
//   IDiskSource            random-access read of a block medium (the raw disk)
//   IDiskWriter            random-access write of a block medium
//   IRandomSource          random-access read of file data
//   ISeqSource             stream read of a source
//   ISourceFiles           the named-file source
//   IFileSystem            walk the directory tree
//   IImageWriter           write the image

/// <summary>Random-access read of a block medium (the raw disk).</summary>
interface IDiskSource : IDisposable
{
    long Size { get; }
    int SectorSize { get; }
    string Kind { get; }
    /// <summary>
    /// offset is a byte position on the medium and off is an index into buf; the two are separate
    /// and must not be swapped.
    /// </summary>
    void Read(long offset, byte[] buf, int off, int count);
}

/// <summary>Random-access write of a block medium.</summary>
interface IDiskWriter : IDisposable
{
    /// <summary>
    /// offset is a position on the medium, while off and count select the slice of buf to write.
    /// </summary>
    void Write(long offset, byte[] buf, int off, int count);
    void Finish();
    void Abort();
}

/// <summary>Random-access read of file data.</summary>
interface IRandomSource : IDisposable
{
    long Length { get; }
    /// <summary>
    /// pos is a position in the file data and off is an index into buf.
    /// </summary>
    void Read(long pos, byte[] buf, int off, int count);
}

/// <summary>Stream read of a source.</summary>
interface ISeqSource : IDisposable
{
    void ReadExactly(byte[] buf, int off, int count);
    long Position { get; }
    long Length { get; }
}

/// <summary>The named-file source.</summary>
interface ISourceFiles
{
    string Normalize(string raw);                       // full path of a user-entered path
    string RelName(string full);                        // manifest key
    /// <summary>
    /// The caller supplies cache and keep, so whatever this call adds to them outlives it and is
    /// shared with any later call given the same instances.
    /// </summary>
    string ReadBase(string full, bool snapshot, Dictionary<string, string> cache, List<IDisposable> keep, Action<string> log);
    bool GetAttributes(string path, out uint attr);
    bool Stat(string path, out NativeFiles.FindData f);
    List<NativeFiles.FindData> List(string dir);
    string Child(string dir, string name);              // full path of a child name under dir
    Stream OpenRead(string path);
    void Prepare();
}

/// <summary>Walk the directory tree.</summary>
interface IFileSystem
{
    FsEntry Root { get; }
    string Summary { get; }
    List<FsEntry> Children(FsEntry dir);
    bool MayHaveSubdirs(FsEntry dir);
    void CopyFile(FsEntry e, Stream output, Action<long> progress, Func<bool> cancelled);
}

/// <summary>Write the image.</summary>
interface IImageWriter : IDisposable
{
    void Write(byte[] buf, int off, int count);
    void RewriteHeader(byte[] header);
    long TotalWritten { get; }
    int PartCount { get; }
    long Uploaded { get; }
    void Finish();
    void Abort();
}
